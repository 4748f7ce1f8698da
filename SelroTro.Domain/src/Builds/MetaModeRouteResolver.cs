/*
 * Turns a map number, optionally with a game-mode string, into a MetaModeRoute, falling back to a
 * labelled unsupported route.
 */
namespace SelroTro.Domain.Builds;


public static class MetaModeRouteResolver
{
    /// <summary>
    /// A null map defaults to Summoner's Rift, and an unlisted map such as 99 gives
    /// Unsupported("map 99").
    /// </summary>
    public static MetaModeRoute ResolveMetaMode(int? mapNumber) => mapNumber switch
    {
        11 or null => MetaModeRoute.SummonersRift,
        12 => MetaModeRoute.Aram,
        30 => MetaModeRoute.Arena,
        _ => MetaModeRoute.Unsupported($"map {mapNumber}")
    };

    public static MetaModeRoute ResolveMetaMode(string? gameMode, int? mapNumber)
    {
        // This check comes first, so ("ARAM", 30) resolves to Arena.
        if (mapNumber == 30)
            return MetaModeRoute.Arena;
        if (gameMode == "ARAM" || mapNumber == 12)
            return MetaModeRoute.Aram;
        if (gameMode is null or "CLASSIC")
            return MetaModeRoute.SummonersRift;
        return MetaModeRoute.Unsupported(gameMode ?? "this mode");
    }
}
