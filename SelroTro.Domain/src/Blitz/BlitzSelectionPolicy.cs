namespace SelroTro.Domain.Blitz;

/// <summary>
/// The dp.gg selection rule is structural: games maxima with a minimum
/// games threshold, no stochastic branch.
/// </summary>
public sealed record BlitzSelectionPolicy(int MinGames)
{
    /// <summary>
    /// Entries need at least 1000 games by default.
    /// </summary>
    public static readonly BlitzSelectionPolicy Default = new(MinGames: 1000);
}
