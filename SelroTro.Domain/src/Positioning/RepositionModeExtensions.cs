/*
 * Maps reposition modes to short string keys and derives a mode from a MetaModeRoute; any route
 * other than ARAM or Arena falls back to Summoner's Rift.
 */
namespace SelroTro.Domain.Positioning;

using SelroTro.Domain.Builds;

public static class RepositionModeExtensions
{
    public static readonly IReadOnlyList<RepositionMode> AllCases = Enum.GetValues<RepositionMode>();

    /// <summary>
    /// An undefined enum value throws here instead of producing a key.
    /// </summary>
    public static string RawValue(this RepositionMode mode) => mode switch
    {
        RepositionMode.SummonersRift => "sr",
        RepositionMode.Aram => "aram",
        RepositionMode.Arena => "arena",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
    };

    public static RepositionMode FromRoute(MetaModeRoute route) => route switch
    {
        MetaModeRoute.AramRoute => RepositionMode.Aram,
        MetaModeRoute.ArenaRoute => RepositionMode.Arena,
        _ => RepositionMode.SummonersRift,
    };
}
