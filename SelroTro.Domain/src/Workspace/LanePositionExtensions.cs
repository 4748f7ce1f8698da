namespace SelroTro.Domain.Workspace;

using SelroTro.Domain.ChampSelect;

/// <summary>Lane lists, op.gg keys and roles for <see cref="LanePosition"/>.</summary>
public static class LanePositionExtensions
{
    /// <summary>Every lane, in display (enum) order.</summary>
    public static readonly IReadOnlyList<LanePosition> All = Enum.GetValues<LanePosition>();

    /// <summary>The lowercase op.gg key, as in <c>data.positions.{key}</c>.</summary>
    public static string RawValue(this LanePosition lane) => lane switch
    {
        LanePosition.Top => "top",
        LanePosition.Jungle => "jungle",
        LanePosition.Mid => "mid",
        LanePosition.Adc => "adc",
        LanePosition.Support => "support",
        _ => throw new ArgumentOutOfRangeException(nameof(lane)),
    };

    public static MetaRole ToRole(this LanePosition lane) => lane switch
    {
        LanePosition.Top => MetaRole.Top,
        LanePosition.Jungle => MetaRole.Jungle,
        LanePosition.Mid => MetaRole.Mid,
        LanePosition.Adc => MetaRole.Adc,
        LanePosition.Support => MetaRole.Support,
        _ => MetaRole.Unknown,
    };
}
