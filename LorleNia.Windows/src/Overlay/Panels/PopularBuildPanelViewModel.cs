using System.Windows.Threading;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Live;
using SelroTro.Domain.Localization;
using SelroTro.Domain.ChampSelect;

using Stale = SelroTro.Domain.Builds.MetaFreshness.StaleState;
using BuildCase = SelroTro.Domain.Builds.MetaBuildResult.BuildCase;
using UnavailableCase = SelroTro.Domain.Builds.MetaBuildResult.UnavailableCase;

namespace LorleNia.Windows.Overlay.Panels;

/// <summary>The overlay's popular-build panel: the meta build for the current match.</summary>
public sealed class PopularBuildPanelViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The regular path line shows at most six items; the rest collapse into the "+N" overflow
    /// label.
    /// </summary>
    private const int OverflowLaterItemCount = 6;
    /// <summary>
    /// Both the alternatives text and the alternative rows take this many, so the two views always
    /// agree.
    /// </summary>
    public const int MaxAlternatives = 2;

    private readonly PopularBuildEngine _engine;
    private readonly DispatcherTimer _timer;
    private bool _inGame, _isLoading, _hasBuild, _hasNext;
    private string? _headerTrailing, _starterLabel, _overflowLabel, _nextGoldLabel, _nextAlternativesLabel, _nextBuildPathLabel, _bootsLabel, _runeLabel, _staleCaveat, _runeCaption, _lateItemsCaption;
    /// <summary>The below-the-build source caption. Empty until an advice renders.</summary>
    private string _sourceCaption = "";
    private string _completionLabel = RiftLocalization.T("build complete ✓");
    /// <summary>The "why blank" reason for the no-build state.</summary>
    private string _unavailableReason = "";
    private string _nextLabel = "";
    private IReadOnlyList<BuildItemRow> _pathItems = Array.Empty<BuildItemRow>();

    public PopularBuildPanelViewModel(PopularBuildEngine engine)
    {
        _engine = engine;
        // A 1 s poll. DispatcherTimer ticks ON the dispatcher thread, so Refresh's change events land there.
        _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
        // Every tick rebuilds all properties from the engine; SetProperty only raises change
        // events for values that actually changed, so an unchanged build stays quiet.
        _timer.Tick += (_, _) => Refresh();
        // The first Refresh runs before the timer starts, so the panel has state at construction
        // rather than one second later.
        Refresh();
        _timer.Start();
    }

    public bool InGame { get => _inGame; private set => SetProperty(ref _inGame, value); }
    /// <summary>True while in a match and no advice has resolved yet.</summary>
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
    public bool HasBuild { get => _hasBuild; private set => SetProperty(ref _hasBuild, value); }
    /// <summary>Why there's no build. Empty otherwise.</summary>
    public string UnavailableReason { get => _unavailableReason; private set => SetProperty(ref _unavailableReason, value); }
    /// <summary>The header's trailing text: "ARAM", the typical role, or nothing.</summary>
    public string? HeaderTrailing { get => _headerTrailing; private set => SetProperty(ref _headerTrailing, value); }
    public string? StarterLabel { get => _starterLabel; private set => SetProperty(ref _starterLabel, value); }
    /// <summary>The START line, one row per starter item.</summary>
    public IReadOnlyList<BuildItemRow> StarterItems { get => _starterItems; private set => SetProperty(ref _starterItems, value); }
    private IReadOnlyList<BuildItemRow> _starterItems = Array.Empty<BuildItemRow>();
    /// <summary>The next item's alternatives as text.</summary>
    public string? NextAlternativesLabel { get => _nextAlternativesLabel; private set => SetProperty(ref _nextAlternativesLabel, value); }
    /// <summary>The immediate next item's alternatives rendered like the main line.</summary>
    public IReadOnlyList<BuildItemRow> NextAlternativeItems { get => _nextAlternativeItems; private set => SetProperty(ref _nextAlternativeItems, value); }
    private IReadOnlyList<BuildItemRow> _nextAlternativeItems = Array.Empty<BuildItemRow>();
    /// <summary>The next item's build path as rows. Empty when there is no next item.</summary>
    public IReadOnlyList<BuildItemRow> NextRecipeItems { get => _nextRecipeItems; private set => SetProperty(ref _nextRecipeItems, value); }
    private IReadOnlyList<BuildItemRow> _nextRecipeItems = Array.Empty<BuildItemRow>();
    /// <summary>The boots item's name, absent when the build has no boots slot.</summary>
    public string? BootsLabel { get => _bootsLabel; private set => SetProperty(ref _bootsLabel, value); }
    private string? _bootsIconUrl;
    /// <summary>The boots item's icon URL, or null when there are no boots or no patch to stamp it with.</summary>
    public string? BootsIconUrl { get => _bootsIconUrl; private set => SetProperty(ref _bootsIconUrl, value); }
    private bool _bootsOwned;
    /// <summary>Whether the player owns the boots item.</summary>
    public bool BootsOwned { get => _bootsOwned; private set => SetProperty(ref _bootsOwned, value); }

    /// <summary>The regular path items (up to the overflow limit), with IsNext marking the next item to buy.</summary>
    public IReadOnlyList<BuildItemRow> PathItems { get => _pathItems; private set => SetProperty(ref _pathItems, value); }
    public string? OverflowLabel { get => _overflowLabel; private set => SetProperty(ref _overflowLabel, value); }
    public bool HasNext { get => _hasNext; private set => SetProperty(ref _hasNext, value); }
    /// <summary>The next-to-buy item's name, empty when there is none.</summary>
    public string NextLabel { get => _nextLabel; private set => SetProperty(ref _nextLabel, value); }
    public string? NextGoldLabel { get => _nextGoldLabel; private set => SetProperty(ref _nextGoldLabel, value); }
    public string? NextBuildPathLabel { get => _nextBuildPathLabel; private set => SetProperty(ref _nextBuildPathLabel, value); }
    public string? RuneLabel { get => _runeLabel; private set => SetProperty(ref _runeLabel, value); }
    public string? StaleCaveat { get => _staleCaveat; private set => SetProperty(ref _staleCaveat, value); }
    public string RuneCaption { get => _runeCaption; private set => SetProperty(ref _runeCaption, value); }
    public string LateItemsCaption { get => _lateItemsCaption; private set => SetProperty(ref _lateItemsCaption, value); }
    public string SourceCaption { get => _sourceCaption; private set => SetProperty(ref _sourceCaption, value); }
    public string CompletionLabel { get => _completionLabel; private set => SetProperty(ref _completionLabel, value); }

    private void Refresh()
    {
        InGame = _engine.InGame;
        var advice = _engine.Advice;
        // No match → blank; a match with no advice yet → "Loading…".
        IsLoading = InGame && advice is null;
        // With no advice the other properties keep their last values; only HasBuild and IsLoading
        // change, so bindings must gate on those.
        if (advice is null) { HasBuild = false; return; }
        switch (advice.Result)
        {
            case BuildCase build:
                HasBuild = true;
                ApplyBuild(build.Build);
                // The stale caveat is recomputed each time, so a build that becomes fresh clears
                // it back to null.
                StaleCaveat = advice.Freshness is Stale stale ? RiftLocalization.T("stale · patch {0}", stale.Patch) : null;
                SourceCaption = Shell.DomainText.PopularPanelCaption(advice);
                RuneCaption = Shell.DomainText.RuneCaption(build.Build.RunePage);
                LateItemsCaption = Shell.DomainText.LateItemsCaption(build.Build);
                CompletionLabel = Shell.DomainText.CompletionLabel(build.Build);
                break;
            // The unavailable case does not clear the build properties; the view relies on
            // HasBuild being false to hide them.
            case UnavailableCase unavailable:
                HasBuild = false;
                UnavailableReason = Shell.DomainText.Reason(unavailable.Reason);
                break;
        }
    }

    /// <summary>Buckets the build order into the starter line, the regular path line (with its overflow count),
    /// the next item's block and the boots cell.</summary>
    private void ApplyBuild(MetaBuild build)
    {
        // ARAM takes precedence over an inferred role. When the role's localized name is empty,
        // the raw role value is shown instead.
        HeaderTrailing = build.Aram ? RiftLocalization.T("ARAM") : build.RoleInferred ? RiftLocalization.T("typical {0}", DomainText.Role(build.Role) is { Length: > 0 } role ? role : build.Role.RawValue()) : null;
        var buildOrder = build.BuildOrder(_engine.Owned, _engine.ItemCatalog);
        var starterRows = buildOrder.Where(slot => slot.Kind == BuildSlotKind.Starter).ToList();
        // Boots are kept out of the path line and the next-item search, so boots are never shown
        // as the next buy here even if their slot is marked next.
        var slotRows = buildOrder.Where(slot => slot.Kind != BuildSlotKind.Starter && slot.Kind != BuildSlotKind.Boots).ToList();
        var boots = buildOrder.FirstOrDefault(slot => slot.Kind == BuildSlotKind.Boots);
        // The next slot of the regular lane; the boots slot is handled on its own.
        var nextSlot = slotRows.FirstOrDefault(slot => slot.IsNext);
        var catalog = _engine.ItemCatalog; var patch = BuildPathFormatting.Patch(catalog, _engine.Version);
        StarterLabel = starterRows.Count > 0 ? RiftLocalization.T("START: {0}", string.Join(", ", starterRows.Select(s => GameText.Item(s.Item.Id, s.Item.Name)))) : null;
        StarterItems = starterRows.Select(s => BuildPathFormatting.Row(catalog, patch, s.Item, s.Owned)).ToList();
        PathItems = slotRows.Take(OverflowLaterItemCount).Select(s => BuildPathFormatting.Row(catalog, patch, s.Item, s.Owned, s.IsNext)).ToList();
        // Example: 9 regular slots show 6 rows and "+3".
        OverflowLabel = slotRows.Count > OverflowLaterItemCount ? RiftLocalization.T("+{0:N0}", slotRows.Count - OverflowLaterItemCount) : null;
        HasNext = nextSlot is not null;
        if (nextSlot is not null)
        {
            NextLabel = GameText.Item(nextSlot.Item.Id, nextSlot.Item.Name);
            // The next item's remaining cost given what is already owned.
            NextGoldLabel = catalog.RemainingCost(nextSlot.Item.Id, _engine.Owned) is { } gold && gold > 0 ? RiftLocalization.T("{0:N0}g", gold) : null;
            NextAlternativesLabel = nextSlot.Alternatives.Count > 0 ? RiftLocalization.T("or {0}", string.Join(", ", nextSlot.Alternatives.Take(MaxAlternatives).Select(a => GameText.Item(a.Id, a.Name)))) : null;
            // Alternatives are always shown as not owned, whatever the player holds.
            NextAlternativeItems = nextSlot.Alternatives.Take(MaxAlternatives).Select(a => BuildPathFormatting.Row(catalog, patch, a, false)).ToList();
            NextBuildPathLabel = BuildPathFormatting.Label(catalog, _engine.Owned, nextSlot.Item.Id);
            NextRecipeItems = BuildPathFormatting.Recipe(catalog, _engine.Owned, patch, nextSlot.Item.Id);
        }
        else { NextLabel = ""; NextGoldLabel = null; NextAlternativesLabel = null; NextBuildPathLabel = null; NextAlternativeItems = Array.Empty<BuildItemRow>(); NextRecipeItems = Array.Empty<BuildItemRow>(); }
        BootsLabel = boots is null ? null : GameText.Item(boots.Item.Id, boots.Item.Name);
        BootsIconUrl = boots is null ? null : BuildPathFormatting.IconUrl(patch, boots.Item.Id);
        BootsOwned = boots?.Owned ?? false;
        var primaryRune = build.PrimaryRune;
        RuneLabel = primaryRune is null ? null : GameText.Rune(primaryRune);
    }

    /// <summary>
    /// Stopping the timer ends the polling. The Tick handler stays attached, but it no longer
    /// fires.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
