/*
 * Turns a meta build and its rune page into display-ready chip groups for the shell. Groups asks
 * the build for its slot order given the owned item ids, splits that order by slot kind into up to
 * four headed sections, and skips empty sections. Item names come from the build unless they are
 * blank or generic, when the catalog is tried. Runes resolves each rune id through an optional
 * catalog, falling back to names stored on the page. Smaller helpers format the skill order and
 * patch freshness.
 */
using SelroTro.Domain.Builds;
using SelroTro.Domain.Localization;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Shell;

/// <summary>One category of recommended items, with a heading and ordered chips.</summary>
public sealed record ItemGroup(string Title, IReadOnlyList<ItemChip> Items);

/// <summary>
/// Presentation layer between a <see cref="MetaBuild"/> and UI chips: groups items by category
/// and shapes rune pages. Kept UI-agnostic so chip helpers stay testable without XAML.
/// </summary>
public static class BuildPresentation
{
    public static IReadOnlyList<ItemGroup> Groups(MetaBuild build, IReadOnlySet<int> owned, ItemCatalog? items, string? patch)
    {
        var order = build.BuildOrder(owned, items);
        var groups = new List<ItemGroup>();
        var culture = DomainText.Culture;

        // Badges are computed from each slot's index within this section only, and a group is
        // added only when it has chips, so an empty category never produces a heading.
        void Section(string title, IEnumerable<BuildSlot> slots, Func<int, string> badge)
        {
            var chips = slots
                .Select((s, i) => new ItemChip(s.Item.Id, ItemDisplayName(s.Item, items),
                    DDragonAssets.Item(patch, s.Item.Id), badge(i), s.IsNext, s.Owned))
                .ToList();
            if (chips.Count > 0) groups.Add(new ItemGroup(title, chips));
        }

        Section(RiftLocalization.T("Starting items"),
            order.Where(s => s.Kind == BuildSlotKind.Starter), _ => "");
        Section(RiftLocalization.T("Boots"),
            order.Where(s => s.Kind == BuildSlotKind.Boots), _ => "");
        Section(RiftLocalization.T("Core build"),
            order.Where(s => s.Kind == BuildSlotKind.Core), i => (i + 1).ToString("N0", culture));

        var late = order.Where(s => s.Kind == BuildSlotKind.Situational).ToList();
        // The heading switches when the build reports late items omitted, because their order is
        // then unknown.
        Section(build.LateItemsOmitted ? RiftLocalization.T("Late items (source order unknown)") : RiftLocalization.T("Situational"),
            late, _ => "");
        return groups;
    }

    /// <summary>
    /// The catalog name replaces the build's name only when that name is blank or exactly "Boots";
    /// if the catalog is null or has no name for the id, the build's name is kept.
    /// </summary>
    static string ItemSourceName(MetaItem item, ItemCatalog? items) =>
        string.IsNullOrWhiteSpace(item.Name) || item.Name == "Boots"
            ? items?.Name(item.Id) ?? item.Name
            : item.Name;

    public static string ItemDisplayName(MetaItem item, ItemCatalog? items) =>
        GameText.Item(item.Id, ItemSourceName(item, items));

    public static RuneSection? Runes(MetaRunePage? page, RuneCatalog? runes, string caption)
    {
        if (page is null) return null;
        RuneChip ChipFor(int id, string fallbackName, bool keystone)
        {
            // A null catalog or a missing id leaves info null, so the page's own name and
            // an empty description are used.
            var info = runes is not null && runes.ById.TryGetValue(id, out var found) ? found : null;
            var desc = info?.ShortDesc ?? "";
            // The localized short description may be empty, and RuneCatalog.Strip is applied only
            // to non-empty text.
            var shown = GameText.RuneShortDescription(id, desc);
            return new RuneChip(id,
                GameText.Rune(id, info?.Name ?? fallbackName),
                DDragonAssets.Rune(info?.Icon),
                keystone,
                shown.Length == 0 ? "" : RuneCatalog.Strip(shown));
        }
        // Only the first primary rune is flagged as keystone; fallback names are taken by position
        // from the page's parallel name list.
        var primary = page.PrimaryRuneIds.Select((id, i) => ChipFor(id, RuneName(page.PrimaryRuneNames, i), i == 0)).ToList();
        var secondary = page.SecondaryRuneIds.Select((id, i) => ChipFor(id, RuneName(page.SecondaryRuneNames, i), false)).ToList();
        // Stat shard ids that StatShards cannot name are dropped rather than shown, and shard
        // chips carry no description.
        var shards = page.StatModIds.Select(id =>
        {
            var name = StatShards.Name(id);
            return name is null ? null : new RuneChip(id, GameText.Rune(id, name), DDragonAssets.Rune(StatShards.IconPath(id)), false);
        }).Where(c => c is not null).Select(c => c!).ToList();
        // Each tree is found from the first rune id of its list; with no ids or no catalog match,
        // the page's stored tree name is localized instead and the icon lookup gets null.
        var primaryTree = page.PrimaryRuneIds.Count > 0 ? runes?.TreeOf(page.PrimaryRuneIds[0]) : null;
        var secondaryTree = page.SecondaryRuneIds.Count > 0 ? runes?.TreeOf(page.SecondaryRuneIds[0]) : null;
        return new RuneSection(
            primaryTree is null ? GameText.RunePath(page.PrimaryPageName) : GameText.RunePath(primaryTree.Id, primaryTree.Name),
            DDragonAssets.Rune(primaryTree?.Icon),
            primary,
            secondaryTree is null ? GameText.RunePath(page.SecondaryPageName) : GameText.RunePath(secondaryTree.Id, secondaryTree.Name),
            DDragonAssets.Rune(secondaryTree?.Icon),
            secondary, shards, caption);
    }

    /// <summary>
    /// When the page has fewer names than ids, a localized placeholder such as "Rune {0}" with the
    /// index is used, e.g. index 2 when only two names exist.
    /// </summary>
    static string RuneName(IReadOnlyList<string> names, int i) =>
        i < names.Count ? names[i] : RiftLocalization.T("Rune {0}", i);

    /// <summary>Ability order as "Q W E"; `null` when there is no order.</summary>
    public static string? SkillOrderText(IReadOnlyList<string>? order) =>
        order is null or { Count: 0 } ? null : string.Join("  →  ", order);

    /// <summary>
    /// Any freshness value other than fresh or stale, including unknown subtypes, reads as not
    /// confirmed.
    /// </summary>
    public static string FreshnessText(MetaFreshness f) => f switch
    {
        MetaFreshness.FreshState => RiftLocalization.T("current patch"),
        MetaFreshness.StaleState s => RiftLocalization.T("older patch ({0})", s.Patch),
        _ => RiftLocalization.T("patch not confirmed"),
    };
}

/// <summary>A rune selected on the runes page.</summary>
public sealed record RuneChip(int RuneId, string Name, string? IconUrl, bool IsKeystone, string Description = "");

/// <summary>A rune page rendered as tree-grouped sections: primary tree, then secondary, then stat shards.</summary>
public sealed record RuneSection(string PrimaryTreeName, string? PrimaryTreeIcon, IReadOnlyList<RuneChip> Primary, string SecondaryTreeName, string? SecondaryTreeIcon, IReadOnlyList<RuneChip> Secondary, IReadOnlyList<RuneChip> Shards, string Caption);
