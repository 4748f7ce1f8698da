namespace SelroTro.Domain.Builds;

/// <summary>
///     The Meta's own verification state — kept separate from each build's own
///     <see cref="Data.BuildFreshness" />, which is a different thing about a completely different aspect of the app
///     (see that type's own remarks).
/// </summary>
public abstract record MetaFreshness
{
    /// <summary>
    /// The private constructor keeps the three nested states as the only possible values, so
    /// callers can match on them exhaustively.
    /// </summary>
    private MetaFreshness() { }

    /// <summary>Verified fresh against Riot's own published patch.</summary>
    public sealed record FreshState : MetaFreshness;

    /// <summary>Riot's feed carried no patch at all, so freshness could not be decided either way.</summary>
    public sealed record UnverifiedState : MetaFreshness;

    /// <summary>Verified older than Riot's own latest published patch.</summary>
    public sealed record StaleState(string Patch) : MetaFreshness;

    public static readonly MetaFreshness Fresh = new FreshState();
    public static readonly MetaFreshness Unverified = new UnverifiedState();

    /// <summary>
    /// Unlike Fresh and Unverified, each stale value carries its own patch string, so a new
    /// instance is made per call.
    /// </summary>
    public static MetaFreshness Stale(string patch) => new StaleState(patch);
}
