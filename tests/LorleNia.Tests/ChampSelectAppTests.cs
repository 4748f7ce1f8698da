/*
 * End-to-end tests of the champ-select, study, export and rune-apply flows, with fake web answers
 * in place of the League client and the public services. DraftData supplies canned client JSON,
 * op.gg tool replies, Data Dragon items and a polling helper. Each test class wires the real
 * engine, view models or writers to RouteHandler instances built from those. Classes that write to
 * disk make their own temp folder and delete it in Dispose.
 */
using System.Net;
using LorleNia.Windows.ChampSelect;
using LorleNia.Windows.Integration;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Availability;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.League;
using SelroTro.Domain.Opgg;
using SelroTro.Domain.PublicActions;
using SelroTro.Domain.Synergy;
using SelroTro.Domain.Workspace;
using Xunit;

namespace LorleNia.Tests;

/// <summary>League client and op.gg answers for the app's champ-select tests.</summary>
public static class DraftData
{
    /// <summary>
    /// The local player is cell 0 on champion 222 in the bottom lane. One ally, 412, plays utility,
    /// and one enemy, 51, has a blank position. The local pick is complete and the timer is in
    /// finalization.
    /// </summary>
    public const string Session = """
    {"localPlayerCellId":0,
     "myTeam":[{"cellId":0,"championId":222,"assignedPosition":"bottom"},{"cellId":1,"championId":412,"assignedPosition":"utility"}],
     "theirTeam":[{"cellId":5,"championId":51,"assignedPosition":""}],
     "actions":[[{"actorCellId":0,"championId":222,"type":"pick","completed":true,"isInProgress":false}]],
     "timer":{"phase":"FINALIZATION"}}
    """;

    /// <summary>
    /// The in-game session holds the same champions, 222 on team 100 and 51 on team 200. The
    /// enemy's name is Foe, which the summoner-profile reply in Opgg answers.
    /// </summary>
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

    /// <summary>
    /// The port and password come from the third and fourth fields of the lockfile line, as
    /// ReadsTheClientsLockfile checks; every request goes to handler.
    /// </summary>
    public static LCUClient Lcu(RouteHandler handler) =>
        new(ClientCredentials.FromLockfile("LeagueClient:1234:50123:secret:https"), handler);

    /// <summary>op.gg: the Jinx analysis, the matchup guide and a Gold II solo-queue profile.</summary>
    public static HttpResponseMessage Opgg(string? body)
    {
        // Each request is a JSON-RPC call whose params.name picks the tool; a null body throws
        // here.
        var tool = System.Text.Json.JsonDocument.Parse(body!).RootElement.GetProperty("params").GetProperty("name").GetString();
        // Known tools return canned text through GameData.ToolText; any other tool gets a JSON-RPC
        // error reply with code -32000.
        return tool switch
        {
            "lol_get_champion_analysis" => GameData.ToolText(GameData.JinxAnalysis),
            "lol_get_lane_matchup_guide" => GameData.ToolText(MatchupGuide),
            "lol_get_summoner_profile" => GameData.ToolText(
                "LolGetSummonerProfile(\"Foe\",[LeagueStat(\"SOLORANKED\",30,20,TierInfo(\"GOLD\",2,40))])"),
            _ => RouteHandler.Json("""{"jsonrpc":"2.0","id":1,"error":{"code":-32000,"message":"unavailable"}}"""),
        };
    }

    /// <summary>Data Dragon's item.json: the items of the Jinx builds.</summary>
    public const string Items = """
    {"data":{
      "1055":{"name":"Doran's Blade","gold":{"total":450}},
      "2003":{"name":"Health Potion","gold":{"total":50}},
      "3006":{"name":"Berserker's Greaves","gold":{"total":1100}},
      "3047":{"name":"Plated Steelcaps","gold":{"total":1200}},
      "3153":{"name":"Blade of the Ruined King","gold":{"total":3200}},
      "6672":{"name":"Kraken Slayer","gold":{"total":3100}},
      "3031":{"name":"Infinity Edge","gold":{"total":3400}},
      "3094":{"name":"Rapid Firecannon","gold":{"total":2650}}
    }}
    """;

    /// <summary>The web: op.gg's MCP endpoint, else Data Dragon.</summary>
    public static RouteHandler Web() => new((request, body) =>
        request.RequestUri!.Host.EndsWith("op.gg", StringComparison.Ordinal) ? Opgg(body)
        : request.RequestUri.AbsolutePath.EndsWith("/item.json", StringComparison.Ordinal) ? RouteHandler.Json(Items)
        : GameData.DataDragon(request));

    /// <summary>The study workspace's services, every request answered by <paramref name="web"/>.</summary>
    public static WorkspaceServices Workspace(string dir, RouteHandler web)
    {
        // One op.gg client serves the lane index and both providers. The three catalogs are cached
        // as JSON files under dir, so each test needs its own folder.
        var opgg = new OpggMcpClient(web);
        return new WorkspaceServices(
            new ChampionCatalogStore(new LoaderChampionCatalogFetcher(new ChampionCatalogLoader(web)), Path.Combine(dir, "champions.json")),
            new ItemCatalogStore(new ItemCatalogLoader(web).LoadAsync, Path.Combine(dir, "items.json")),
            new RuneCatalogStore(new RuneCatalogLoader(web).LoadAsync, Path.Combine(dir, "runes.json")),
            new LaneIndexStore(new OpggLaneIndexFetcher(opgg)),
            OpggProviderFactory.CreateMetaBuildProvider(opgg),
            OpggProviderFactory.CreateMatchupProvider(opgg));
    }

    /// <summary>
    /// The condition is checked before each 50 ms sleep, so one that is already true returns at
    /// once. Once waited passes 15000 the helper throws with what as the message, which happens
    /// after 301 sleeps, about 15 seconds.
    /// </summary>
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
        // Switches the fake client from champ select to in game; the handler reads this flag on
        // every request.
        var inGame = false;
        // Once in game, the champ-select session answers 404 and gameflow returns InGame; before
        // that, gameflow reports ChampSelect on map 11.
        var league = new RouteHandler((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/lol-champ-select/v1/session" => inGame ? RouteHandler.Status(HttpStatusCode.NotFound) : RouteHandler.Json(DraftData.Session),
            "/lol-gameflow/v1/session" => RouteHandler.Json(inGame ? DraftData.InGame : """{"phase":"ChampSelect","map":{"id":11}}"""),
            "/lol-summoner/v1/current-summoner" => RouteHandler.Json("""{"puuid":"me"}"""),
            "/riotclient/region-locale" => RouteHandler.Json("""{"region":"EUW"}"""),
            _ => RouteHandler.Status(HttpStatusCode.NotFound),
        });
        // The loop builds its client through the factory. After Start it polls on its own, and the
        // engine's properties fill in asynchronously, which is why the test waits with Until.
        using var loop = new ChampSelectPollLoop(null, DraftData.Web(), () => DraftData.Lcu(league));
        var engine = loop.Engine;
        loop.Start();

        // Advice, the synergy duo and the spell recommendations load independently, so the test
        // waits until all three are present.
        await DraftData.Until(() => engine.Advice is not null && engine.SynergyDuo is not null &&
            engine.SpellRecs.Any(s => s.State is EnemySpellRec.SpellState.SpellsState), "champ-select cards");
        Assert.Equal(Phase.InSelect, engine.Phase);
        var build = Assert.IsType<MetaBuildResult.BuildCase>(engine.Advice!.Result).Build;
        Assert.Equal([6672, 3031, 3094], build.CoreItems.Select(i => i.Id));
        // The core items and the first primary rune differ from MatchupGuide's, so these values
        // come from the Jinx analysis reply.
        Assert.Equal(8008, build.RunePage!.PrimaryRuneIds[0]);
        Assert.Equal("Caitlyn", Assert.Single(engine.CounterRows).Name);
        var spells = Assert.IsType<EnemySpellRec.SpellState.SpellsState>(Assert.Single(engine.SpellRecs).State);
        // Spells 4 and 7 are the ids in MatchupGuide's summoner_spells.
        Assert.Equal([4, 7], spells.Spells.Select(s => s.Id));
        Assert.Equal("Thresh", engine.SynergyPartnerName);
        // The one captured ally is 412, the session's utility pick; the local player's 222 is not
        // among Allies.
        var team = loop.CaptureTeam();
        Assert.Equal(412, Assert.Single(team!.Allies).ChampionNumericId);

        inGame = true;
        // Loading-screen ranks come from the op.gg profile for Foe, which the fake answers as Gold
        // II with 40 LP.
        await DraftData.Until(() => engine.LoadingEnemies.Any(p => p.Rank is RankState.RankedState), "loading-screen ranks");
        Assert.Equal(Phase.LoadingScreen, engine.Phase);
        // Once champ select has ended, the loop holds no draft observation.
        Assert.Null(loop.LatestObservation);
        var rank = Assert.IsType<RankState.RankedState>(Assert.Single(engine.LoadingEnemies).Rank).Snapshot;
        Assert.Equal(("GOLD", 2, 40), (rank.Tier, rank.Division, rank.Lp));
        // The one loading-screen ally is the local player's 222, resolved to the name Jinx.
        Assert.Equal("Jinx", Assert.Single(engine.LoadingAllies).ChampionName);
        loop.Stop();
    }
}

public class LcuDiscoveryTests
{
    [Fact]
    public void ReadsTheClientsLockfile()
    {
        // A real temp folder, deleted in finally even when an assertion fails.
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var lockfile = Path.Combine(dir.FullName, "lockfile");
            // The third field is read as the port and the fourth as the password; only those two
            // are checked.
            File.WriteAllText(lockfile, "LeagueClient:4242:50999:s3cret:https");
            var credentials = LcuDiscovery.TryReadLockfile(lockfile, null);
            Assert.Equal((50999, "s3cret"), (credentials!.Port, credentials.Password));

            // A half-written lockfile and a missing one read as no client, without a log line.
            var logged = new List<string>();
            // Only two fields remain, as in a file that is still being written.
            File.WriteAllText(lockfile, "LeagueClient:4242");
            Assert.Null(LcuDiscovery.TryReadLockfile(lockfile, logged.Add));
            // The parent folder is missing too, so this covers a missing directory as well as a
            // missing file.
            Assert.Null(LcuDiscovery.TryReadLockfile(Path.Combine(dir.FullName, "missing", "lockfile"), logged.Add));
            Assert.Empty(logged);
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }
}

public class DraftActionsTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets a fresh folder, and Dispose removes it
    /// with the catalog caches.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("draft-actions").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ChoosingTheLaneOpponentLoadsTheMatchupBuildAndExportsIt()
    {
        var web = DraftData.Web();
        using var workspace = new PublicWorkspaceViewModel(DraftData.Workspace(_dir, web));
        // Loads the champion, item and rune catalogs that the engine and the export legality check
        // read.
        await workspace.RefreshAsync();
        var engine = new ChampSelectEngine(
            OpggProviderFactory.CreateMetaBuildProvider(new OpggMcpClient(web)),
            OpggProviderFactory.CreateMatchupProvider(new OpggMcpClient(web)));
        // The engine needs the workspace's champion catalog to turn session ids into names before
        // it can offer opponents.
        engine.LoadCatalogs(workspace.Catalog, new SynergyCatalogLoader().Load());
        var league = new RouteHandler((request, _) => request.RequestUri!.AbsolutePath == "/lol-champ-select/v1/session"
            ? RouteHandler.Json(DraftData.Session)
            : RouteHandler.Json("""{"phase":"ChampSelect","map":{"id":11}}"""));
        using var client = DraftData.Lcu(league);
        var session = Assert.IsType<ChampSelectFetch.SessionFetch>(await client.ChampSelectFetchAsync()).Session;
        // Gameflow is passed in as a callback; in this test it always reports ChampSelect on map
        // 11.
        await engine.HandleSessionAsync(session, client.GameflowFetchAsync);
        // Captures the engine's draft generation and mode flag at this moment; the view model
        // reads the observation through the lambda.
        var observation = new DraftObservation(session, DateTimeOffset.UtcNow, engine.DraftGeneration, engine.ModeConfirmed);
        using var actions = new DraftActionsViewModel(engine, workspace, null, () => observation,
            OpggProviderFactory.CreateMatchupProvider(new OpggMcpClient(web)));
        actions.Refresh();
        Assert.Equal(["Caitlyn"], actions.OpponentChoices);
        // Until an opponent is chosen, the context is built on the popular build.
        Assert.Equal(RecommendationBasis.Popular, actions.CurrentContext()!.Basis);

        actions.ChooseOpponentCommand.Execute("Caitlyn");
        // The command loads in the background; the wait ends when 3153, from MatchupGuide's core
        // items, shows up in a group.
        await DraftData.Until(() => actions.Groups.SelectMany(g => g.Items).Any(i => i.ItemId == 3153), "matchup build");
        var context = actions.CurrentContext()!;
        Assert.Equal((RecommendationBasis.Matchup, "Caitlyn"), (context.Basis, context.Opponent));
        Assert.Equal([3153, 3031], context.Payload.CoreItemIds);

        // The request must be legal against the live item snapshot; 3153 and 3031 are both in
        // Items.
        var request = PublicExport.TryCreateRequest(context, context.ChampionId)!;
        var path = Path.Combine(_dir, request.ExportFileName);
        // ExportEffects supplies each side effect: the destination is fixed to the test path, and
        // Write saves the bytes there without any dialog.
        var result = await PublicExport.RunExportAsync(request, context, new ExportEffects
        {
            CurrentContext = actions.CurrentContext,
            RequestFor = c => PublicExport.TryCreateRequest(c, c.ChampionId),
            Legality = r => Task.FromResult(r.IsLegal(workspace.LiveItemSnapshot())),
            ChooseDestination = _ => Task.FromResult<string?>(path),
            Write = (bytes, destination) => File.WriteAllBytes(destination, bytes),
        });
        Assert.Equal(path, Assert.IsType<ExportResult.Saved>(result).Path);
        // The exported item set lists item ids as strings inside each block's items array.
        var blocks = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(path)).RootElement.GetProperty("blocks");
        Assert.Contains(blocks.EnumerateArray().SelectMany(b => b.GetProperty("items").EnumerateArray()),
            item => item.GetProperty("id").GetString() == "3153");
    }
}

public class StudyTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("study").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ChampionStudyLoadsTheBuildForTheChosenRole()
    {
        using var workspace = new PublicWorkspaceViewModel(DraftData.Workspace(_dir, DraftData.Web()));
        await workspace.RefreshAsync();
        // Opening a champion without a role leaves the study in NeedsRole, with nothing to export
        // yet.
        workspace.OpenChampion(workspace.AllTiles.Single(t => t.CanonicalName == "Jinx").Champion);
        Assert.Equal(StudyPhase.NeedsRole, workspace.Phase);
        Assert.Null(workspace.StudyExportContext());

        // Choosing Adc starts the build load, and Phase turns Ready when it completes.
        workspace.ChooseRoleCommand.Execute(LanePosition.Adc);
        await DraftData.Until(() => workspace.Phase == StudyPhase.Ready, "study build");
        // The first group must list exactly 1055 and then 2003, while 6672 only has to appear in
        // some group.
        Assert.Equal([1055, 2003], workspace.ItemGroups[0].Items.Select(i => i.ItemId));
        Assert.Contains(workspace.ItemGroups.SelectMany(g => g.Items), i => i.ItemId == 6672);
        var context = workspace.StudyExportContext()!;
        // The role is carried as the lane's name, "Adc", together with champion id 222.
        Assert.Equal((222, "Adc"), (context.ChampionId, context.Role));
        Assert.NotNull(PublicExport.TryCreateRequest(context, context.ChampionId));
    }

    [Fact]
    public void LaneListsInTheOlderModuleOutputAreRead()
    {
        // The older format names the fields in class lines and then gives values by position, so
        // the five lists in Positions map to top, jungle, mid, adc and support.
        var rows = LaneIndexDecoder.Rows("""
            class Positions: top, jungle, mid, adc, support,
            class Pick: champion, role_rate,
            Positions([Pick("Darius", 0.9)], [], [], [Pick("Jinx", 0.95)], [])
            """).Rows!;
        // Empty lanes give no rows, so two lists holding one pick each give two rows; role_rate is
        // not checked.
        Assert.Equal([(LanePosition.Top, "Darius"), (LanePosition.Adc, "Jinx")], rows.Select(r => (r.Lane, r.Name)));
    }
}

public class RuneApplyTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rune-apply").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Four primary rune ids, two secondary ones and three stat mods, in the order a rune page
    /// lists them.
    /// </summary>
    private static readonly RuneRecommendation Tempo = new([8008, 9111, 9104, 8014], [8304, 8345], [5008, 5008, 5011]);

    /// <summary>The client's rune endpoints over HTTP, answered by the in-memory rune client.</summary>
    private static PublicRuneTransport Transport(FakeRuneClient runes, Func<bool>? mutationBlocked = null)
    {
        // Every request must carry an Authorization parameter equal to the Base64 of riot plus the
        // lockfile password. It is then handed to FakeRuneClient as method, path and body, and the
        // reply's status and body become the HTTP response.
        var handler = new RouteHandler((request, body) =>
        {
            Assert.Equal(Convert.ToBase64String("riot:secret"u8.ToArray()), request.Headers.Authorization?.Parameter);
            var reply = runes.SendAsync(new RuneLcuRequest(request.Method.Method, request.RequestUri!.AbsolutePath, body ?? ""), default).Result;
            return new HttpResponseMessage((HttpStatusCode)reply.Status) { Content = new StringContent(reply.Body) };
        });
        // Credentials come from a fixed lockfile line; mutationBlocked is passed through unchanged
        // and is null unless a test supplies it.
        return new PublicRuneTransport(
            () => Task.FromResult<ClientCredentials?>(ClientCredentials.FromLockfile("LeagueClient:1:50123:secret:https")),
            null, mutationBlocked, () => handler);
    }

    /// <summary>
    /// The writer always finds the app available and keeps its ownership store in ownership.json
    /// under the test's folder.
    /// </summary>
    private LcuRuneWriter Writer(PublicRuneTransport transport) => new(
        _ => Task.FromResult(AppAvailability.StrictStatus.Available),
        transport,
        new FileRunePageOwnershipStore(Path.Combine(_dir, "ownership.json")));

    [Fact]
    public async Task ApplyIsRefusedWhenTheDraftChangedAndDoneWhenItStands()
    {
        var runes = new FakeRuneClient();
        using var transport = Transport(runes);
        var writer = Writer(transport);
        var draftStands = false;

        // Every apply needs a ticket from PreviewAsync; here the preview must be a Create.
        var ticket = Assert.IsType<RuneApplyPreview.Create>(await writer.PreviewAsync(modeConfirmed: true)).Ticket;
        // With the draft check returning false, apply is refused with DraftChanged, and the fake
        // still holds only its one starting page.
        Assert.Equal(new RuneApplyOutcome.Refused(RuneRefusalReason.DraftChanged),
            await writer.ApplyAsync(Tempo, true, ticket, () => Task.FromResult(draftStands)));
        Assert.Single(runes.Pages);

        draftStands = true;
        // A new preview supplies the ticket for the second apply.
        ticket = Assert.IsType<RuneApplyPreview.Create>(await writer.PreviewAsync(modeConfirmed: true)).Ticket;
        var created = Assert.IsType<RuneApplyOutcome.Created>(
            await writer.ApplyAsync(Tempo, true, ticket, () => Task.FromResult(draftStands)));
        // The created page carries LcuRuneWriter.PageName and becomes the client's current page.
        Assert.Equal(LcuRuneWriter.PageName, (string)runes.Pages[created.PageId]["name"]!);
        Assert.Equal(created.PageId, runes.CurrentPage);
    }

    [Fact]
    public async Task AnUnconfirmedPhoneRuneChangeStopsEveryWrite()
    {
        var runes = new FakeRuneClient();
        // With mutationBlocked always true, the preview still succeeds but every later write is
        // expected to stop.
        using var transport = Transport(runes, mutationBlocked: () => true);
        var writer = Writer(transport);

        var ticket = Assert.IsType<RuneApplyPreview.Create>(await writer.PreviewAsync(modeConfirmed: true)).Ticket;
        Assert.Equal(new RuneApplyOutcome.Refused(RuneRefusalReason.PhoneRuneChangeUnconfirmed),
            await writer.ApplyAsync(Tempo, true, ticket, () => Task.FromResult(true)));
        Assert.Single(runes.Pages);
        // The current page stays 10, the fake's starting page.
        Assert.Equal(10, runes.CurrentPage);
        // The transport itself throws on a DELETE, so a write sent around the writer is stopped as
        // well.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            transport.SendAsync(new RuneLcuRequest("DELETE", "/lol-perks/v1/pages/10", ""), default));
    }
}
