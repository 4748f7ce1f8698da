using SelroTro.Domain.Builds;
using SelroTro.Domain.Localization;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Overlay.Panels;

/// <summary>The pure path-label assembly the popular panel shows: the item rows, their icons, and the build path
/// of the next item, or null when there is nothing to show.</summary>
internal static class BuildPathFormatting
{
    /// <summary>The catalog's patch, falling back to the engine's version.</summary>
    public static string? Patch(ItemCatalog catalog, string? engineVersion) =>
        string.IsNullOrWhiteSpace(catalog.Patch) ? (string.IsNullOrWhiteSpace(engineVersion) ? null : engineVersion) : catalog.Patch;

    /// <summary>The DD item icon for an item id, or null when there's no patch to stamp the URL with.</summary>
    public static string? IconUrl(string? patch, int itemId) =>
        patch is { } p && itemId > 0 ? DDragonAssets.Item(p, itemId) : null;

    /// <summary>
    /// Builds a path, starter or alternative row from a meta item; the name comes from the item
    /// itself rather than the catalog, so the catalog parameter goes unused here.
    /// </summary>
    public static BuildItemRow Row(ItemCatalog catalog, string? patch, MetaItem item, bool owned, bool isNext = false, bool connector = false) =>
        new(GameText.Item(item.Id, item.Name), owned, isNext, item.Id, IconUrl(patch, item.Id), connector);

    /// <summary>The item name — shared by the path label and the Recipe rows below.</summary>
    public static string ItemName(ItemCatalog catalog, int id) =>
        GameText.Item(id, catalog.Name(id) ?? RiftLocalization.T("item {0}", id.ToString(Shell.DomainText.Culture)));

    /// <summary>The next item's build path as rows, in order, each marked owned or not; every row after the first
    /// carries a connector. Each row carries that item's id + icon URL. Empty when there's nothing to show.</summary>
    public static IReadOnlyList<BuildItemRow> Recipe(ItemCatalog catalog, IReadOnlySet<int> owned, string? patch, int nextItemId)
    {
        // Both Recipe and Label read the same catalog path, so the row list and the text label
        // always list the same items in the same order.
        var path = catalog.BuildPath(nextItemId);
        var rows = new List<BuildItemRow>(path.Count);
        for (var i = 0; i < path.Count; i++)
        {
            var id = path[i];
            // Rows here are never marked IsNext; the connector goes on every row but the first, so
            // a one-item path shows no connector.
            rows.Add(new BuildItemRow(ItemName(catalog, id), owned.Contains(id), false, id, IconUrl(patch, id), i > 0));
        }
        return rows;
    }

    /// <summary>The full item path of the next item, owned items marked with a ✓, or null when the path is empty.</summary>
    public static string? Label(ItemCatalog catalog, IReadOnlySet<int> owned, int nextItemId)
    {
        // The projection is lazy: Any() and Join each enumerate it, so ItemName runs twice per id.
        // That is harmless only while ItemName has no side effects.
        var names = catalog.BuildPath(nextItemId).Select(id =>
        {
            var name = ItemName(catalog, id);
            return owned.Contains(id) ? name + " ✓" : name;
        });
        // Example: a path of ids A, B where A is owned gives "↳ A ✓ › B"; an empty path gives
        // null, so the label hides instead of showing a bare arrow.
        return names.Any() ? "↳ " + string.Join(" › ", names) : null;
    }
}
