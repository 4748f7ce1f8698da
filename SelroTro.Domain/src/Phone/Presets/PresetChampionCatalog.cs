/*
 * Builds the preset editor's champion list from any option source, keeping a name-sorted array for
 * display and an id dictionary for lookups. Bundled wraps the bundled champion data, and ids
 * missing from the options fall back to bundled labels.
 */
using System.Globalization;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Presets;

/// <summary>
/// Canonical champion options for the preset editor. The
/// bundled catalog stays intact so save/send works offline.
/// </summary>
public sealed record PresetChampionOption(
    long Id,
    string Name,
    string? ImageKey);

public sealed class PresetChampionCatalog
{
    /// <summary>
    /// On duplicate ids TryAdd keeps the first option, while Options still lists every duplicate.
    /// </summary>
    private readonly Dictionary<long, PresetChampionOption> byID;

    public PresetChampionCatalog(
        IEnumerable<PresetChampionOption> options,
        string sourceLabel,
        string? patch,
        bool isBundledFallback)
    {
        var list = options.ToList();
        // Sorted case-insensitively under invariant culture, so order does not depend on the
        // device locale.
        Options = list.OrderBy(o => o.Name, PresetText.NameOrder).ToArray();
        SourceLabel = sourceLabel;
        Patch = patch;
        IsBundledFallback = isBundledFallback;
        byID = new Dictionary<long, PresetChampionOption>();
        foreach (var option in list) byID.TryAdd(option.Id, option);
    }

    public static PresetChampionCatalog Bundled { get; } =
        new(BundledChampionCatalog.All.Select(champion =>
                new PresetChampionOption(champion.Id, champion.Name, null)),
            "Bundled offline catalog (2026-10 snapshot; may lag the current patch)",
            null,
            true);

    public IReadOnlyList<PresetChampionOption> Options { get; }
    public string SourceLabel { get; }
    public string? Patch { get; }
    public bool IsBundledFallback { get; }

    public PresetChampionOption? Option(long? id) =>
        id is { } value ? byID.GetValueOrDefault(value) : null;

    /// <summary>
    /// A null id reads "Any champion"; an id absent from this catalog is labelled by
    /// BundledChampionCatalog.Label.
    /// </summary>
    public string Name(long? id) =>
        id is not { } value
            ? "Any champion"
            : byID.TryGetValue(value, out var option)
                ? option.Name
                : BundledChampionCatalog.Label(value, null);

    /// <summary>
    /// A blank or whitespace-only query returns the full list. Otherwise it keeps names containing
    /// the trimmed query, ignoring case and accents, in sorted order.
    /// </summary>
    public IReadOnlyList<PresetChampionOption> Filtered(string query)
    {
        var trimmed = query.Trim();
        if (trimmed.Length == 0) return Options;
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        return Options
            .Where(o => compare.IndexOf(o.Name, trimmed,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)
            .ToArray();
    }
}
