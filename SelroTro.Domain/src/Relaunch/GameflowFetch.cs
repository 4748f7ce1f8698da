namespace SelroTro.Domain.Relaunch;

/// <summary>One /lol-gameflow/v1/session read as four exhaustive cases — the *Unreachable*
/// case is deliberately separate from a readable session, so a transient probe fault can't
/// masquerade as a live game.</summary>
public abstract record GameflowFetch
{
    /// <summary>
    /// The private constructor means only the four nested records can derive, so a switch over
    /// these cases is complete.
    /// </summary>
    private GameflowFetch() { }

    public static GameflowFetch FromSession(GameflowSession session) => new SessionFetch(session);

    /// <summary>
    /// Shared instances for the payload-free cases; record equality makes any other instance of the
    /// same case compare equal to these anyway.
    /// </summary>
    public static readonly GameflowFetch NotInGame = new NotInGameFetch();
    public static readonly GameflowFetch Undecodable = new UndecodableFetch();
    public static readonly GameflowFetch Unreachable = new UnreachableFetch();

    public sealed record SessionFetch(GameflowSession Session) : GameflowFetch;
    public sealed record NotInGameFetch : GameflowFetch;
    public sealed record UndecodableFetch : GameflowFetch;
    public sealed record UnreachableFetch : GameflowFetch;
}
