namespace SelroTro.Domain.League;

/// <summary>
/// Outcome of one champ-select fetch.
/// </summary>
public abstract record ChampSelectFetch
{
    /// <summary>
    /// The private constructor keeps the outcomes closed to the nested records.
    /// </summary>
    private ChampSelectFetch() { }

    /// <summary>
    /// Shared instances; records compare by value, so a fresh instance equals these too.
    /// </summary>
    public static readonly ChampSelectFetch NotInSelect = new NotInSelectFetch();
    public static readonly ChampSelectFetch Unreachable = new UnreachableFetch();

    public sealed record SessionFetch(ChampSelectSession Session) : ChampSelectFetch;

    /// <summary>There is no champ-select session right now.</summary>
    public sealed record NotInSelectFetch : ChampSelectFetch;

    /// <summary>The champ-select session could not be read.</summary>
    public sealed record UnreachableFetch : ChampSelectFetch;

    public static ChampSelectFetch FromSession(ChampSelectSession session) => new SessionFetch(session);
}
