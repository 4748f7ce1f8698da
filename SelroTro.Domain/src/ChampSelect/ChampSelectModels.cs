/*
 * Defines lane roles, including an Unknown fallback, and their lowercase string forms. Inferred
 * derives a role from a champion's class tags by checking them in a fixed order. FromLivePosition
 * maps an uppercase live position string to a role, and null or unrecognised input becomes
 * Unknown.
 */
using SelroTro.Domain.Builds;

namespace SelroTro.Domain.ChampSelect;

/// <summary>
/// Lane roles.
/// </summary>
public enum MetaRole
{
    Top,
    Jungle,
    Mid,
    Adc,
    Support,
    Unknown,
}

public static class MetaRoleExtensions
{
    /// <summary>
    /// Holds six values, one more than TierPosition.AllCases, because Unknown is included.
    /// </summary>
    public static readonly IReadOnlyList<MetaRole> AllCases = Enum.GetValues<MetaRole>();

    public static string RawValue(this MetaRole role) => role switch
    {
        MetaRole.Top => "top",
        MetaRole.Jungle => "jungle",
        MetaRole.Mid => "mid",
        MetaRole.Adc => "adc",
        MetaRole.Support => "support",
        MetaRole.Unknown => "unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(role)),
    };

    /// <summary>
    /// Returns exactly what RawValue returns, so Unknown becomes "unknown".
    /// </summary>
    public static string OpggPosition(this MetaRole role) => role.RawValue();

    /// <summary>LoL role mapping (marksman⇒ADC, support⇒Support, mage/assassin⇒Mid, fighter/tank⇒Top).</summary>
    public static MetaRole Inferred(this IReadOnlyCollection<string> tags)
    {
        // The checks run in order and the first match wins. For example, tags {Fighter, Mage} give
        // Mid, because Mage is checked before Fighter. Matching is case-sensitive, so "mage"
        // matches nothing and an empty collection gives Unknown.
        var t = new HashSet<string>(tags);
        if (t.Contains("Marksman")) return MetaRole.Adc;
        if (t.Contains("Support")) return MetaRole.Support;
        if (t.Contains("Mage")) return MetaRole.Mid;
        if (t.Contains("Assassin")) return MetaRole.Mid;
        if (t.Contains("Fighter")) return MetaRole.Top;
        if (t.Contains("Tank")) return MetaRole.Top;
        return MetaRole.Unknown;
    }

    /// <summary>From a live position (TOP/JUNGLE/MIDDLE/BOTTOM/UTILITY).</summary>
    public static MetaRole FromLivePosition(this string? livePosition) =>
        (livePosition ?? "").ToUpperInvariant() switch
        {
            "TOP" => MetaRole.Top,
            "JUNGLE" => MetaRole.Jungle,
            "MIDDLE" => MetaRole.Mid,
            "BOTTOM" => MetaRole.Adc,
            "UTILITY" => MetaRole.Support,
            _ => MetaRole.Unknown,
        };
}
