/*
 * Defines a closed set of mode routes: three shared instances for known modes, and an unsupported
 * case that carries a display label.
 */
namespace SelroTro.Domain.Builds;

public abstract record MetaModeRoute
{
    /// <summary>
    /// Private, so only the nested records can derive from this type.
    /// </summary>
    private MetaModeRoute() { }

    public static readonly MetaModeRoute SummonersRift = new SummonersRiftRoute();
    public static readonly MetaModeRoute Aram = new AramRoute();
    public static readonly MetaModeRoute Arena = new ArenaRoute();

    public sealed record SummonersRiftRoute : MetaModeRoute;

    public sealed record AramRoute : MetaModeRoute;

    public sealed record ArenaRoute : MetaModeRoute;

    public sealed record UnsupportedRoute(string Label) : MetaModeRoute;
    public static MetaModeRoute Unsupported(string label) => new UnsupportedRoute(label);
}
