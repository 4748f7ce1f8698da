/*
 * Polls a gold engine every half second and turns its state into bindable strings, flags and row
 * lists for the overlay. Refresh reads the engine's Summary first. When it is null, the view model
 * leaves the in-game state and clears the team rows. Otherwise it fills the lane matchup fields,
 * the team-lead footer and one row per player for each side. Standing values such as "ahead",
 * "behind", "even", "you" and "neutral" are fixed keys, while labels go through localization.
 */
using System.Windows.Threading;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Economy;
using SelroTro.Domain.Live;
using SelroTro.Domain.Localization;
using static LorleNia.Windows.Shell.DomainText;

namespace LorleNia.Windows.Overlay.Panels;

/// <summary>One player's row in a team's gold breakdown table: champion,
/// gold, how they read against you, and whether they win their lane row or
/// lead their team in gold.</summary>
public sealed record GoldPlayerRow(
    string Champion,
    string GoldLabel,
    string Standing,
    bool IsLaneWinner,
    bool IsTeamLeader);

/// <summary>
/// Gold tracker panel: the local player's gold against their lane opponent
/// (gap, standing, glyph and a scaled bar), the overall team lead, and a
/// per-player breakdown for both teams. Reads <see cref="GoldSpentEngine"/>
/// on a half-second timer.
/// </summary>
public sealed class GoldTrackerPanelViewModel : ObservableObject, IDisposable
{
    private readonly GoldSpentEngine _engine;
    private readonly DispatcherTimer _timer;

    public GoldTrackerPanelViewModel(GoldSpentEngine engine)
    {
        _engine = engine;
        // DispatcherTimer raises Tick on the dispatcher of the thread that creates it, so Refresh
        // and its property-change notifications run on that same thread.
        _timer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        _timer.Tick += (_, _) => Refresh();
        // Runs once before the timer starts, so bindings have values immediately instead of after
        // the first 500 ms tick.
        Refresh();
        _timer.Start();
    }

    private bool _inGame;
    public bool InGame { get => _inGame; private set => SetProperty(ref _inGame, value); }

    private bool _hasMatchup;
    public bool HasMatchup { get => _hasMatchup; private set => SetProperty(ref _hasMatchup, value); }

    private string _positionLabel = "";
    public string PositionLabel { get => _positionLabel; private set => SetProperty(ref _positionLabel, value); }

    private bool _hasLaner;
    public bool HasLaner { get => _hasLaner; private set => SetProperty(ref _hasLaner, value); }

    private string _youChampion = "";
    public string YouChampion { get => _youChampion; private set => SetProperty(ref _youChampion, value); }

    private string _youGoldLabel = "";
    public string YouGoldLabel { get => _youGoldLabel; private set => SetProperty(ref _youGoldLabel, value); }

    private string _lanerChampion = "";
    public string LanerChampion { get => _lanerChampion; private set => SetProperty(ref _lanerChampion, value); }

    private string _lanerGoldLabel = "";
    public string LanerGoldLabel { get => _lanerGoldLabel; private set => SetProperty(ref _lanerGoldLabel, value); }

    private string _deltaLabel = "";
    public string DeltaLabel { get => _deltaLabel; private set => SetProperty(ref _deltaLabel, value); }

    private string _standingLabel = "";
    public string StandingLabel { get => _standingLabel; private set => SetProperty(ref _standingLabel, value); }

    private string _deltaStanding = "even";
    public string DeltaStanding { get => _deltaStanding; private set => SetProperty(ref _deltaStanding, value); }

    private string _deltaGlyph = "";
    public string DeltaGlyph { get => _deltaGlyph; private set => SetProperty(ref _deltaGlyph, value); }

    private double _deltaBarWidth;
    public double DeltaBarWidth { get => _deltaBarWidth; private set => SetProperty(ref _deltaBarWidth, value); }

    private string _noLanerReason = "";
    public string NoLanerReason { get => _noLanerReason; private set => SetProperty(ref _noLanerReason, value); }

    private string _teamFooterLabel = "";
    public string TeamFooterLabel { get => _teamFooterLabel; private set => SetProperty(ref _teamFooterLabel, value); }

    private string _teamFooterStanding = "even";
    public string TeamFooterStanding { get => _teamFooterStanding; private set => SetProperty(ref _teamFooterStanding, value); }

    private IReadOnlyList<GoldPlayerRow> _blueTeam = [];
    public IReadOnlyList<GoldPlayerRow> BlueTeam { get => _blueTeam; private set => SetProperty(ref _blueTeam, value); }

    private IReadOnlyList<GoldPlayerRow> _redTeam = [];
    public IReadOnlyList<GoldPlayerRow> RedTeam { get => _redTeam; private set => SetProperty(ref _redTeam, value); }

    private void Refresh()
    {
        var summary = _engine.Summary;
        InGame = summary is not null;
        // Only HasMatchup and the two team lists are reset here; every other label keeps whatever
        // the last in-game refresh wrote.
        if (summary is null)
        {
            HasMatchup = false;
            BlueTeam = Array.Empty<GoldPlayerRow>();
            RedTeam = Array.Empty<GoldPlayerRow>();
            return;
        }

        var matchup = _engine.Matchup;
        HasMatchup = matchup is not null;
        if (matchup is not null)
        {
            PositionLabel = Position(matchup.Position);
            YouChampion = GameText.Champion(matchup.YouChampion);
            YouGoldLabel = RiftLocalization.T("{0}g", GoldShort(matchup.YouGold));
            HasLaner = matchup.HasLaner;
            // Without a laner, the laner, delta and bar properties are not cleared and keep
            // earlier values. NoLanerReason is likewise never cleared in the laner branch.
            if (matchup.HasLaner)
            {
                // The null-forgiving operators rely on HasLaner meaning LanerChampion, LanerGold
                // and Delta are all set.
                LanerChampion = GameText.Champion(matchup.LanerChampion!);
                LanerGoldLabel = RiftLocalization.T("{0}g", GoldShort(matchup.LanerGold!.Value));
                // A positive delta reads as you ahead. Bar trace: 1500 gives 84 × 0.5 = 42 px;
                // 6000 is capped at 84 px; 20 gives 0.56 px, raised to the 2 px minimum.
                int delta = matchup.Delta!.Value;
                // The sign is prefixed to the magnitude, which is shortened separately. For
                // example, −2300 becomes "−2.3k" using a Unicode minus sign, and 450 becomes
                // "+450".
                DeltaLabel = (delta > 0 ? "+" : delta < 0 ? "−" : "") + GoldShort(Math.Abs(delta));
                StandingLabel = delta == 0 ? RiftLocalization.T("EVEN")
                              : delta > 0 ? RiftLocalization.T("AHEAD")
                              : RiftLocalization.T("BEHIND");
                DeltaStanding = delta == 0 ? "even" : delta > 0 ? "ahead" : "behind";
                DeltaGlyph = delta == 0 ? "=" : delta > 0 ? "▲" : "▼";
                // visual bar: scales with the gap up to 3k gold, capped at 84px
                // with a 2px minimum
                DeltaBarWidth = delta == 0 ? 0 : Math.Max(2, 84d * Math.Min(1, Math.Abs(delta) / 3000d));
            }
            else
            {
                // A null or empty position picks the no-lane message; any other position means a
                // lane exists but its opponent could not be determined.
                NoLanerReason = string.IsNullOrEmpty(matchup.Position)
                    ? RiftLocalization.T("no lane assigned — can't pin your matchup")
                    : RiftLocalization.T("lane opponent unclear");
            }
        }

        // OrderLead maps to the blue footer and ChaosLead to the red one; any other Lead value
        // falls through to "Even".
        var (label, standing) = summary.Lead switch
        {
            GoldSpentTracker.Lead.OrderLead o => (RiftLocalization.T("BLUE +{0}", GoldShort(o.Amount)), "blue"),
            GoldSpentTracker.Lead.ChaosLead c => (RiftLocalization.T("RED +{0}", GoldShort(c.Amount)), "red"),
            _ => (RiftLocalization.T("Even"), "even"),
        };
        TeamFooterLabel = label;
        TeamFooterStanding = standing;

        // Teams are split on the literal "ORDER" and "CHAOS" values. A player with any other team
        // value lands in neither list, yet is still passed to TeamGoldLeaders through the full
        // PerPlayer list.
        var blue = summary.PerPlayer.Where(p => p.Team == "ORDER").ToList();
        var red = summary.PerPlayer.Where(p => p.Team == "CHAOS").ToList();
        var rowWinners = GoldSpentTracker.RowWinners(blue, red);
        var teamLeaders = GoldSpentTracker.TeamGoldLeaders(summary.PerPlayer);

        // You are located by matching champion name against the matchup; with no matchup, you is
        // null and the first player with a matching champion supplies team and gold.
        string? you = matchup?.YouChampion;
        string? myTeam = summary.PerPlayer.FirstOrDefault(p => p.Champion == you)?.Team;
        int? myGold = summary.PerPlayer.FirstOrDefault(p => p.Champion == you)?.Gold;

        GoldPlayerRow ToRow(GoldSpentTracker.PlayerGold p)
        {
            bool isYou = p.Champion == you;
            // With no team found, nobody counts as an opponent, so every row except yours reads
            // "neutral". Teammates are always "neutral".
            bool isOpp = myTeam is not null && p.Team != myTeam;
            string rowStanding = isYou ? "you"
                : isOpp && myGold is not null
                    ? GoldSpentTracker.Standing(myGold.Value, p.Gold) switch
                    {
                        GoldSpentTracker.GoldStanding.YouAhead => "ahead",
                        GoldSpentTracker.GoldStanding.YouBehind => "behind",
                        _ => "even",
                    }
                    : "neutral";
            // Winner and leader checks use the raw champion value, before GameText.Champion
            // converts it for display.
            bool isLaneWinner = rowWinners.Contains(p.Champion);
            bool isTeamLeader = teamLeaders.Contains(p.Champion);
            return new GoldPlayerRow(GameText.Champion(p.Champion), GoldShort(p.Gold), rowStanding, isLaneWinner, isTeamLeader);
        }

        BlueTeam = blue.Select(ToRow).ToList();
        RedTeam = red.Select(ToRow).ToList();
    }

    /// <summary>
    /// Below 1000 it prints a culture-formatted whole number, for example 875 → "875". From 1000 up
    /// it prints thousands with one decimal, for example 12340 → "12.3k". Negative input takes the
    /// first branch, which is why the delta is passed through Math.Abs.
    /// </summary>
    private static string GoldShort(int n) =>
        n < 1000 ? n.ToString("N0", Culture)
                 : RiftLocalization.T("{0:0.0}k", n / 1000d);

    /// <summary>
    /// Only stops the timer; the Tick handler stays attached to it.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
