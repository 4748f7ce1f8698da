/*
 * Immutable records for one aggregated stats row: champion, position, queue and patch, a game
 * count, and lists of item, spell, skill-order, keystone, rune and shard entries, each with its
 * own game count.
 */
namespace SelroTro.Domain.Blitz;

public sealed record BlitzKeystoneEntry(int Games, int KeystoneId, int TreeId);

public sealed record BlitzRuneEntry(int Games, int Index, int RuneId, int TreeId);

public sealed record BlitzShardEntry(int Games, int ShardId);

/// <summary>
/// Shard entries are kept in three separate lists, Offense, Flex and Defense.
/// </summary>
public sealed record BlitzShardEntries(
    IReadOnlyList<BlitzShardEntry> Offense,
    IReadOnlyList<BlitzShardEntry> Flex,
    IReadOnlyList<BlitzShardEntry> Defense);

/// <summary>
/// IsOtp and MatchupChampionId are held as strings.
/// </summary>
public sealed record BlitzRow(
    int ChampionId,
    string Position,
    int QueueId,
    string Patch,
    string RankPlus,
    string BuildTier,
    string IsOtp,
    string MatchupChampionId,
    int Games,
    IReadOnlyList<BlitzCoreEntry> CoreItems,
    IReadOnlyList<BlitzStarterEntry> StartingItems,
    IReadOnlyList<BlitzSpellEntry> SummonerSpells,
    IReadOnlyList<BlitzSkillEntry> SkillOrders,
    IReadOnlyList<BlitzKeystoneEntry> Keystones,
    IReadOnlyList<BlitzRuneEntry> Runes,
    BlitzShardEntries Shards);
