using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using SelroTro.Domain.Builds;

namespace SelroTro.Domain.Meta;

/// The hosted tier-list document: a patch, the patch summary image URL,
/// and per lane a ranked list of champions.
public sealed class MetaManifest : IEquatable<MetaManifest>
{
    public string Patch { get; }

    // The document spells the image field `patchSummaryImageURL`; the
    // constructor parameter keeps that spelling.
    [JsonConstructor]
    public MetaManifest(
        string patch,
        string patchSummaryImageURL,
        IReadOnlyDictionary<string, IReadOnlyList<TierEntry>> tiers)
    {
        Patch = patch;
        PatchSummaryImageUrl = patchSummaryImageURL;
        Tiers = tiers;
    }

    /// Value equality over the patch, the image URL and every lane's
    /// ranked entries.
    public bool Equals(MetaManifest? other)
    {
        if (other is null) return false;
        if (Patch != other.Patch || PatchSummaryImageUrl != other.PatchSummaryImageUrl) return false;
        // Equal counts plus every lane found in the other make the lane sets identical.
        if (Tiers.Count != other.Tiers.Count) return false;
        foreach (var (lane, entries) in Tiers)
            if (!other.Tiers.TryGetValue(lane, out var otherEntries) || !entries.SequenceEqual(otherEntries))
                return false;
        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as MetaManifest);

    // `Tiers` is left out of the hash; equal manifests still hash equal.
    public override int GetHashCode() => HashCode.Combine(Patch, PatchSummaryImageUrl);

    /// The patch as shown to a player, see `PatchLabel.YearBased`.
    public string DisplayPatch => PatchLabel.YearBased(Patch);

    public string PatchSummaryImageUrl { get; }

    /// lane → ranked champion entries.
    public IReadOnlyDictionary<string, IReadOnlyList<TierEntry>> Tiers { get; }

    /// Champion names in this manifest's lanes with no catalog entry,
    /// sorted ordinally. An empty catalog yields no names.
    public IReadOnlyList<string> UnresolvedChampionNames(ChampionCatalog catalog)
    {
        // Without this, an empty catalog would report every champion as unresolved.
        if (catalog.ByName.Count == 0)
        {
            // No catalog is no catalog, not a roster in which no champion
            // matches.
            return Array.Empty<string>();
        }
        // Ordinal, sorted for a stable report.
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var entries in Tiers.Values)
        {
            foreach (var entry in entries)
            {
                if (!catalog.ByName.ContainsKey(entry.Champion))
                {
                    missing.Add(entry.Champion);
                }
            }
        }
        return missing.ToList();
    }
}

/// One champ in a lane's ranking, with its tier as read from the document.
public sealed class TierEntry : IEquatable<TierEntry>
{
    [JsonConstructor]
    public TierEntry(string champion, string tier)
    {
        Champion = champion;
        Tier = tier;
    }

    public string Champion { get; }

    public string Tier { get; }

    public bool Equals(TierEntry? other) =>
        other is not null && Champion == other.Champion && Tier == other.Tier;

    public override bool Equals(object? obj) => Equals(obj as TierEntry);

    public override int GetHashCode() => HashCode.Combine(Champion, Tier);
}

/// One presentation rule for every place a patch is shown.
public static class PatchLabel
{
    /// A leading number below 20 gets 10 added to it; a leading number of
    /// 20 or more is unchanged, and text that does not start with a number
    /// is returned as it is.
    public static string YearBased(string raw)
    {
        // Example: "15.3" gives head 15 and yields "25.3"; "24" yields "24"; "beta" comes back
        // unchanged.
        var first = raw.Split('.', 2)[0];
        if (!int.TryParse(first, out var head))
        {
            return raw;
        }
        var year = head < 20 ? head + 10 : head;
        // Without a dot the whole text was the number, so only the adjusted number is returned.
        return raw.Length == first.Length ? $"{year}" : year + raw[first.Length..];
    }
}
