using SelroTro.Domain.Builds;
using SelroTro.Domain.LiveClient;

namespace SelroTro.Domain.Economy;

public sealed partial class GoldSpentTracker
{
    /// <summary>
    /// Maps an item id to a price that replaces the price the item reports; an empty table leaves
    /// every item at its own reported price.
    /// </summary>
    private readonly IReadOnlyDictionary<int, int> _priceTable;

    public GoldSpentTracker(IReadOnlyDictionary<int, int>? priceTable = null)
    {
        // A null table becomes an empty dictionary, so lookups never need a null check.
        _priceTable = priceTable ?? new Dictionary<int, int>();
    }

    public int GoldSpent(LivePlayer player)
    {
        // Sums price times count over the player's items, so a player with no items spent 0.
        var total = 0;
        foreach (var item in player.Items)
        {
            // The table wins over the item's own price; e.g. an item reporting 300 with a table
            // entry of 350 and Count 2 adds 700.
            var price = _priceTable.TryGetValue(item.ItemId, out var p) ? p : item.Price;
            total += price * item.Count;
        }
        return total;
    }

    public Summary Summarize(IReadOnlyList<LivePlayer> players)
    {
        var per = players
            .Select(p => new PlayerGold(p.ChampionName, p.Team, GoldSpent(p), p.Position))
            .ToList();
        // Players on a team other than ORDER or CHAOS still appear in the per-player list but
        // count toward neither total.
        var orderTotal = per.Where(p => p.Team == "ORDER").Sum(p => p.Gold);
        var chaosTotal = per.Where(p => p.Team == "CHAOS").Sum(p => p.Gold);
        // The lead carries the positive difference: totals 5000 and 4200 give Order(800), and
        // equal totals give the shared Even instance.
        var lead = orderTotal == chaosTotal ? Lead.Even :
                   orderTotal > chaosTotal ? Lead.Order(orderTotal - chaosTotal) :
                   Lead.Chaos(chaosTotal - orderTotal);
        return new Summary(per, orderTotal, chaosTotal, lead);
    }

    public LaneMatchupResult LaneMatchup(
        ResolvedSelf you,
        IReadOnlyList<LivePlayer> players)
    {
        // Matches on champion name and team together; if no player matches, your gold is reported
        // as 0.
        var self = players.FirstOrDefault(p => p.ChampionName == you.ChampionName && p.Team == you.Team);
        var yourGold = self is { } ? GoldSpent(self) : 0;

        LivePlayer? laner = null;
        // Without a position the laner stays null, so the result has no laner and HasLaner is
        // false.
        if (!string.IsNullOrEmpty(you.Position))
        {
            var enemies = players.Where(p => p.Team != you.Team).ToList();
            var byPosition = enemies.Where(p => p.Position == you.Position).ToList();
            // Two or more enemies at your position leave the laner unknown; deduction is tried
            // only when none reports it.
            if (byPosition.Count == 1)
            {
                laner = byPosition[0];
            }
            else if (byPosition.Count == 0)
            {
                laner = DeducedLaner(you.Position, enemies);
            }
        }

        return new LaneMatchupResult(
            you.ChampionName,
            yourGold,
            you.Position,
            laner?.ChampionName,
            laner is not null ? GoldSpent(laner) : null);
    }

    // When no enemy reports your position: every enemy that alone holds one of
    // the other lanes is set aside, and if exactly one enemy is left, that enemy
    // is taken to be your laner.
    internal static LivePlayer? DeducedLaner(string yourPosition, IReadOnlyList<LivePlayer> enemies)
    {
        string[] lanes = ["TOP", "JUNGLE", "MIDDLE", "BOTTOM", "UTILITY"];
        // A position outside these five lanes cannot be deduced from the others.
        if (!lanes.Contains(yourPosition))
        {
            return null;
        }

        // Removal works on a copy, so the caller's list is left unchanged.
        var remaining = enemies.ToList();
        foreach (var lane in lanes.Where(l => l != yourPosition))
        {
            // A lane with zero or several enemies removes no one; e.g. you MIDDLE and enemies at
            // TOP, JUNGLE, BOTTOM, UTILITY plus one with no position leaves that last enemy as the
            // laner.
            var atLane = remaining.Where(p => p.Position == lane).ToList();
            if (atLane.Count == 1)
            {
                remaining.Remove(atLane[0]);
            }
        }

        return remaining.Count == 1 ? remaining[0] : null;
    }

    public enum GoldStanding { YouAhead, YouBehind, Even }

    public static GoldStanding Standing(int youGold, int enemyGold) =>
        youGold > enemyGold ? GoldStanding.YouAhead :
        youGold < enemyGold ? GoldStanding.YouBehind : GoldStanding.Even;

    public static IReadOnlySet<string> RowWinners(
        IReadOnlyList<PlayerGold> blue,
        IReadOnlyList<PlayerGold> red)
    {
        // Champion names are the keys, so entries with the same name count once.
        var winners = new HashSet<string>();
        // Rows pair by index; entries beyond the shorter list are ignored, and a tied row adds no
        // winner.
        for (var i = 0; i < Math.Min(blue.Count, red.Count); i++)
        {
            if (blue[i].Gold > red[i].Gold)
            {
                winners.Add(blue[i].Champion);
            }
            else if (red[i].Gold > blue[i].Gold)
            {
                winners.Add(red[i].Champion);
            }
        }
        return winners;
    }

    public static IReadOnlySet<string> TeamGoldLeaders(IReadOnlyList<PlayerGold> per)
    {
        var leaders = new HashSet<string>();
        foreach (var team in (string[])["ORDER", "CHAOS"])
        {
            var members = per.Where(p => p.Team == team).ToList();
            if (members.Count == 0) continue;
            // Max cannot throw here because empty teams were skipped above.
            var top = members.Max(r => r.Gold);
            // A team whose best gold is zero or less gets no leader; a tie at the top makes every
            // tied player a leader.
            if (top <= 0) continue;
            foreach (var winner in members.Where(r => r.Gold == top))
            {
                leaders.Add(winner.Champion);
            }
        }
        return leaders;
    }

    public abstract record Lead
    {
        /// <summary>
        /// The private constructor means only the nested records can derive from Lead, so
        /// OrderLead, ChaosLead and EvenLead are its only cases.
        /// </summary>
        private Lead()
        {
        }

        public static Lead Order(int amount) => new OrderLead(amount);

        public static Lead Chaos(int amount) => new ChaosLead(amount);

        public static readonly Lead Even = new EvenLead();

        public sealed record OrderLead(int Amount) : Lead;

        public sealed record ChaosLead(int Amount) : Lead;

        public sealed record EvenLead : Lead;
    }

    public sealed record PlayerGold(
        string Champion,
        string Team,
        int Gold,
        string? Position = null);

    public sealed record Summary(
        IReadOnlyList<PlayerGold> PerPlayer,
        int OrderTotal,
        int ChaosTotal,
        Lead Lead);

    public sealed partial record LaneMatchupResult(
        string YouChampion,
        int YouGold,
        string? Position,
        string? LanerChampion,
        int? LanerGold)
    {
        /// <summary>
        /// Positive when you spent more than your laner; e.g. 3000 against 3400 gives -400, and
        /// null when the laner's gold is unknown.
        /// </summary>
        public int? Delta => LanerGold is { } l ? YouGold - l : null;

        /// <summary>True when a lane opponent and its gold are known.</summary>
        public bool HasLaner => LanerChampion is not null && LanerGold is not null;
    }
}
