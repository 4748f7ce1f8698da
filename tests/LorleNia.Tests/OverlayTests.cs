/*
 * Runs the real LiveClientPollLoop against GameHandler, which answers every HTTP request the loop
 * makes, and then checks what the panel engines show. The loop fills the engines on its own 20 ms
 * timer, so each test waits with Until for the state it checks and never reads it at once. A test
 * ends the game by setting GameHandler.Game to null. Each test owns its handler and its loop, and
 * using disposes the loop at the end. The last three tests need no loop. They drive the visibility
 * rules, one overlay drag session and one reposition session directly. They check the pure
 * decisions and what a PanelPositionStore keeps.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LorleNia.Windows.Live;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Builds;
using SelroTro.Domain.LiveClient;
using SelroTro.Domain.Opgg;
using SelroTro.Domain.Positioning;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Visibility;
using Xunit;

namespace LorleNia.Tests;

/// <summary>
/// The in-game overlay jobs: the live client poll loop feeding the panel engines (the game, Data
/// Dragon and op.gg answered by <see cref="GameHandler"/>), visibility, drag and reposition.
/// </summary>
public sealed class OverlayTests
{
    // Me (Jinx, bottom, blue) against Caitlyn (bottom, red), ten minutes in.
    private const string AllGameDataJson = """
        {"activePlayer":{"riotIdGameName":"Me","summonerName":"Me"},
         "allPlayers":[
          {"championName":"Jinx","team":"ORDER","position":"BOTTOM","riotIdGameName":"Me","summonerName":"Me",
           "items":[{"itemID":1055,"price":450,"count":1},{"itemID":1038,"price":1300,"count":1}],
           "scores":{"kills":1,"assists":0,"creepScore":60},
           "summonerSpells":{"summonerSpellOne":{"rawDisplayName":"GeneratedTip_SummonerSpell_SummonerFlash_DisplayName"},
                             "summonerSpellTwo":{"rawDisplayName":"GeneratedTip_SummonerSpell_SummonerHeal_DisplayName"}}},
          {"championName":"Caitlyn","team":"CHAOS","position":"BOTTOM","riotIdGameName":"Them","summonerName":"Them",
           "items":[{"itemID":6672,"price":1450,"count":1}],
           "scores":{"kills":0,"assists":0,"creepScore":70},
           "summonerSpells":{"summonerSpellOne":{"rawDisplayName":"GeneratedTip_SummonerSpell_SummonerFlash_DisplayName"},
                             "summonerSpellTwo":{"rawDisplayName":"GeneratedTip_SummonerSpell_SummonerHeal_DisplayName"}}}],
         "gameData":{"gameTime":600.0,"gameMode":"CLASSIC","mapNumber":11}}
        """;

    // op.gg champion analysis: the popular build and the skill combos.
    private const string Analysis = """
        LolGetChampionAnalysis(champion="JINX")
        StarterItems([1055,2003],["Doran's Blade","Health Potion"])
        Boots([3006],["Berserker's Greaves"])
        CoreItems([6672,3031,3094],["Kraken Slayer","Infinity Edge","Rapid Firecannon"])
        Runes("Lethal Tempo")
        SkillCombo("W > R", null)
        SkillCombo("Q swap > AA > E", "https://video.example/jinx.mp4")
        """;

    // op.gg lane matchup guide: a build, and the lane favouring Jinx.
    private const string MatchupGuide = """
        {"data":{"core_items":[{"ids":[6672,3031],"ids_names":["Kraken Slayer","Infinity Edge"],"pick_rate":0.4}],
                 "runes":[{"primary_page_name":"Precision","pick_rate":0.5}],
                 "lane_advantage_champion":"Jinx"}}
        """;

    /// <summary>Answers as the game, Data Dragon and the op.gg MCP server would.</summary>
    private sealed class GameHandler : HttpMessageHandler
    {
        /// <summary>The game's allgamedata body; null when no game is running.</summary>
        public volatile string? Game = AllGameDataJson;

        /// <summary>
        /// Routes on the URL's ending or prefix, so the host in a client's base address does not
        /// matter. Anything unmatched gets 404.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.ToString();
            // Game is read once per request. With null the loop sees 404, which is how a test ends
            // the game.
            if (url.EndsWith("/liveclientdata/allgamedata", StringComparison.Ordinal))
                return Game is { } game ? Json(game) : new HttpResponseMessage(HttpStatusCode.NotFound);
            if (url.EndsWith("/api/versions.json", StringComparison.Ordinal))
                return Json("""["15.1.1"]""");
            // Kraken Slayer (6672) lists B. F. Sword and Long Sword as components. So an owned
            // 1038 leaves 3100 − 1300 to pay.
            if (url.EndsWith("/item.json", StringComparison.Ordinal))
                return Json("""
                    {"data":{"1055":{"name":"Doran's Blade","gold":{"total":450}},
                             "1038":{"name":"B. F. Sword","gold":{"total":1300}},
                             "1036":{"name":"Long Sword","gold":{"total":350}},
                             "6672":{"name":"Kraken Slayer","gold":{"total":3100},"from":["1038","1036"]},
                             "3031":{"name":"Infinity Edge","gold":{"total":3400},"from":["1038"]}}}
                    """);
            if (url.EndsWith("/champion.json", StringComparison.Ordinal))
                return Json("""
                    {"data":{"Jinx":{"id":"Jinx","key":"222","name":"Jinx","tags":["Marksman"]},
                             "Caitlyn":{"id":"Caitlyn","key":"51","name":"Caitlyn","tags":["Marksman"]}}}
                    """);
            if (url.StartsWith("https://mcp-api.op.gg/", StringComparison.Ordinal))
            {
                // The op.gg client posts JSON-RPC, and params.name picks the tool. Every tool
                // other than the lane matchup guide gets the champion analysis text.
                var body = await request.Content!.ReadAsStringAsync(ct);
                var tool = JsonDocument.Parse(body).RootElement.GetProperty("params").GetProperty("name").GetString();
                var text = tool == "lol_get_lane_matchup_guide" ? MatchupGuide : Analysis;
                // Wraps the chosen text in a JSON-RPC result whose content array holds one text
                // item.
                return Json(JsonSerializer.Serialize(new
                {
                    jsonrpc = "2.0",
                    id = 1,
                    result = new { content = new[] { new { type = "text", text } } },
                }));
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        private static HttpResponseMessage Json(string body) =>
            new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    private static LiveClientPollLoop StartLoop(GameHandler handler)
    {
        // The loop makes its live client through this factory, pointed at the game's loopback
        // port. The one handler also serves the op.gg client and both catalog loaders. Polls run
        // every 20 ms so tests settle quickly. The first argument ignores what it is given.
        var loop = new LiveClientPollLoop(
            _ => { },
            () => new LiveClientDataClient(handler, new Uri("http://127.0.0.1:2999/")),
            new OpggMcpClient(handler),
            new ChampionCatalogLoader(handler),
            new ItemCatalogLoader(handler),
            TimeSpan.FromMilliseconds(20));
        loop.Start();
        return loop;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Up to 250 checks 20 ms apart, about five seconds. The final Assert checks once more, so
        // a timeout fails the test instead of passing silently.
        for (var i = 0; i < 250 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    [Fact]
    public async Task Cooldown_rows_list_the_enemy_and_a_marked_spell_starts_its_timer()
    {
        var handler = new GameHandler();
        using var loop = StartLoop(handler);
        await Until(() => loop.Cooldown.CooldownsReady);

        // Caitlyn is the only enemy, so there is exactly one row.
        var row = Assert.Single(loop.Cooldown.Rows);
        Assert.Equal("Caitlyn", row.ChampKey);
        var flash = row.Spells.First(s => s.SpellKey == "SummonerFlash");
        // Remaining stays null until the spell is marked.
        Assert.Null(flash.Remaining);
        Assert.Equal("Flash", DomainText.SummonerSpell(flash.SpellType));

        // Here MarkCell takes the row's and spell's ids, and the test then waits for Remaining to
        // turn positive.
        loop.Cooldown.MarkCell(row.Id, flash.Id);
        await Until(() => loop.Cooldown.Rows.Single().Spells.First(s => s.SpellKey == "SummonerFlash").Remaining > 0);
    }

    [Fact]
    public async Task Gold_spent_compares_you_with_your_lane_opponent_at_full_item_cost()
    {
        var handler = new GameHandler();
        using var loop = StartLoop(handler);
        await Until(() => loop.Gold.Matchup?.LanerGold is not null);

        var matchup = loop.Gold.Matchup!;
        Assert.Equal("Jinx", matchup.YouChampion);
        Assert.Equal("Caitlyn", matchup.LanerChampion);
        // Doran's Blade and B. F. Sword at their reported prices: 450 + 1300 = 1750.
        Assert.Equal(450 + 1300, matchup.YouGold);
        // Kraken Slayer's full cost from the item catalog, not the combine price the game reports.
        Assert.Equal(3100, matchup.LanerGold);
        // 1750 − 3100 = −1350. A negative delta means the laner has spent more than you.
        Assert.Equal(1750 - 3100, matchup.Delta);
    }

    [Fact]
    public async Task Farm_readout_gives_cs_per_minute_against_the_lane_benchmark()
    {
        var handler = new GameHandler();
        using var loop = StartLoop(handler);
        await Until(() => loop.Farm.Readout is not null);

        var readout = loop.Farm.Readout!;
        Assert.Equal(60, readout.Cs);
        // 60 cs over 600 s of game time is 6.0 per minute.
        Assert.Equal(6.0, readout.CsPerMin!.Value, 3);
        // Only a lower bound is checked; the lane total comes from the farm benchmark data.
        Assert.True(readout.LaneAvailable > 60);
    }

    [Fact]
    public async Task Popular_build_names_the_next_item_to_buy()
    {
        var handler = new GameHandler();
        using var loop = StartLoop(handler);
        await Until(() => loop.PopularBuild.Advice?.Result is MetaBuildResult.BuildCase);

        var build = ((MetaBuildResult.BuildCase)loop.PopularBuild.Advice!.Result).Build;
        // Single fails unless exactly one build step is marked as next.
        var next = build.BuildOrder(loop.PopularBuild.Owned, loop.PopularBuild.ItemCatalog).Single(s => s.IsNext);
        // Kraken Slayer, the first of the three core items, is next; Jinx holds only Doran's Blade
        // and B. F. Sword.
        Assert.Equal(6672, next.Item.Id);
        Assert.Equal("op.gg popular · unverified", DomainText.PopularPanelCaption(loop.PopularBuild.Advice!));
        // The B. F. Sword already bought counts toward Kraken Slayer.
        Assert.Equal(3100 - 1300, loop.PopularBuild.ItemCatalog.RemainingCost(6672, loop.PopularBuild.Owned));
    }

    [Fact]
    public async Task Matchup_panel_gets_the_lane_opponent_build_and_verdict()
    {
        var handler = new GameHandler();
        using var loop = StartLoop(handler);
        await Until(() => loop.Matchup.MatchupBuild is not null);

        var (build, extras) = loop.Matchup.MatchupBuild!.Value;
        Assert.Equal("Caitlyn", extras.Opponent);
        // This guide names Jinx herself as favoured, so her verdict is Favored.
        Assert.Equal(MatchupVerdict.Favored, extras.Verdict);
        Assert.Equal(6672, build.CoreItems[0].Id);
        Assert.NotNull(loop.Matchup.Advice);
    }

    [Fact]
    public async Task Combos_come_from_the_champion_analysis()
    {
        var handler = new GameHandler();
        using var loop = StartLoop(handler);
        await Until(() => loop.Combo.Combos is { Count: > 0 });

        Assert.Equal("Jinx", loop.Combo.Champion);
        // Combos keep the analysis order, and a null video in SkillCombo stays null.
        Assert.Equal(new[] { "W > R", "Q swap > AA > E" }, loop.Combo.Combos!.Select(c => c.Name));
        Assert.Null(loop.Combo.Combos![0].VideoUrl);
    }

    [Fact]
    public async Task Game_end_resets_every_engine()
    {
        var handler = new GameHandler();
        using var loop = StartLoop(handler);
        // Waits until every engine has seen a game. Matchup is left out of this wait and checked
        // only through Advice after the end.
        await Until(() => loop.Gold.InGame && loop.Farm.InGame && loop.Cooldown.InGame
                          && loop.PopularBuild.InGame && loop.Combo.Combos is not null);

        // From the next poll on, the game endpoint answers 404.
        handler.Game = null;
        await Until(() => !loop.Gold.InGame && !loop.Farm.InGame && !loop.Cooldown.InGame
                          && !loop.PopularBuild.InGame && !loop.Combo.InGame);
        // After the end the engines drop their data as well as their InGame flag.
        Assert.Null(loop.Combo.Combos);
        Assert.Null(loop.Matchup.Advice);
        Assert.Empty(loop.Cooldown.Rows);
    }

    [Fact]
    public void Visibility_follows_tab_the_shop_latch_and_pins()
    {
        // Tab shows the overlay only while held, and only in game.
        Assert.True(OverlayVisibility.ShouldShow(true, true, VisibilityTriggers.Tab, tabHeld: true, shopLatched: false));
        Assert.False(OverlayVisibility.ShouldShow(true, true, VisibilityTriggers.Tab, tabHeld: false, shopLatched: false));
        // With the second flag false, holding Tab still shows nothing.
        Assert.False(OverlayVisibility.ShouldShow(true, false, VisibilityTriggers.Tab, tabHeld: true, shopLatched: false));

        // The shop key toggles the latch on its press edge; the chord must match; Escape and
        // leaving the game clear it.
        var shop = new ShopKeyPoller();
        var binding = new ShopBinding(0x50, ShopModifiers.None);
        // The key is down, but Ctrl does not match the binding's ShopModifiers.None, so nothing
        // latches.
        shop.Poll(true, shopKeyDown: true, binding.ChordMatches(ShopModifiers.Ctrl), escapeDown: false);
        Assert.False(shop.IsLatched);
        // A poll with the key up re-arms the press edge.
        shop.Poll(true, false, true, false);
        shop.Poll(true, shopKeyDown: true, binding.ChordMatches(ShopModifiers.None), escapeDown: false);
        Assert.True(shop.IsLatched);
        shop.Poll(true, shopKeyDown: true, true, false); // held: no new edge
        Assert.True(shop.IsLatched);
        Assert.True(OverlayVisibility.ShouldShow(true, true, VisibilityTriggers.Shop, false, shop.IsLatched));
        // Escape clears the latch although the chord still matches.
        shop.Poll(true, false, true, escapeDown: true);
        Assert.False(shop.IsLatched);
        // A new press latches again. Polling with the first flag false, as when the game is left,
        // then clears it.
        shop.Poll(true, true, true, false);
        shop.Poll(false, false, false, false);
        Assert.False(shop.IsLatched);

        // A refused dispatch (game not in front) consumes the edge without latching.
        shop.Poll(true, true, true, false, canDispatch: () => false);
        Assert.False(shop.IsLatched);

        // A pinned panel shows in game without any trigger; the cooldowns panel ignores the latch.
        var pins = new HashSet<PanelId> { PanelId.GoldTracker };
        // GoldTracker is pinned, so it shows with trigger None; with the second flag false it does
        // not.
        Assert.True(PanelPins.WantsShow(PanelId.GoldTracker, true, true, VisibilityTriggers.None, false, false, pins));
        Assert.False(PanelPins.WantsShow(PanelId.GoldTracker, true, false, VisibilityTriggers.None, false, false, pins));
        // Matchup is unpinned but shows through the Shop trigger and the latch. Cooldowns with the
        // same inputs does not.
        Assert.True(PanelPins.WantsShow(PanelId.Matchup, true, true, VisibilityTriggers.Shop, false, true, pins));
        Assert.False(PanelPins.WantsShow(PanelId.Cooldowns, true, true, VisibilityTriggers.Shop, false, true, pins));
    }

    [Fact]
    public void A_click_on_the_grip_saves_no_position()
    {
        // Saving a dragged panel and the gates that cancel a drag are in PanelPositionTests.
        var frame = new Rect2D(0, 0, 1920, 1080);
        var session = new OverlayDragSession();
        // The pointer is at (10, 10) on a 100 × 100 panel at origin (0, 0), in a 1920 × 1080
        // frame. The game id is 7, the same id the release snapshot carries.
        session.Begin(PanelId.GoldTracker, RepositionMode.SummonersRift, new Point2D(10, 10),
            new Point2D(0, 0), new Size2D(100, 100), frame, gameId: 7);

        // Under 3px of travel the panel never moves, and the release commits nothing.
        Assert.False(session.Move(new Point2D(11, 11), frame, RepositionMode.SummonersRift).Moved);
        // (12, 11) is 2 px from the start, still under the threshold, so the release counts as a
        // click.
        var release = session.Release(new Point2D(12, 11),
            new OverlayDragSnapshot(frame, RepositionMode.SummonersRift, GameForeground: true, GameId: 7));
        // There is neither a commit nor a cancel reason: the click ends the session without saving
        // anything.
        Assert.Null(release.Commit);
        Assert.Equal(OverlayDragCancelReason.None, release.Cancelled);
        Assert.False(session.IsActive);
    }

    [Fact]
    public void Reposition_session_saves_moved_chips_on_done_and_undo_restores()
    {
        var store = new PanelPositionStore(new InMemoryKeyValueStore());
        var game = new Size2D(1920, 1080);
        // The size map is empty; ChipCenters still holds a starting center for FarmBenchmark.
        var session = new RepositionSession(store, game, new Dictionary<PanelId, Size2D>(),
            twoBuildLinked: false, RepositionMode.SummonersRift);
        var start = session.ChipCenters[PanelId.FarmBenchmark];

        // UpdateDrag takes an offset from the drag start. Moving by (900 − x, 500 − y) therefore
        // lands the chip center on (900, 500).
        var (dx, dy) = (900 - start.X, 500 - start.Y);
        session.BeginDrag();
        session.UpdateDrag(PanelId.FarmBenchmark, dx, dy);
        // Each EndDrag records one undo step, and Undo returns true while a step remains and
        // restores the earlier center.
        session.EndDrag(PanelId.FarmBenchmark);
        Assert.Equal(1, session.UndoCount);
        Assert.True(session.Undo());
        Assert.Equal(start, session.ChipCenters[PanelId.FarmBenchmark]);

        session.BeginDrag();
        session.UpdateDrag(PanelId.FarmBenchmark, dx, dy);
        session.EndDrag(PanelId.FarmBenchmark);
        // Done returns the centers and the mode, and writes the moved chip to the store.
        var (centers, mode) = session.Done();

        Assert.Equal(RepositionMode.SummonersRift, mode);
        var moved = centers[PanelId.FarmBenchmark];
        Assert.Equal(new Point2D(900, 500), moved);
        var saved = store.Fraction(PanelId.FarmBenchmark, RepositionMode.SummonersRift)!.Value;
        // The store keeps a center as a fraction of the game size: 900 / 1920 = 0.46875 and 500 /
        // 1080 ≈ 0.46296.
        Assert.Equal(moved.X / game.Width, saved.X, 6);
        Assert.Equal(moved.Y / game.Height, saved.Y, 6);
    }
}
