/*
 * Polls a ComboOverlayEngine every two seconds on the UI dispatcher and republishes its state as
 * bindable properties for the combos overlay panel. The constructor runs one Refresh before
 * starting the timer, so the properties are filled at once, and Dispose stops the timer.
 */
using SelroTro.Domain.Live;
using LorleNia.Windows.Overlay;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Collections.Generic;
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

public sealed class CombosPanelViewModel : ObservableObject, IDisposable
{
    private readonly ComboOverlayEngine _engine;
    private readonly DispatcherTimer _timer;
    private bool _hasContent;
    private string? _champion;
    private IReadOnlyList<ComboRow> _combos = Array.Empty<ComboRow>();
    public CombosPanelViewModel(ComboOverlayEngine engine)
    {
        _engine = engine;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(2000) };
        _timer.Tick += (_, _) => Refresh();
        Refresh();
        _timer.Start();
    }

    public bool HasContent
    {
        get => _hasContent;
        private set => SetProperty(ref _hasContent, value);
    }
    public string? Champion
    {
        get => _champion;
        private set => SetProperty(ref _champion, value);
    }
    public IReadOnlyList<ComboRow> Combos
    {
        get => _combos;
        private set => SetProperty(ref _combos, value);
    }

    private void Refresh()
    {
        var combos = _engine.Combos;
        // Content shows only while in game with at least one combo. Otherwise Refresh returns
        // early, and Champion and Combos keep their last values.
        HasContent = _engine.InGame && combos is { Count: > 0 };
        if (!HasContent) return;

        Champion = _engine.Champion;
        // At most six combos are listed, numbered from 1. For example, the third combo becomes
        // ComboRow(3, name).
        Combos = combos!.Take(6).Select((c, i) => new ComboRow(i + 1, c.Name)).ToList();
    }

    public void Dispose() => _timer.Stop();
}
