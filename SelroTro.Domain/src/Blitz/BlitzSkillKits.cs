using SelroTro.Domain.Builds;

namespace SelroTro.Domain.Blitz;

/// <summary>The kit modes. `Priority` is null for `StatPoints`.</summary>
public enum BlitzSkillKit
{
    Standard,
    /// <summary>
    /// Covers kits where R ranks like a basic skill, so it has no unlock levels and is ranked
    /// alongside Q/W/E.
    /// </summary>
    UltimateIsBasic,
    StatPoints
}

public static class BlitzSkillKits
{
    private static readonly IReadOnlyList<int> Ordinary = [5, 5, 5, 3];

    /// <summary>Champions whose max skill ranks differ from 5/5/5/3.</summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<int>> MaxRankExceptions =
        new Dictionary<string, IReadOnlyList<int>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Karma"] = [5, 5, 5, 4],
            ["Elise"] = [5, 5, 5, 4],
            ["Nidalee"] = [5, 5, 5, 4],
            ["Udyr"] = [6, 6, 6, 6],
            ["Jayce"] = [6, 6, 6, 1],
            ["Yuumi"] = [6, 5, 5, 3],
            ["Aphelios"] = [6, 6, 6, 3]
        };

    /// <summary>Champions that spend stat points instead of skill ranks.</summary>
    private static readonly IReadOnlySet<string> StatPointChampions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Aphelios"
    };

    public static IReadOnlyList<int> MaxRanks(string championDisplayName) =>
        MaxRankExceptions.TryGetValue(championDisplayName, out var m) ? m : Ordinary;

    /// <summary>
    /// The stat-point set is checked first, because Aphelios's ranks (6/6/6/3) would otherwise
    /// classify as Standard.
    /// </summary>
    public static BlitzSkillKit For(string championDisplayName)
    {
        if (StatPointChampions.Contains(championDisplayName))
        {
            return BlitzSkillKit.StatPoints;
        }

        var m = MaxRanks(championDisplayName);
        // Udyr (6/6/6/6) becomes UltimateIsBasic; Karma (5/5/5/4) and Jayce (6/6/6/1) stay
        // Standard.
        return m[3] == m[0] && m[0] > 4 ? BlitzSkillKit.UltimateIsBasic : BlitzSkillKit.Standard;
    }

    private static readonly string[] Letters = ["Q", "W", "E", "R"];

    /// <summary>
    /// Null when valid; otherwise the reason the order is not a legal 18-level skill order.
    /// Values must be 1..4, no skill may exceed its max rank, and unless the ultimate is a basic
    /// skill, each R rank may not be taken before its unlock level.
    /// </summary>
    public static string? Violation(IReadOnlyList<int> order, string championDisplayName)
    {
        if (order.Count != 18)
        {
            return $"skill order has {order.Count} levels, expected 18";
        }
        if (order.Any(v => v is < 1 or > 4))
        {
            return "skill order value outside 1..4";
        }
        var m = MaxRanks(championDisplayName);
        var ultimateIsBasic = For(championDisplayName) == BlitzSkillKit.UltimateIsBasic;
        // R unlock levels by R max rank: 3 gives 6/11/16, 4 gives 1/6/11/16, and 1 gives 1. Any
        // other max rank gets no unlock check.
        var rUnlocks = m[3] switch
        {
            3 => new[] { 6, 11, 16 },
            4 => new[] { 1, 6, 11, 16 },
            1 => new[] { 1 },
            _ => null
        };
        var ranks = new int[4];
        // i is the 1-based champion level, so it compares directly with the unlock levels.
        for (var i = 1; i <= order.Count; i++)
        {
            var letter = order[i - 1] - 1;
            var rank = ++ranks[letter];
            if (rank > m[letter])
            {
                return $"{Letters[letter]} rank {rank} exceeds max rank {m[letter]}";
            }
            // rank - 1 stays in range because the max-rank check above rejects ranks beyond the
            // unlock list.
            if (letter == 3 && !ultimateIsBasic && rUnlocks is not null && i < rUnlocks[rank - 1])
            {
                return $"R rank {rank} at level {i} before unlock level {rUnlocks[rank - 1]}";
            }
        }
        return null;
    }

    /// <summary>
    /// The kit-appropriate deterministic tie-breaker: OpggMatchupProvider.SkillPriority for Standard,
    /// a ranking over all four letters for the ultimate-is-basic kit, null for stat points.
    /// </summary>
    public static IReadOnlyList<string>? Priority(IReadOnlyList<int> order, BlitzSkillKit kit)
    {
        var letters = order.Select(v => Letters[v - 1]).ToList();
        return kit switch
        {
            BlitzSkillKit.UltimateIsBasic => Rank(letters, Letters),
            BlitzSkillKit.StatPoints => null,
            _ => OpggMatchupProvider.SkillPriority(letters)
        };
    }

    /// <summary>
    /// Letters are ordered by the level at which they gain a fifth point, earliest first, then by
    /// more points, then by earliest first point. For example, Q's fifth point at index 8 and W's
    /// at index 12 rank Q before W. Letters with fewer than five points sort after all letters that
    /// have five.
    /// </summary>
    private static IReadOnlyList<string> Rank(IReadOnlyList<string> letters, IEnumerable<string> candidates) =>
        candidates.OrderBy(a =>
        {
            var prefix = letters.Select((v, i) => (V: v, I: i)).Where(t => t.V == a).Select(t => t.I).ToList();
            return (Fifth: prefix.Count >= 5 ? prefix[4] : int.MaxValue, Count: -prefix.Count,
                First: prefix.FirstOrDefault(int.MaxValue));
        }).ToList();
}
