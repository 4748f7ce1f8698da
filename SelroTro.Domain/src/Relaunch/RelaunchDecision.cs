namespace SelroTro.Domain.Relaunch;

/// <summary>
/// Whether killing the League Client is safe right now.
/// </summary>
public enum RelaunchDecision
{
    /// <summary>Safe to relaunch now.</summary>
    Safe,

    /// <summary>
    /// A game is still starting, running or ending.
    /// </summary>
    Defer,
}
