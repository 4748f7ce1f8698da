namespace SelroTro.Domain.Workspace;

using SelroTro.Domain.Builds;

/// <summary>Which League mode a study view is for.</summary>
public enum StudyMode
{
    SummonersRift,
    Aram,
}

/// <summary>The five lanes SelroTro knows. Enum order is display order.</summary>
public enum LanePosition
{
    /// <summary>
    /// Enum order is display order, so reordering members changes how lanes are shown.
    /// </summary>
    Top,
    Jungle,
    Mid,
    Adc,
    Support,
}

/// <summary>Where a catalog's data was most recently read from.</summary>
public enum CatalogOrigin
{
    /// <summary>Fetched from Data Dragon this launch.</summary>
    Downloaded,

    /// <summary>Read from the locally saved snapshot.</summary>
    Saved,
}

/// <summary>
/// The data compositions a study slot's analytics request can use.
/// </summary>
public static class StudyComposition
{
    /// <summary>The recommended-build composition.</summary>
    public const string Build = "opgg.analysis.v1";

    /// <summary>The opponent-comparison composition.</summary>
    public const string Matchup = "opgg.matchup.v1";
}

/// <summary>
/// Load state of the lane index.
/// </summary>
public enum LaneIndexStatus
{
    /// <summary>
    /// NotLoaded comes before any attempt; Unavailable means an attempt ended without an index.
    /// </summary>
    NotLoaded,
    Loading,
    Available,
    Unavailable,
}
