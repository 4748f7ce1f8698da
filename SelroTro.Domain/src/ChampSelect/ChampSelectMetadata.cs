/*
 * Maps the five tier-list positions to lowercase keys and display labels, and reads the meta
 * manifest through those keys. Entries turns a position into its key and looks it up in the
 * manifest's tier dictionary. Alias turns a champion name into its catalog id.
 */
using SelroTro.Domain.Builds;
using SelroTro.Domain.Meta;

namespace SelroTro.Domain.ChampSelect;

public enum TierPosition
{
    Top,
    Jungle,
    Mid,
    Adc,
    Support,
}

public static class TierPositionExtensions
{
    /// <summary>
    /// Enum.GetValues returns the values in declaration order here: Top, Jungle, Mid, Adc, Support.
    /// </summary>
    public static readonly IReadOnlyList<TierPosition> AllCases = Enum.GetValues<TierPosition>();
    /// <summary>
    /// Entries looks these strings up in the manifest's Tiers dictionary, so they must match its
    /// keys exactly; a value outside the enum throws.
    /// </summary>
    public static string Key(this TierPosition pos) => pos switch
    {
        TierPosition.Top => "top",
        TierPosition.Jungle => "jungle",
        TierPosition.Mid => "mid",
        TierPosition.Adc => "adc",
        TierPosition.Support => "support",
        _ => throw new ArgumentOutOfRangeException(nameof(pos)),
    };
    public static string Label(this TierPosition pos) => pos switch
    {
        TierPosition.Top => "Top",
        TierPosition.Jungle => "Jungle",
        TierPosition.Mid => "Mid",
        TierPosition.Adc => "ADC",
        TierPosition.Support => "Support",
        _ => throw new ArgumentOutOfRangeException(nameof(pos)),
    };
}

/// <summary>Pure lookups over the meta manifest.</summary>
public static class MetaLookups
{
    /// <summary>
    /// A null manifest and a missing position both give an empty array, so callers cannot tell them
    /// apart.
    /// </summary>
    public static IReadOnlyList<TierEntry> Entries(MetaManifest? manifest, TierPosition pos) =>
        manifest is not null && manifest.Tiers.TryGetValue(pos.Key(), out var entries)
            ? entries
            : Array.Empty<TierEntry>();

    /// <summary>
    /// Returns null both for an unknown name and for a catalog entry whose Id is null or empty.
    /// </summary>
    public static string? Alias(ChampionCatalog catalog, string champion) =>
        catalog.ByName.TryGetValue(champion, out var info) && !string.IsNullOrEmpty(info.Id) ? info.Id : null;
}
