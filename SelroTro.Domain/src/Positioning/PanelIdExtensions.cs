namespace SelroTro.Domain.Positioning;

/// <summary>Extends the PanelId enum with the raw value accessor used for key
/// storage.</summary>
public static class PanelIdExtensions
{
    /// Raw values used in persisted keys.
    public static string RawValue(this PanelId id) => id switch
    {
        PanelId.Combos => "combos",
        PanelId.Cooldowns => "cooldowns",
        PanelId.PopularBuild => "popularBuild",
        PanelId.Matchup => "matchup",
        PanelId.GoldTracker => "goldTracker",
        PanelId.FarmBenchmark => "farmBenchmark",
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, null),
    };

    /// Enum declaration order.
    public static readonly IReadOnlyList<PanelId> AllCases = Enum.GetValues<PanelId>();
}
