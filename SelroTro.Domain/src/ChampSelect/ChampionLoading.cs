/*
 * Holds the models behind the loading pane. LoadingPlayer keeps fixed identity fields and mutable
 * display, tag, rank and expansion state. EnemySpellRec pairs an enemy with one case of a closed
 * spell-state hierarchy, and CounterRow carries an optional win rate.
 */
namespace SelroTro.Domain.ChampSelect;

/// <summary>
/// Pure model type for the loading pane's expandable player cards. No ViewModel/UI references.
/// </summary>
public sealed class LoadingPlayer
{
    public int Id { get; }
    public string ChampionName { get; }
    public string ChampionKey { get; }
    public string Puuid { get; }
    public long? SummonerId { get; }
    public string? DisplayName { get; set; }
    public string? GameName { get; set; }
    public string? TagLine { get; set; }
    /// <summary>
    /// The constructor does not take a tag, so every new player starts Idle.
    /// </summary>
    public TagState Tag { get; set; } = TagState.Idle;
    public RankState Rank { get; set; }
    public bool IsExpanded { get; set; }

    /// <summary>
    /// DisplayName, GameName and TagLine can be null here and can be changed later; Id, the
    /// champion fields, Puuid and SummonerId are fixed once built.
    /// </summary>
    public LoadingPlayer(int id, string championName, string championKey, string puuid,
        long? summonerId, string? displayName, string? gameName, string? tagLine, RankState rank)
    {
        Id = id;
        ChampionName = championName;
        ChampionKey = championKey;
        Puuid = puuid;
        SummonerId = summonerId;
        DisplayName = displayName;
        GameName = gameName;
        TagLine = tagLine;
        Rank = rank;
    }
}

public sealed record EnemySpellRec(string Id, string EnemyName, string EnemyKey, EnemySpellRec.SpellState State)
{
    public abstract record SpellState
    {
        /// <summary>
        /// These are shared instances for the cases that carry no data. Record equality also makes
        /// a fresh LoadingState equal to Loading.
        /// </summary>
        public static readonly SpellState Loading = new LoadingState();
        public static readonly SpellState Retrying = new RetryingState();
        public static readonly SpellState Unavailable = new UnavailableState();

        /// <summary>
        /// The private constructor means only the nested records can derive, so a state is always
        /// one of the four cases.
        /// </summary>
        private SpellState() { }

        public sealed record LoadingState : SpellState;

        public sealed record SpellsState(IReadOnlyList<SpellRec> Spells) : SpellState;

        public sealed record RetryingState : SpellState;

        public sealed record UnavailableState : SpellState;

        /// <summary>
        /// This is the only state that carries data; it wraps the given spell list.
        /// </summary>
        public static SpellState FromSpells(IReadOnlyList<SpellRec> spells) => new SpellsState(spells);
    }
}

/// <summary>
/// WinRate is nullable, so a row can exist without a rate.
/// </summary>
public sealed record CounterRow(
    int Id,
    string Name,
    string Key,
    double? WinRate);
