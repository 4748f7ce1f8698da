/*
 * Fakes HTTP for tests. RouteHandler logs each request with its body text and lets a route
 * function build the reply. GameData holds canned version, champion and analysis texts, along with
 * routes that serve them. CatalogAsync joins the two by loading a champion catalog through a
 * RouteHandler answered by DataDragon. Opgg picks its reply from the JSON-RPC tool name in the
 * request body.
 */
using System.Net;
using System.Text;

namespace LorleNia.Tests;

/// <summary>Answers HTTP in the tests: each request goes to the route function, never the network.</summary>
public sealed class RouteHandler(Func<HttpRequestMessage, string?, HttpResponseMessage> route) : HttpMessageHandler
{
    /// <summary>
    /// Requests in arrival order, each with its body read as text. The list is locked on write
    /// because sends can overlap.
    /// </summary>
    public List<(HttpRequestMessage Request, string? Body)> Seen { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before routing so that both the log and the route see it. A request
        // without content is logged with a null body.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        lock (Seen) Seen.Add((request, body));
        return route(request, body);
    }

    /// <summary>
    /// Wraps the given JSON text as UTF-8 application/json, with status 200 unless another status
    /// is passed.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Uses an empty StringContent rather than no content, so code that reads the body of an error
    /// reply gets an empty string.
    /// </summary>
    public static HttpResponseMessage Status(HttpStatusCode status) => new(status) { Content = new StringContent("") };
}

/// <summary>Data Dragon and op.gg answers shared by the tests.</summary>
public static class GameData
{
    /// <summary>
    /// Listed first by DataDragon's versions reply, ahead of the older 14.23.1.
    /// </summary>
    public const string Patch = "14.24.1";

    /// <summary>
    /// Five champions keyed by name, each with a numeric key string, tags and attack/magic ratings.
    /// Caitlyn's key 51 is the one JinxAnalysis names as a weak counter.
    /// </summary>
    public const string Champions = """
    {"data":{
      "Jinx":{"id":"Jinx","key":"222","name":"Jinx","tags":["Marksman"],"info":{"attack":9,"magic":4}},
      "Thresh":{"id":"Thresh","key":"412","name":"Thresh","tags":["Support","Fighter"],"info":{"attack":5,"magic":6}},
      "Caitlyn":{"id":"Caitlyn","key":"51","name":"Caitlyn","tags":["Marksman"],"info":{"attack":8,"magic":2}},
      "Leona":{"id":"Leona","key":"89","name":"Leona","tags":["Tank","Support"],"info":{"attack":4,"magic":3}},
      "Zed":{"id":"Zed","key":"238","name":"Zed","tags":["Assassin"],"info":{"attack":9,"magic":1}}
    }}
    """;

    /// <summary>Data Dragon: the version list and champion.json.</summary>
    public static HttpResponseMessage DataDragon(HttpRequestMessage request) =>
        request.RequestUri!.AbsolutePath switch
        {
            "/api/versions.json" => RouteHandler.Json($"[\"{Patch}\",\"14.23.1\"]"),
            var p when p.EndsWith("/champion.json") => RouteHandler.Json(Champions),
            _ => RouteHandler.Status(HttpStatusCode.NotFound),
        };

    public static async Task<SelroTro.Domain.Builds.ChampionCatalog> CatalogAsync()
    {
        // The loader is disposed when the method returns, but only after LoadAsync has finished,
        // because the catalog is awaited first.
        using var loader = new SelroTro.Domain.Builds.ChampionCatalogLoader(new RouteHandler((r, _) => DataDragon(r)));
        return await loader.LoadAsync();
    }

    /// <summary>The op.gg champion-analysis script for Jinx.</summary>
    public const string JinxAnalysis =
        "LolGetChampionAnalysis(\"JINX\")\n" +
        "StarterItems([1055,2003],[\"Doran's Blade\",\"Health Potion\"])\n" +
        "Boots([3006],[\"Berserker's Greaves\"])\n" +
        "CoreItems([6672,3031,3094],[\"Kraken Slayer\",\"Infinity Edge\",\"Rapid Firecannon\"])\n" +
        "Runes(\"Precision\",[8008,9111,9104,8014],[\"Lethal Tempo\",\"Triumph\",\"Legend: Alacrity\",\"Coup de Grace\"],\"Inspiration\",[8304,8345],[\"Magical Footwear\",\"Biscuit Delivery\"],[5008,5008,5011])\n" +
        "WeakCounter(51,\"Caitlyn\",200,90,0.45)\n";

    /// <summary>A JSON-RPC tool reply carrying one text block.</summary>
    public static HttpResponseMessage ToolText(string text) =>
        RouteHandler.Json(System.Text.Json.JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0", id = 1, result = new { content = new[] { new { type = "text", text } } },
        }));

    /// <summary>op.gg MCP: the analysis for any champion, a matchup guide when <paramref name="matchup"/> is given, else a tool error.</summary>
    public static HttpResponseMessage Opgg(string? body, string? matchup = null)
    {
        // Reads only params.name from a JSON-RPC request. A null body makes Parse throw, so this
        // route suits posted tool calls only.
        var tool = System.Text.Json.JsonDocument.Parse(body!).RootElement.GetProperty("params").GetProperty("name").GetString();
        // An unknown tool, or a matchup request made with no matchup text, gets a JSON-RPC error
        // object with status 200. Callers therefore see a tool error, not an HTTP failure.
        return tool switch
        {
            "lol_get_champion_analysis" => ToolText(JinxAnalysis),
            "lol_get_lane_matchup_guide" when matchup is not null => ToolText(matchup),
            _ => RouteHandler.Json("""{"jsonrpc":"2.0","id":1,"error":{"code":-32000,"message":"unavailable"}}"""),
        };
    }
}
