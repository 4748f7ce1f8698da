using System.Collections.Generic;
using System.Text.Json;

namespace SelroTro.Domain.Meta;

/// <summary>
/// The meta manifest: the per-position tier lists and the per-champion build matrix.
/// </summary>
public sealed record MetaManifest
{
    /// <summary>
    /// Timestamp and patch fields are kept as strings, unparsed.
    /// </summary>
    public required string GeneratedAt { get; init; }
    public required string Patch { get; init; }
    public required string PatchAge { get; init; }
    public required MetaSources Sources { get; init; }
    /// <summary>
    /// tiers.top | jungle | mid | adc | support — list per position.
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<TierEntry>> Tiers { get; init; }

    /// <summary>
    /// Nested by champion and then by role; the key format is not enforced here.
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyDictionary<string, ChampionMeta>> Champions { get; init; }
}

public sealed record MetaSources
{
    public string? TierLists { get; init; }
    public string? PerChampion { get; init; }
}

/// <summary>One row in a position's tier list.</summary>
public sealed record TierEntry
{
    /// <summary>
    /// Position within the list as supplied by the source, not recomputed.
    /// </summary>
    public required int Rank { get; init; }
    public required string Champion { get; init; }
    public required double Wr { get; init; }
}

/// <summary>
/// One champion × role build page.
/// </summary>
public sealed record ChampionMeta
{
    /// <summary>
    /// The null! initialisers only silence nullability warnings; a value is expected to be set
    /// during deserialization.
    /// </summary>
    public string Name{ get; init; }=null!;
    public string Label{ get; init; }=null!;
    public string Role{ get; init; }=null!;
    public string Platform{ get; init; }=null!;
    public double Pickrate{ get; init; }
    public double Winrate{ get; init; }
    public double SampleSize{ get; init; }
    public string GeneratedAt{ get; init; }=null!;

    public string Patch{ get; init; }=null!;

    public BuildMeta Build { get; init; }

    /// <summary>
    /// Required but nullable: the property must be set, yet it may be set to null.
    /// </summary>
    public required IReadOnlyList<string>? Notes { get; init; }
}
