/*
 * Checks champ select end to end. A fake League client answers the champ select and gameflow
 * routes and feeds the engine, whose build, counter and synergy output comes from op.gg data
 * served by a fake handler. A second test covers a client that answers 404 to everything and one
 * that refuses connections.
 */
using System.Net;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.League;
using SelroTro.Domain.Opgg;
using SelroTro.Domain.Relaunch;
using SelroTro.Domain.Synergy;
using Xunit;

namespace LorleNia.Tests;

public class ChampSelectTests
{
    /// <summary>
    /// The local player in cell 0 has completed the pick of champion 222 in bottom; the counter and
    /// synergy assertions below depend on this ally and enemy roster.
    /// </summary>
    private const string Session = """
    {"localPlayerCellId":0,
     "myTeam":[{"cellId":0,"championId":222,"assignedPosition":"bottom"},{"cellId":1,"championId":412,"assignedPosition":"utility"}],
     "theirTeam":[{"cellId":5,"championId":51,"assignedPosition":""}],
     "actions":[[{"actorCellId":0,"championId":222,"type":"pick","completed":true,"isInProgress":false}]],
     "timer":{"phase":"FINALIZATION"}}
    """;

    /// <summary>
    /// Credentials are read from a lockfile-format line; the handler asserts that the resulting
    /// Basic header is riot with the lockfile's password.
    /// </summary>
    private static LCUClient Lcu(RouteHandler handler) =>
        new(ClientCredentials.FromLockfile("LeagueClient:1234:50123:secret:https"), handler);

    private static RouteHandler LeagueClient() => new((request, _) =>
    {
        Assert.Equal("Basic", request.Headers.Authorization?.Scheme);
        Assert.Equal(Convert.ToBase64String("riot:secret"u8.ToArray()), request.Headers.Authorization?.Parameter);
        // Any path other than the two session routes answers 404.
        return request.RequestUri!.AbsolutePath switch
        {
            "/lol-champ-select/v1/session" => RouteHandler.Json(Session),
            "/lol-gameflow/v1/session" => RouteHandler.Json("""{"phase":"ChampSelect","map":{"id":11}}"""),
            _ => RouteHandler.Status(HttpStatusCode.NotFound),
        };
    });

    [Fact]
    public async Task SessionFromTheClientGivesBuildCountersAndSynergy()
    {
        var opgg = new OpggMcpClient(new RouteHandler((_, body) => GameData.Opgg(body)));
        var engine = new ChampSelectEngine(
            OpggProviderFactory.CreateMetaBuildProvider(opgg),
            OpggProviderFactory.CreateMatchupProvider(opgg));
        engine.LoadCatalogs(await GameData.CatalogAsync(), new SynergyCatalogLoader().Load());
        using var client = Lcu(LeagueClient());

        var fetch = Assert.IsType<ChampSelectFetch.SessionFetch>(await client.ChampSelectFetchAsync());
        // The gameflow fetch is passed as a delegate for the engine to call itself.
        await engine.HandleSessionAsync(fetch.Session, client.GameflowFetchAsync);

        // A completed pick during FINALIZATION is expected to map to the Locked stage.
        Assert.Equal(Phase.InSelect, engine.Phase);
        Assert.Equal(ChampSelectStage.Locked, engine.Stage);
        Assert.Equal("Jinx", engine.MyChampionName);
        Assert.Equal(MetaRole.Adc, engine.AssignedRole);
        var build = Assert.IsType<MetaBuildResult.BuildCase>(engine.Advice!.Result).Build;
        // Core items, boots, counters and the synergy duo are checked by id and name against the
        // fake op.gg answers.
        Assert.Equal([6672, 3031, 3094], build.CoreItems.Select(i => i.Id));
        Assert.Equal(3006, build.Boots!.Id);
        Assert.Equal("Caitlyn", Assert.Single(engine.CounterRows).Name);
        Assert.Equal(("Jinx", "Thresh"), (engine.SynergyDuo!.Adc, engine.SynergyDuo.Support));
        Assert.Equal(["setup payoff", "protective interposition"], engine.SynergyDuo.ReadableChannels);
        Assert.Equal("Thresh", engine.SynergyPartnerName);
    }

    [Fact]
    public async Task ClientOutsideChampSelectAndUnreachableClient()
    {
        using var idle = Lcu(new RouteHandler((_, _) => RouteHandler.Status(HttpStatusCode.NotFound)));
        // A 404 on every route means the client runs but is in neither champ select nor a game;
        // Assert.Same checks that the shared result instances come back.
        Assert.Same(ChampSelectFetch.NotInSelect, await idle.ChampSelectFetchAsync());
        Assert.Equal(GameflowFetch.NotInGame, await idle.GameflowFetchAsync());

        using var gone = Lcu(new RouteHandler((_, _) => throw new HttpRequestException("refused")));
        // A thrown HttpRequestException is turned into Unreachable instead of being rethrown.
        Assert.Same(ChampSelectFetch.Unreachable, await gone.ChampSelectFetchAsync());
        Assert.Equal(GameflowFetch.Unreachable, await gone.GameflowFetchAsync());

        var engine = new ChampSelectEngine(new OpggMetaBuildProvider(), new OpggMatchupProvider());
        // With every lookup unreachable, the engine reports the client offline in both phase and
        // stage.
        await engine.HandleNotInSelectAsync(gone.GameflowFetchAsync, gone.CurrentSummonerPuuidAsync,
            gone.RegionCodeAsync, gone.SummonerRiotIdBySummonerIdAsync);
        Assert.Equal(Phase.ClientOffline, engine.Phase);
        Assert.Equal(ChampSelectStage.ClientOffline, engine.Stage);
    }
}
