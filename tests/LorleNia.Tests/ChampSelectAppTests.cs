using System.Net;
using LorleNia.Windows.ChampSelect;
using LorleNia.Windows.Integration;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.League;
using Xunit;

namespace LorleNia.Tests;

/// <summary>League client and op.gg answers for the app's champ-select tests.</summary>
public static class DraftData
{
    public const string Session = """
    {"localPlayerCellId":0,
     "myTeam":[{"cellId":0,"championId":222,"assignedPosition":"bottom"},{"cellId":1,"championId":412,"assignedPosition":"utility"}],
     "theirTeam":[{"cellId":5,"championId":51,"assignedPosition":""}],
     "actions":[[{"actorCellId":0,"championId":222,"type":"pick","completed":true,"isInProgress":false}]],
     "timer":{"phase":"FINALIZATION"}}
    """;

    public const string InGame = """
    {"phase":"InProgress","map":{"id":11},
     "gameData":{"teamOne":[{"championId":222,"gameName":"Me","tagLine":"EUW","puuid":"me","teamId":100}],
                 "teamTwo":[{"championId":51,"gameName":"Foe","tagLine":"EUW","puuid":"foe","teamId":200}]}}
    """;

    /// <summary>op.gg's lane-matchup guide: a matchup build, its rune page and the summoner spells.</summary>
    public const string MatchupGuide = """
    {"data":{
      "starter_items":[{"ids":[1055],"ids_names":["Doran's Blade"],"pick_rate":0.6}],
      "boots":[{"ids":[3047],"ids_names":["Plated Steelcaps"],"pick_rate":0.5}],
      "core_items":[{"ids":[3153,3031],"ids_names":["Blade of the Ruined King","Infinity Edge"],"pick_rate":0.4}],
      "summoner_spells":[{"ids":[4,7],"ids_names":["Flash","Heal"],"pick_rate":0.8}],
      "runes":[{"primary_page_name":"Precision","primary_rune_ids":[8021,9111,9104,8014],
                "primary_rune_names":["Fleet Footwork","Triumph","Legend: Alacrity","Coup de Grace"],
                "secondary_page_name":"Resolve","secondary_rune_ids":[8444,8451],
                "secondary_rune_names":["Second Wind","Overgrowth"],"stat_mod_ids":[5008,5008,5011],"pick_rate":0.5}],
      "lane_advantage_champion":"Jinx"}}
    """;

    public static LCUClient Lcu(RouteHandler handler) =>
        new(ClientCredentials.FromLockfile("LeagueClient:1234:50123:secret:https"), handler);

    /// <summary>op.gg: the Jinx analysis, the matchup guide and a Gold II solo-queue profile.</summary>
    public static HttpResponseMessage Opgg(string? body)
    {
        var tool = System.Text.Json.JsonDocument.Parse(body!).RootElement.GetProperty("params").GetProperty("name").GetString();
        return tool switch
        {
            "lol_get_champion_analysis" => GameData.ToolText(GameData.JinxAnalysis),
            "lol_get_lane_matchup_guide" => GameData.ToolText(MatchupGuide),
            "lol_get_summoner_profile" => GameData.ToolText(
                "LolGetSummonerProfile(\"Foe\",[LeagueStat(\"SOLORANKED\",30,20,TierInfo(\"GOLD\",2,40))])"),
            _ => RouteHandler.Json("""{"jsonrpc":"2.0","id":1,"error":{"code":-32000,"message":"unavailable"}}"""),
        };
    }

    /// <summary>The web: op.gg's MCP endpoint, else Data Dragon.</summary>
    public static RouteHandler Web() => new((request, body) =>
        request.RequestUri!.Host.EndsWith("op.gg", StringComparison.Ordinal) ? Opgg(body) : GameData.DataDragon(request));

    public static async Task Until(Func<bool> condition, string what)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > 15000) throw new TimeoutException(what);
            await Task.Delay(50);
        }
    }
}

public class ChampSelectPollLoopTests
{
    [Fact]
    public async Task SessionBecomesTheLiveCardsAndTheLoadingScreenShowsRanks()
    {
        var inGame = false;
        var league = new RouteHandler((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/lol-champ-select/v1/session" => inGame ? RouteHandler.Status(HttpStatusCode.NotFound) : RouteHandler.Json(DraftData.Session),
            "/lol-gameflow/v1/session" => RouteHandler.Json(inGame ? DraftData.InGame : """{"phase":"ChampSelect","map":{"id":11}}"""),
            "/lol-summoner/v1/current-summoner" => RouteHandler.Json("""{"puuid":"me"}"""),
            "/riotclient/region-locale" => RouteHandler.Json("""{"region":"EUW"}"""),
            _ => RouteHandler.Status(HttpStatusCode.NotFound),
        });
        using var loop = new ChampSelectPollLoop(null, DraftData.Web(), () => DraftData.Lcu(league));
        var engine = loop.Engine;
        loop.Start();

        await DraftData.Until(() => engine.Advice is not null && engine.SynergyDuo is not null &&
            engine.SpellRecs.Any(s => s.State is EnemySpellRec.SpellState.SpellsState), "champ-select cards");
        Assert.Equal(Phase.InSelect, engine.Phase);
        var build = Assert.IsType<MetaBuildResult.BuildCase>(engine.Advice!.Result).Build;
        Assert.Equal([6672, 3031, 3094], build.CoreItems.Select(i => i.Id));
        Assert.Equal(8008, build.RunePage!.PrimaryRuneIds[0]);
        Assert.Equal("Caitlyn", Assert.Single(engine.CounterRows).Name);
        var spells = Assert.IsType<EnemySpellRec.SpellState.SpellsState>(Assert.Single(engine.SpellRecs).State);
        Assert.Equal([4, 7], spells.Spells.Select(s => s.Id));
        Assert.Equal("Thresh", engine.SynergyPartnerName);
        var team = loop.CaptureTeam();
        Assert.Equal(412, Assert.Single(team!.Allies).ChampionNumericId);

        inGame = true;
        await DraftData.Until(() => engine.LoadingEnemies.Any(p => p.Rank is RankState.RankedState), "loading-screen ranks");
        Assert.Equal(Phase.LoadingScreen, engine.Phase);
        Assert.Null(loop.LatestObservation);
        var rank = Assert.IsType<RankState.RankedState>(Assert.Single(engine.LoadingEnemies).Rank).Snapshot;
        Assert.Equal(("GOLD", 2, 40), (rank.Tier, rank.Division, rank.Lp));
        Assert.Equal("Jinx", Assert.Single(engine.LoadingAllies).ChampionName);
        loop.Stop();
    }
}

public class LcuDiscoveryTests
{
    [Fact]
    public void ReadsTheClientsLockfile()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var lockfile = Path.Combine(dir.FullName, "lockfile");
            File.WriteAllText(lockfile, "LeagueClient:4242:50999:s3cret:https");
            var credentials = LcuDiscovery.TryReadLockfile(lockfile, null);
            Assert.Equal((50999, "s3cret"), (credentials!.Port, credentials.Password));

            // A half-written lockfile and a missing one read as no client, without a log line.
            var logged = new List<string>();
            File.WriteAllText(lockfile, "LeagueClient:4242");
            Assert.Null(LcuDiscovery.TryReadLockfile(lockfile, logged.Add));
            Assert.Null(LcuDiscovery.TryReadLockfile(Path.Combine(dir.FullName, "missing", "lockfile"), logged.Add));
            Assert.Empty(logged);
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }
}
