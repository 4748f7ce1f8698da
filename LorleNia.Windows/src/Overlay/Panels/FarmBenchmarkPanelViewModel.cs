/*
 * Polls FarmEngine once a second on the UI dispatcher and formats its readout into labels for the
 * farm benchmark panel: CS per minute, total CS, lane position and an optional lane-benchmark bar.
 * A null readout marks the panel as out of game and leaves all labels as they were. The
 * constructor refreshes once before starting the timer, and Dispose stops it.
 */
using SelroTro.Domain.Live;
using LorleNia.Windows.Overlay;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;
using SelroTro.Domain.Localization;
using LorleNia.Windows.Shell;
using System.Linq;
using SelroTro.Domain.Combos;
using System;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Settings;
using SelroTro.Domain.Cooldowns;
using SelroTro.Domain.Workspace;
using System.Windows.Threading;

namespace LorleNia.Windows.Overlay.Panels;

public sealed class FarmBenchmarkPanelViewModel : ObservableObject, IDisposable
{
    private readonly FarmEngine _engine;
    private readonly DispatcherTimer _timer;
    private bool _inGame;
    /// <summary>
    /// Until the first readout arrives, CS per minute shows a dash placeholder, the other labels
    /// are empty, and the tier is "ahead".
    /// </summary>
    private string _csPerMinLabel = RiftLocalization.T("—"), _csLabel = "", _laneLabel = "", _laneCaughtLabel = "", _caughtUpStanding = "ahead";
    private bool _hasLaneBenchmark;
    private double _laneFraction;

    public FarmBenchmarkPanelViewModel(FarmEngine engine)
    {
        _engine = engine;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(1000) };
        _timer.Tick += (_, _) => Refresh();
        Refresh();
        _timer.Start();
    }

    public bool InGame
    {
        get => _inGame;
        private set => SetProperty(ref _inGame, value);
    }

    public string CsPerMinLabel
    {
        get => _csPerMinLabel;
        private set => SetProperty(ref _csPerMinLabel, value);
    }
    public string CsLabel
    {
        get => _csLabel;
        private set => SetProperty(ref _csLabel, value);
    }
    public string LaneLabel
    {
        get => _laneLabel;
        private set => SetProperty(ref _laneLabel, value);
    }
    // Lane-benchmark track: the fraction of the lane's spawned CS, shown only when the
    // benchmark is available.
    public bool HasLaneBenchmark
    {
        get => _hasLaneBenchmark;
        private set => SetProperty(ref _hasLaneBenchmark, value);
    }
    public double LaneFraction
    {
        get => _laneFraction;
        private set => SetProperty(ref _laneFraction, value);
    }
    public string LaneCaughtLabel
    {
        get => _laneCaughtLabel;
        private set => SetProperty(ref _laneCaughtLabel, value);
    }
    // Lane-benchmark tier ("ahead" at 70%+ / "amber" at 50%+ / "behind").
    public string CaughtUpStanding
    {
        get => _caughtUpStanding;
        private set => SetProperty(ref _caughtUpStanding, value);
    }

    private void Refresh()
    {
        var readout = _engine.Readout;
        InGame = readout != null;
        if (readout == null) return;
        // A missing CS-per-minute value shows the dash placeholder. Otherwise the value is shown
        // with one decimal in DomainText.Culture.
        CsPerMinLabel = readout.CsPerMin?.ToString("0.0", DomainText.Culture) ?? RiftLocalization.T("—");
        CsLabel = RiftLocalization.T("{0:N0} CS", readout.Cs);
        LaneLabel = DomainText.Position(readout.Position);
        HasLaneBenchmark = readout.LaneAvailable is > 0;
        // Lane values update only when LaneAvailable is positive, which also avoids dividing by
        // zero. Otherwise the previous values stay, but HasLaneBenchmark is false.
        if (readout.LaneAvailable is { } avail && avail > 0)
        {
            // The fraction is capped at 1. With 84 CS of 120 available, f is 0.7, the label reads
            // 70% of 120 and the tier is "ahead". With 150 of 120, f is still 1.
            var f = Math.Min(1, (double)readout.Cs / avail);
            LaneFraction = f;
            LaneCaughtLabel = RiftLocalization.T("{0:N0}% of {1:N0} lane CS spawned",
                (int)Math.Round(f * 100), avail);
            CaughtUpStanding = f >= 0.7 ? "ahead" : f >= 0.5 ? "amber" : "behind";
        }
    }

    public void Dispose() => _timer.Stop();
}
