using SelroTro.Domain.LiveClient;

namespace SelroTro.Domain.Builds;

/// <summary>
/// Rules-driven counter-item advice for a live game. Each champion's damage type comes from its
/// <see cref="CounterRules.ChampOverride"/> (keyed by Data Dragon id) or else from the Data Dragon
/// attack/magic ratings; its hard-CC count comes only from an override, so a team with any champion
/// lacking one gives an <see cref="CCCoverage.AtLeast"/> count. The shortlist ranks the rules' items
/// that counter the enemy profile and fit the player's class.
/// </summary>
public sealed class CounterBuildEngine
{
    /// <summary>Most items a shortlist holds.</summary>
    public const int ShortlistSize = 3;

    /// <summary>Enemy hard-CC count at which CC-countering items apply.</summary>
    public const int HeavyCc = 3;

    /// <summary>Null while the local player cannot be resolved.</summary>
    public CounterBuildAdvice? Recommend(
        IReadOnlyList<LivePlayer> players,
        ResolvedSelf? self,
        ChampionCatalog catalog,
        CounterRules rules,
        string? gameMode)
    {
        if (self is null) return null;
        var enemies = players.Where(p => p.Team != self.Team).ToList();
        var threat = ComputeThreatProfile(enemies, catalog, rules);
        var stale = IsStale(rules.TargetPatch, catalog.Patch);

        if (!catalog.ByName.TryGetValue(self.ChampionName, out var me))
            return new CounterBuildAdvice(threat, Shortlist.Unavailable("champion not identified"), stale);
        // The item rules are written for Summoner's Rift and ARAM; other modes get the readout only.
        if (gameMode is not (null or "" or "CLASSIC" or "ARAM") || rules.Items.Count == 0)
            return new CounterBuildAdvice(threat, Shortlist.ReadoutOnly, stale);

        var ranked = new List<(CounterRules.ItemRule Rule, string Reason)>();
        foreach (var rule in rules.Items)
        {
            if (rule.ClassFit.Count > 0 && !rule.ClassFit.Any(c => me.Tags.Contains(c, StringComparer.OrdinalIgnoreCase)))
                continue;
            var reason = rule.Counters.Select(c => ReasonFor(c, threat)).FirstOrDefault(r => r is not null)
                ?? (rule.Generic ? "defensive" : null);
            if (reason is not null) ranked.Add((rule, reason));
        }

        var groups = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<RankedItem>();
        foreach (var (rule, reason) in ranked.OrderByDescending(r => r.Rule.Priority))
        {
            // One item per group: the highest priority wins.
            if (rule.Group is { } g && !groups.Add(g)) continue;
            items.Add(new RankedItem(rule.Id, rule.Name, reason, self.OwnedItemIDs.Contains(rule.Id)));
            if (items.Count == ShortlistSize) break;
        }

        return new CounterBuildAdvice(threat, items.Count == 0 ? Shortlist.ReadoutOnly : Shortlist.FromItems(items), stale);
    }

    public ThreatProfile ComputeThreatProfile(IReadOnlyList<LivePlayer> team, ChampionCatalog catalog, CounterRules rules)
    {
        int ad = 0, ap = 0, mixed = 0, unknown = 0, cc = 0;
        var ccComplete = true;
        var assassin = false;
        foreach (var player in team)
        {
            catalog.ByName.TryGetValue(player.ChampionName, out var info);
            CounterRules.ChampOverride? over = null;
            if (info is not null && !string.IsNullOrEmpty(info.Id)) rules.ChampOverrides.TryGetValue(info.Id, out over);

            switch (over?.DamageType ?? DamageOf(info))
            {
                case DamageType.Ad: ad++; break;
                case DamageType.Ap: ap++; break;
                case DamageType.Mixed: mixed++; break;
                default: unknown++; break;
            }

            if (over?.Cc is { } n) cc += n;
            else ccComplete = false;

            if (info?.Tags.Contains("Assassin") == true) assassin = true;
        }

        return new ThreatProfile(ad, ap, mixed, unknown, ccComplete ? CCCoverage.Exact(cc) : CCCoverage.AtLeast(cc), assassin);
    }

    /// <summary>Data Dragon ratings: a lead of 2 or more points decides; closer is mixed.</summary>
    private static DamageType DamageOf(ChampionInfo? info)
    {
        if (info is null || (info.Attack == 0 && info.Magic == 0)) return DamageType.Unknown;
        var lead = info.Attack - info.Magic;
        return lead >= 2 ? DamageType.Ad : lead <= -2 ? DamageType.Ap : DamageType.Mixed;
    }

    /// <summary>The reason a counter tag applies against this profile; null when it does not.</summary>
    private static string? ReasonFor(string counter, ThreatProfile t) => counter.ToLowerInvariant() switch
    {
        "ad" when !t.DamageAmbiguous && t.AdWeight > t.ApWeight => "vs AD",
        "ap" when !t.DamageAmbiguous && t.ApWeight > t.AdWeight => "vs AP",
        "mixed" when t.DamageAmbiguous && t.AdCount + t.ApCount + t.MixedCount > 0 => "vs mixed",
        "assassin" when t.AssassinThreat => "vs assassin dive",
        "cc" when t.CcCoverage.Count >= HeavyCc => t.CcCoverage.IsPartial ? $"≥{t.CcCoverage.Count} CC" : $"{t.CcCoverage.Count} CC",
        _ => null,
    };

    /// <summary>Rules for another major.minor patch than the catalog's are stale; an unknown patch is not.</summary>
    private static bool IsStale(string rulesPatch, string catalogPatch)
    {
        if (string.IsNullOrEmpty(rulesPatch) || string.IsNullOrEmpty(catalogPatch)) return false;
        static string MajorMinor(string p) => string.Join('.', p.Split('.').Take(2));
        return MajorMinor(rulesPatch) != MajorMinor(catalogPatch);
    }
}
