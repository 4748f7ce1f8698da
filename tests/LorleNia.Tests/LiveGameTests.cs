/*
 * Feeds one fixed live-client snapshot through each panel engine and checks what the engine reads
 * out. SnapshotAsync serves a canned allgamedata body: Jinx on ORDER at 600 s, against Caitlyn,
 * Leona and Zed on CHAOS. A LiveClientDataClient parses that body into the snapshot. The gold,
 * farm and cooldown engines take the snapshot synchronously through Handle. The popular-build and
 * matchup engines get the champion catalog first, then fetch op.gg data in HandleAsync through an
 * OpggMcpClient answered from the Matchup constant. NoGameRunning covers the two answers the
 * client turns into no snapshot.
 */
using System.Net;
using SelroTro.Domain.Benchmarks;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Cooldowns;
using SelroTro.Domain.Live;
using SelroTro.Domain.LiveClient;
using SelroTro.Domain.Opgg;
using Xunit;

namespace LorleNia.Tests;

public class LiveGameTests
{
    /// <summary>
    /// Wraps each spell key in the raw display-name token the game sends. The cooldown rows'
    /// SpellType is read back from that token.
    /// </summary>
    private static string Spells(string one, string two) =>
        "{\"summonerSpellOne\":{\"rawDisplayName\":\"GeneratedTip_SummonerSpell_" + one + "_DisplayName\"}," +
        "\"summonerSpellTwo\":{\"rawDisplayName\":\"GeneratedTip_SummonerSpell_" + two + "_DisplayName\"}}";

    /// <summary>
    /// The three dollar signs mean single and double braces stay literal JSON, and only triple
    /// braces splice in Spells. Caitlyn's potion entry has count 2, which the gold totals multiply
    /// by its price.
    /// </summary>
    private static readonly string AllGameData = $$$"""
    {"activePlayer":{"summonerName":"Me","riotIdGameName":"Me"},
     "allPlayers":[
      {"championName":"Jinx","team":"ORDER","position":"BOTTOM","level":9,"summonerName":"Me","riotIdGameName":"Me",
       "items":[{"itemID":1055,"price":450,"count":1},{"itemID":3031,"price":3400,"count":1}],
       "scores":{"kills":3,"deaths":1,"assists":2,"creepScore":120},"summonerSpells":{{{Spells("SummonerFlash", "SummonerHeal")}}}},
      {"championName":"Caitlyn","team":"CHAOS","position":"BOTTOM","level":9,
       "items":[{"itemID":3158,"price":900,"count":1},{"itemID":2003,"price":50,"count":2}],
       "scores":{"creepScore":100},"summonerSpells":{{{Spells("SummonerFlash", "SummonerHeal")}}}},
      {"championName":"Leona","team":"CHAOS","position":"UTILITY","level":8,"items":[],
       "summonerSpells":{{{Spells("SummonerFlash", "SummonerDot")}}}},
      {"championName":"Zed","team":"CHAOS","position":"MIDDLE","level":10,"items":[],
       "summonerSpells":{{{Spells("SummonerFlash", "SummonerDot")}}}}
     ],
     "gameData":{"gameMode":"CLASSIC","gameTime":600.0,"mapNumber":11}}
    """;

    /// <summary>
    /// lane_advantage_champion is lower-case here, yet the matchup engine still matches it to
    /// Caitlyn.
    /// </summary>
    private const string Matchup = """
    {"data":{
      "core_items":[{"ids":[6672,3031],"ids_names":["Kraken Slayer","Infinity Edge"],"pick_rate":0.4}],
      "boots":[{"ids":[3006],"ids_names":["Berserker's Greaves"],"pick_rate":0.8}],
      "runes":[{"primary_page_name":"Precision","primary_rune_names":["Lethal Tempo","Triumph","Legend: Alacrity","Coup de Grace"],
                "primary_rune_ids":[8008,9111,9104,8014],"secondary_page_name":"Inspiration","secondary_rune_ids":[8304,8345],
                "secondary_rune_names":["Magical Footwear","Biscuit Delivery"],"stat_mod_ids":[5008,5008,5011],"pick_rate":0.5}],
      "lane_advantage_champion":"caitlyn"}}
    """;

    private static async Task<AllGameData> SnapshotAsync()
    {
        // Only the allgamedata path answers; every other path gets 404.
        var handler = new RouteHandler((request, _) => request.RequestUri!.AbsolutePath == "/liveclientdata/allgamedata"
            ? RouteHandler.Json(AllGameData)
            : RouteHandler.Status(HttpStatusCode.NotFound));
        using var client = new LiveClientDataClient(handler);
        var snap = await client.AllGameDataAsync();
        // The client is built with no address, so its default must target port 2999. Single also
        // shows that one snapshot costs exactly one request.
        Assert.Equal(2999, handler.Seen.Single().Request.RequestUri!.Port);
        return snap!;
    }

    [Fact]
    public async Task GoldAndFarmFromTheLiveClient()
    {
        var snap = await SnapshotAsync();

        var gold = new GoldSpentEngine();
        gold.Handle(snap);
        // ORDER: 450 + 3400 = 3850. CHAOS: 900 + 50 × 2 = 1000, so each price is multiplied by its
        // count.
        Assert.Equal(3850, gold.Summary!.OrderTotal);
        Assert.Equal(1000, gold.Summary.ChaosTotal);
        // Caitlyn is the only enemy listed at BOTTOM. Delta is your total minus hers: 3850 − 1000
        // = 2850.
        Assert.Equal(("Caitlyn", 2850), (gold.Matchup!.LanerChampion, gold.Matchup.Delta));
        Assert.True(gold.Matchup.HasLaner);

        var farm = new FarmEngine(new FarmBenchmarkLoader().Load());
        // 120 cs over 600 s is 12.0 per minute. The lane total is 18 × 6 = 108 minions plus 6
        // cannons, which gives 114.
        farm.Handle(snap);
        // 18 waves by 10:00 (first at 1:05, then every 30 s), 6 minions each, a cannon every third wave.
        Assert.Equal(new FarmEngine.FarmReadout(120, 12.0, 114, "BOTTOM"), farm.Readout);
    }

    [Fact]
    public async Task CooldownTrackingUsesTheSpellTableAndItems()
    {
        var snap = await SnapshotAsync();
        using var cooldowns = new CooldownPanelEngine(new SummonerCooldownsLoader().Load());
        cooldowns.SetChampionCatalog(await GameData.CatalogAsync());
        cooldowns.Handle(snap);

        // Rows hold only the CHAOS players, in allPlayers order; the player's own team gets no
        // row.
        Assert.Equal(["Caitlyn", "Leona", "Zed"], cooldowns.Rows.Select(r => r.ChampKey));
        var flash = cooldowns.Rows[0].Spells[0];
        // Slot 0 is summonerSpellOne, and an unmarked spell sits at full opacity.
        Assert.Equal(("SummonerFlash", 0, 1.0), (flash.SpellType, flash.Slot, flash.Opacity));

        // MarkCell takes a row index and a slot and toggles. The first call starts the timer and
        // the second clears it.
        cooldowns.MarkCell(0, flash.Slot);
        // Flash's 300 s shortened by Ionian boots' 10 haste: 300 × 100 ÷ 110.
        Assert.Equal(300 * 100 / 110.0, cooldowns.Rows[0].Spells[0].CdRemaining!.Value, 3);
        // 272.73 s shows as 4:32, so the fractional seconds are dropped rather than rounded up to
        // 4:33.
        Assert.Equal("4:32", CdFormat.FormatRemaining(cooldowns.Rows[0].Spells[0].CdRemaining, CdTimeFormat.MinutesSeconds));
        cooldowns.MarkCell(0, flash.Slot);
        Assert.Null(cooldowns.Rows[0].Spells[0].CdRemaining);
    }

    [Fact]
    public async Task PopularBuildAndMatchupFromOpgg()
    {
        var snap = await SnapshotAsync();
        var catalog = await GameData.CatalogAsync();
        var opgg = new OpggMcpClient(new RouteHandler((_, body) => GameData.Opgg(body, Matchup)));

        var popular = new PopularBuildEngine(OpggProviderFactory.CreateMetaBuildProvider(opgg));
        popular.SetChampionCatalog(catalog);
        await popular.HandleAsync(snap);
        Assert.Equal(3094, Assert.IsType<MetaBuildResult.BuildCase>(popular.Advice!.Result).Build.CoreItems[^1].Id);
        // Jinx's own Infinity Edge (3031) from the snapshot counts as owned.
        Assert.Contains(3031, popular.Owned);

        var matchup = new MatchupOverlayEngine(OpggProviderFactory.CreateMatchupProvider(opgg));
        matchup.SetChampionCatalog(catalog);
        await matchup.HandleAsync(snap);
        var (build, extras) = matchup.MatchupBuild!.Value;
        // The guide names the enemy as favoured, so Jinx's verdict is Unfavored.
        Assert.Equal(("Caitlyn", MatchupVerdict.Unfavored), (extras.Opponent, extras.Verdict));
        // Boots come from the guide's separate boots list, not from core_items.
        Assert.Equal(3006, build.Boots!.Id);

        // Counter advice from the bundled rules: Caitlyn and Zed deal AD, Leona AP; 4 hard CC.
        var advice = matchup.Advice!;
        Assert.Equal((2, 1, true), (advice.Threat.AdCount, advice.Threat.ApCount, advice.Threat.AssassinThreat));
        Assert.Equal(CCCoverage.Exact(4), advice.Threat.CcCoverage);
        var items = Assert.IsType<Shortlist.ItemsCase>(advice.Shortlist).Items;
        // Order is asserted: both CC answers come before the item against assassin dive.
        Assert.Equal([(3111, "4 CC"), (3139, "4 CC"), (3026, "vs assassin dive")], items.Select(i => (i.Id, i.Reason)));
    }

    [Fact]
    public async Task NoGameRunning()
    {
        // A thrown HttpRequestException, as when nothing listens on the port, becomes null instead
        // of propagating.
        using var client = new LiveClientDataClient(new RouteHandler((_, _) => throw new HttpRequestException("refused")));
        Assert.Null(await client.AllGameDataAsync());
        // A body whose allPlayers list is empty also yields null.
        using var loading = new LiveClientDataClient(new RouteHandler((_, _) => RouteHandler.Json("""{"allPlayers":[]}""")));
        Assert.Null(await loading.AllGameDataAsync());
    }
}
