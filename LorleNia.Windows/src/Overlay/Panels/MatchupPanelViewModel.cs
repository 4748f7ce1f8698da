/*
 * Drives a matchup overlay panel by polling a shared MatchupOverlayEngine every 500 ms on the UI
 * dispatcher and copying its current state into bindable properties. Each tick, Refresh first
 * checks for a matchup build. If one exists, ApplyMatchupBuild fills the verdict, build path,
 * boots, runes, skills and spells, and the heuristic card is hidden. Otherwise Refresh falls back
 * to the engine's heuristic advice, which supplies the team threat readout, the damage caveat and
 * an optional counter-item shortlist. Properties that a branch does not assign keep their last
 * values. Dispose stops the polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Live;
using SelroTro.Domain.Localization;

namespace LorleNia.Windows.Overlay.Panels;

/// <summary>Snapshot-driven matchup + counter advice; build portion only when a matchup build is available.</summary>
public sealed class MatchupPanelViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Read afresh on every tick, so the panel always reflects whatever the engine holds at that
    /// moment.
    /// </summary>
    private readonly MatchupOverlayEngine _engine;
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// The first Refresh runs before the timer starts, so the bindings have real values at once
    /// instead of after the first 500 ms interval.
    /// </summary>
    public MatchupPanelViewModel(MatchupOverlayEngine engine)
    {
        _engine = engine;
        _timer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        // The timer is a DispatcherTimer, so Refresh runs on the dispatcher thread and can set the
        // bound properties directly.
        _timer.Tick += (_, _) => Refresh();
        Refresh();
        _timer.Start();
    }

    // ---- card ----
    private bool _hasMatchupBuild;
    public bool HasMatchupBuild { get => _hasMatchupBuild; private set => SetProperty(ref _hasMatchupBuild, value); }

    private bool _hasHeuristicAdvice;
    public bool HasHeuristicAdvice { get => _hasHeuristicAdvice; private set => SetProperty(ref _hasHeuristicAdvice, value); }

    /// <summary>
    /// Starts as the not-in-game text, so the card has a message before any advice arrives.
    /// </summary>
    private string _unavailableReason = RiftLocalization.T("Not in game");
    public string UnavailableReason { get => _unavailableReason; private set => SetProperty(ref _unavailableReason, value); }

    // ---- matchup ----
    private string _opponent = "";
    public string Opponent { get => _opponent; private set => SetProperty(ref _opponent, value); }

    private string _verdictLabel = "";
    public string VerdictLabel { get => _verdictLabel; private set => SetProperty(ref _verdictLabel, value); }

    private bool _hasVerdict;
    public bool HasVerdict { get => _hasVerdict; private set => SetProperty(ref _hasVerdict, value); }

    private string _buildCaption = "";
    public string BuildCaption { get => _buildCaption; private set => SetProperty(ref _buildCaption, value); }

    private string? _editorialCaption;
    public string? EditorialCaption { get => _editorialCaption; private set => SetProperty(ref _editorialCaption, value); }

    private string? _runeCaption;
    public string? RuneCaption { get => _runeCaption; private set => SetProperty(ref _runeCaption, value); }

    /// <summary>
    /// Placeholder until ApplyMatchupBuild replaces it with the value from
    /// DomainText.CompletionLabel.
    /// </summary>
    private string? _completionLabel = RiftLocalization.T("build complete ✓");
    public string? CompletionLabel { get => _completionLabel; private set => SetProperty(ref _completionLabel, value); }

    private string? _playStyle;
    public string? PlayStyle { get => _playStyle; private set => SetProperty(ref _playStyle, value); }

    private string? _opponentTip;
    public string? OpponentTip { get => _opponentTip; private set => SetProperty(ref _opponentTip, value); }

    private string? _allyCompLabel;
    public string? AllyCompLabel { get => _allyCompLabel; private set => SetProperty(ref _allyCompLabel, value); }

    private string? _enemyCompLabel;
    public string? EnemyCompLabel { get => _enemyCompLabel; private set => SetProperty(ref _enemyCompLabel, value); }

    private string? _matchupStarterLabel;
    public string? MatchupStarterLabel { get => _matchupStarterLabel; private set => SetProperty(ref _matchupStarterLabel, value); }

    private IReadOnlyList<BuildItemRow> _matchupStarterItems = Array.Empty<BuildItemRow>();
    public IReadOnlyList<BuildItemRow> MatchupStarterItems { get => _matchupStarterItems; private set => SetProperty(ref _matchupStarterItems, value); }

    private string? _matchupOverflowLabel;
    public string? MatchupOverflowLabel { get => _matchupOverflowLabel; private set => SetProperty(ref _matchupOverflowLabel, value); }

    private IReadOnlyList<BuildItemRow> _matchupNextRecipeItems = Array.Empty<BuildItemRow>();
    public IReadOnlyList<BuildItemRow> MatchupNextRecipeItems { get => _matchupNextRecipeItems; private set => SetProperty(ref _matchupNextRecipeItems, value); }

    private IReadOnlyList<BuildItemRow> _matchupNextAlternativeItems = Array.Empty<BuildItemRow>();
    public IReadOnlyList<BuildItemRow> MatchupNextAlternativeItems { get => _matchupNextAlternativeItems; private set => SetProperty(ref _matchupNextAlternativeItems, value); }
    private string? _matchupBootsIconUrl;
    public string? MatchupBootsIconUrl { get => _matchupBootsIconUrl; private set => SetProperty(ref _matchupBootsIconUrl, value); }
    private bool _matchupBootsOwned;
    public bool MatchupBootsOwned { get => _matchupBootsOwned; private set => SetProperty(ref _matchupBootsOwned, value); }
    private IReadOnlyList<BuildItemRow> _matchupPathItems = Array.Empty<BuildItemRow>();

    public IReadOnlyList<BuildItemRow> MatchupPathItems { get => _matchupPathItems; private set => SetProperty(ref _matchupPathItems, value); }
    private bool _hasMatchupNext;
    public bool HasMatchupNext { get => _hasMatchupNext; private set => SetProperty(ref _hasMatchupNext, value); }
    private string _matchupNextLabel = "";
    public string MatchupNextLabel { get => _matchupNextLabel; private set => SetProperty(ref _matchupNextLabel, value); }
    private string? _matchupNextGoldLabel;
    public string? MatchupNextGoldLabel { get => _matchupNextGoldLabel; private set => SetProperty(ref _matchupNextGoldLabel, value); }
    private string? _matchupNextBuildPathLabel;
    public string? MatchupNextBuildPathLabel { get => _matchupNextBuildPathLabel; private set => SetProperty(ref _matchupNextBuildPathLabel, value); }
    private string? _matchupBootsLabel;
    public string? MatchupBootsLabel { get => _matchupBootsLabel; private set => SetProperty(ref _matchupBootsLabel, value); }
    private string? _runeLabel;
    public string? RuneLabel { get => _runeLabel; private set => SetProperty(ref _runeLabel, value); }
    private string? _skillOrderLabel;
    public string? SkillOrderLabel { get => _skillOrderLabel; private set => SetProperty(ref _skillOrderLabel, value); }
    private string? _summonerSpellsLabel;
    public string? SummonerSpellsLabel { get => _summonerSpellsLabel; private set => SetProperty(ref _summonerSpellsLabel, value); }
    private string? _heuristicNote;
    public string? HeuristicNote { get => _heuristicNote; private set => SetProperty(ref _heuristicNote, value); }

    // ---- counter ----
    private string _threatLabel = "";
    public string ThreatLabel { get => _threatLabel; private set => SetProperty(ref _threatLabel, value); }

    private bool _assassinThreat;
    public bool AssassinThreat { get => _assassinThreat; private set => SetProperty(ref _assassinThreat, value); }

    private string? _damageAmbiguousCaveat;
    public string? DamageAmbiguousCaveat { get => _damageAmbiguousCaveat; private set => SetProperty(ref _damageAmbiguousCaveat, value); }

    private bool _showItemShortlist;
    public bool ShowItemShortlist { get => _showItemShortlist; private set => SetProperty(ref _showItemShortlist, value); }

    private bool _readoutOnly;
    public bool ReadoutOnly { get => _readoutOnly; private set => SetProperty(ref _readoutOnly, value); }

    private IReadOnlyList<CounterItemRow> _shortlistItems = Array.Empty<CounterItemRow>();
    public IReadOnlyList<CounterItemRow> ShortlistItems { get => _shortlistItems; private set => SetProperty(ref _shortlistItems, value); }

    private bool _rulesStale;
    public bool RulesStale { get => _rulesStale; private set => SetProperty(ref _rulesStale, value); }

    private void Refresh()
    {
        // A matchup build takes precedence over heuristic advice: when one is present, the advice
        // is not read at all.
        var matchupBuild = _engine.MatchupBuild;
        HasMatchupBuild = matchupBuild != null;

        if (matchupBuild != null)
        {
            (MetaBuild build, MatchupExtras extras) = matchupBuild.Value;
            ApplyMatchupBuild(build, extras);
            var matchup = _engine.Matchup;
            if (matchup != null)
            {
                // Captions change only when the engine also has a matchup; otherwise they keep
                // whatever the last tick set.
                BuildCaption = DomainText.MatchupBuildCaption(matchup);
                EditorialCaption = DomainText.EditorialCaption(matchup);
            }
            // The heuristic card is hidden, but its threat and shortlist properties are not
            // cleared and keep stale values until advice is shown again.
            HasHeuristicAdvice = false;
            return;
        }

        var advice = _engine.Advice;
        if (advice == null)
        {
            HasHeuristicAdvice = false;
            UnavailableReason = RiftLocalization.T("Not in game");
            return;
        }

        // ---- heuristic path (no matchup build) ----
        HasHeuristicAdvice = advice.Threat != null;
        RulesStale = advice.Stale;
        HeuristicNote = _engine.MatchupNote != null ? DomainText.Reason(_engine.MatchupNote) : null;
        if (advice.Threat is { } t)
        {
            // For example, 2 AP, 3 AD, no mixed, a full CC count of 4 and 1 unknown champion gives
            // "2 AP · 3 AD · CC 4 · 1 unclassified".
            ThreatLabel = CompLabel(t) + (t.UnknownCount > 0
                ? " · " + RiftLocalization.T("{0:N0} unclassified", t.UnknownCount)
                : "");
            AssassinThreat = t.AssassinThreat;
            var itemSurface = advice.Shortlist is Shortlist.ItemsCase;
            // The caveat needs all three conditions: the damage is ambiguous, fewer than three
            // champions are unknown, and at least one champion is classified. With UnknownCount 3
            // it is null even when the damage is ambiguous. The longer wording, which also advises
            // on defenses, is used only when an item shortlist is shown beside it.
            DamageAmbiguousCaveat = t.DamageAmbiguous
                && t.UnknownCount < 3
                && t.AdCount + t.ApCount + t.MixedCount >= 1
                    ? itemSurface
                        ? RiftLocalization.T("mixed AD/AP — split defenses")
                        : RiftLocalization.T("mixed AD/AP")
                    : null;

            switch (advice.Shortlist)
            {
                case Shortlist.ItemsCase { Items: var items }:
                    ShowItemShortlist = true;
                    ReadoutOnly = false;
                    var shortlistPatch = BuildPathFormatting.Patch(_engine.ItemCatalog, _engine.Version);
                    // Owned items show "owned" in place of their reason. Every row's icon uses one
                    // patch value, computed once per tick.
                    ShortlistItems = items.Select(i => new CounterItemRow(
                        GameText.Item(i.Id, i.Name),
                        i.Owned ? RiftLocalization.T("owned") : DomainText.ItemReason(i.Reason),
                        i.Owned,
                        i.Id,
                        BuildPathFormatting.IconUrl(shortlistPatch, i.Id))).ToList();
                    break;
                case Shortlist.ReadoutOnlyCase:
                    ShowItemShortlist = false;
                    ReadoutOnly = true;
                    break;
                // Any other shortlist case, for example an unavailable one, hides both the item
                // list and the readout-only mode.
                default:
                    ShowItemShortlist = false;
                    ReadoutOnly = false;
                    break;
            }
        }
        else if (advice.Shortlist is Shortlist.UnavailableCase { Reason: var reason })
        {
            UnavailableReason = DomainText.Reason(reason);
        }
    }

    /// <summary>
    /// Matching ignores case for the three known styles, so "Aggressive" is localized too. Any
    /// other style is shown as it arrived, without translation.
    /// </summary>
    private static string PlayStyleText(string style) => style.ToLowerInvariant() switch
    {
        "even" => RiftLocalization.T("even"),
        "defensive" => RiftLocalization.T("defensive"),
        "aggressive" => RiftLocalization.T("aggressive"),
        _ => style,
    };

    /// <summary>
    /// Splits the ordered build into starters, a main path and one boots slot, then formats each
    /// group together with the next item to buy. Both the ownership and the next-item flags come
    /// from BuildOrder, which receives the engine's owned items.
    /// </summary>
    private void ApplyMatchupBuild(MetaBuild build, MatchupExtras extras)
    {
        Opponent = GameText.Champion(extras.Opponent);
        HasVerdict = extras.VerdictKnown;
        // Any verdict other than Favored or Unfavored reads EVEN. Whether it is shown at all
        // depends on HasVerdict, not on this label.
        VerdictLabel = extras.Verdict switch
        {
            MatchupVerdict.Favored => RiftLocalization.T("FAVORED"),
            MatchupVerdict.Unfavored => RiftLocalization.T("UNFAVORED"),
            _ => RiftLocalization.T("EVEN"),
        };
        RuneCaption = DomainText.RuneCaption(build.RunePage);
        CompletionLabel = DomainText.CompletionLabel(build);
        // A null or empty play style gives null rather than an empty label.
        PlayStyle = extras.PlayStyle is { Length: > 0 } style ? PlayStyleText(style) : null;
        OpponentTip = extras.OpponentTip;
        AllyCompLabel = _engine.AllyThreat is { } ally ? CompLabel(ally) : null;
        EnemyCompLabel = _engine.EnemyThreat is { } enemy ? CompLabel(enemy) : null;

        var catalog = _engine.ItemCatalog;
        var patch = BuildPathFormatting.Patch(catalog, _engine.Version);
        var ordered = build.BuildOrder(_engine.Owned, _engine.ItemCatalog);
        var starters = ordered.Where(s => s.Kind == BuildSlotKind.Starter).ToList();
        // The path excludes both starters and boots, so the boots appear only in their own slot.
        // Only the first boots slot is used.
        var path = ordered.Where(s => s.Kind != BuildSlotKind.Starter && s.Kind != BuildSlotKind.Boots).ToList();
        var boots = ordered.FirstOrDefault(s => s.Kind == BuildSlotKind.Boots);
        // The next item is the first path slot that BuildOrder flagged as next. Starters and boots
        // are never chosen here.
        var nextRecipeItem = path.FirstOrDefault(s => s.IsNext);

        MatchupStarterLabel = starters.Count > 0
            ? RiftLocalization.T("START: {0}", string.Join(", ", starters.Select(s => GameText.Item(s.Item.Id, s.Item.Name))))
            : null;
        MatchupStarterItems = starters.Select(s => BuildPathFormatting.Row(catalog, patch, s.Item, s.Owned)).ToList();
        // At most six path rows are shown, and the overflow label counts the rest. For example, 8
        // path slots show 6 rows and "+2".
        MatchupPathItems = path.Take(6).Select(s => BuildPathFormatting.Row(catalog, patch, s.Item, s.Owned, s.IsNext)).ToList();
        MatchupOverflowLabel = path.Count > 6 ? RiftLocalization.T("+{0:N0}", path.Count - 6) : null;
        HasMatchupNext = nextRecipeItem != null;
        MatchupNextLabel = nextRecipeItem != null
            ? GameText.Item(nextRecipeItem.Item.Id, nextRecipeItem.Item.Name) : "";
        // The remaining cost is measured against the owned items. A result of 0 or less, meaning
        // nothing left to pay, shows no gold label.
        var gold = nextRecipeItem == null ? (int?)null : catalog.RemainingCost(nextRecipeItem.Item.Id, _engine.Owned);
        MatchupNextGoldLabel = gold is > 0 ? RiftLocalization.T("{0:N0}g", gold.Value) : null;
        MatchupNextBuildPathLabel = nextRecipeItem == null ? null : BuildPathFormatting.Label(catalog, _engine.Owned, nextRecipeItem.Item.Id);
        MatchupNextRecipeItems = nextRecipeItem == null ? Array.Empty<BuildItemRow>() : BuildPathFormatting.Recipe(catalog, _engine.Owned, patch, nextRecipeItem.Item.Id);
        // Up to two alternatives are shown, always drawn as not owned.
        MatchupNextAlternativeItems = nextRecipeItem == null
            ? Array.Empty<BuildItemRow>()
            : nextRecipeItem.Alternatives.Take(2).Select(a => BuildPathFormatting.Row(catalog, patch, a, false)).ToList();
        MatchupBootsLabel = boots == null ? null : GameText.Item(boots.Item.Id, boots.Item.Name);
        MatchupBootsIconUrl = boots == null ? null : BuildPathFormatting.IconUrl(patch, boots.Item.Id);
        // False when there is no boots slot, as well as when the boots are not owned.
        MatchupBootsOwned = boots?.Owned == true;

        var runeLabel = build.PrimaryRune is { } pr ? GameText.Rune(pr) : null;
        // When a non-empty keystone is present, it is appended after the primary rune with a " · "
        // separator.
        RuneLabel = extras.Keystone is { Length: > 0 } ks ? runeLabel + " · " + GameText.Rune(ks) : runeLabel;
        var skillOrder = extras.SkillOrder;
        // Null or empty lists give a null label, so the bound elements can hide. A non-empty list
        // is joined in its given order, for example "A › B › C".
        SkillOrderLabel = skillOrder is { Count: > 0 } order ? string.Join(" › ", order) : null;
        var spells = extras.SummonerSpells;
        SummonerSpellsLabel = spells is { Count: > 0 } sp ? string.Join(" + ", sp.Select(s => GameText.Spell(s))) : null;
    }

    /// <summary>
    /// The mixed count appears only when it is above zero. When CC coverage is partial, the count
    /// is a lower bound and is shown as "CC ≥n". For example, 1 AP, 2 AD, 2 mixed and partial
    /// coverage of 3 gives "1 AP · 2 AD · 2 MIX · CC ≥3".
    /// </summary>
    private static string CompLabel(ThreatProfile t) =>
        RiftLocalization.T("{0:N0} AP · {1:N0} AD", t.ApCount, t.AdCount)
        + (t.MixedCount > 0 ? " · " + RiftLocalization.T("{0:N0} MIX", t.MixedCount) : "")
        + " · " + (t.CcCoverage.IsPartial
            ? RiftLocalization.T("CC ≥{0:N0}", t.CcCoverage.Count)
            : RiftLocalization.T("CC {0:N0}", t.CcCoverage.Count));

    /// <summary>
    /// Stopping the timer ends all further Refresh calls. Properties keep their last values.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
