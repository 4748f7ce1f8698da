/*
 * Declares the build enums; only DamageType carries a JSON converter.
 */
using System.Text.Json.Serialization;

namespace SelroTro.Domain.Builds;

public enum BuildDataSource
{
    Opgg,
    Blitz,
}

public enum BuildSlotKind
{
    Starter,
    Boots,
    Core,
    Situational,
}

/// <summary>
/// With JsonStringEnumConverter, System.Text.Json writes names such as "Ad" rather than numbers.
/// Renaming a member therefore changes the JSON, while reordering members does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DamageType
{
    Ad,
    Ap,
    Mixed,
    Unknown,
}

public enum MatchupVerdict
{
    Favored,
    Even,
    Unfavored,
}

public enum SectionStatus
{
    Usable,
    NoCoverage,
    Failed,
    NotRequested,
}
