/*
 * Exports an op.gg build as a League item-set file and checks the refusals. An export is refused
 * when the live catalog cannot confirm an item, when the draft changed after the request was made,
 * or when the build is not from op.gg or carries a candidate. The item catalog loads through a
 * fake Data Dragon whose item list each test can swap. Every export side effect, including the
 * file write, runs through a delegate bundle rooted in a per-test temp folder.
 */
using System.Net;
using System.Text.Json;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Opgg;
using SelroTro.Domain.PublicActions;
using SelroTro.Domain.Workspace;
using Xunit;

namespace LorleNia.Tests;

public class ItemSetExportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder, which
    /// Dispose deletes with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("item-set").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private const string Items = """
    {"data":{
      "1055":{"name":"Doran's Blade","gold":{"total":450}},
      "2003":{"name":"Health Potion","gold":{"total":50}},
      "3006":{"name":"Berserker's Greaves","gold":{"total":1100},"from":["1001","1042"]},
      "6672":{"name":"Kraken Slayer","gold":{"total":3100}},
      "3031":{"name":"Infinity Edge","gold":{"total":3400}},
      "3094":{"name":"Rapid Firecannon","gold":{"total":2650}}
    }}
    """;

    private async Task<ItemCatalogSnapshot?> LiveItemsAsync(string items)
    {
        // Only the item list route is replaced; every other Data Dragon request goes to the shared
        // fake.
        var handler = new RouteHandler((r, _) => r.RequestUri!.AbsolutePath.EndsWith("/item.json")
            ? RouteHandler.Json(items)
            : GameData.DataDragon(r));
        using var loader = new ItemCatalogLoader(handler);
        // The store caches into the test folder, and LiveSnapshot is read after the refresh has
        // loaded the list.
        var store = new ItemCatalogStore(loader.LoadAsync, Path.Combine(_dir, "items.json"));
        await store.RefreshAsync();
        return store.LiveSnapshot();
    }

    /// <summary>The op.gg popular build, as the draft panel turns it into a context.</summary>
    private static async Task<DraftActionContext> ContextAsync()
    {
        var opgg = new OpggMcpClient(new RouteHandler((_, body) => GameData.Opgg(body)));
        var advice = await OpggProviderFactory.CreateMetaBuildProvider(opgg).FetchAsync("Jinx", MetaQuery.SummonersRift(MetaRole.Adc, false));
        var build = Assert.IsType<MetaBuildResult.BuildCase>(advice.Result).Build;
        var payload = new ExportBuildPayload(
            RunePageId: null,
            StarterItemIds: build.StarterItems.Select(i => i.Id).ToList(),
            CoreItemIds: build.CoreItems.Select(i => i.Id).ToList(),
            BootsItemId: build.Boots?.Id,
            RunePage: build.RunePage is { } page ? RuneRecommendation.From(page) : null);
        return new DraftActionContext("draft:1", 222, "Jinx", "adc", MetaModeRoute.SummonersRift, payload,
            RecommendationBasis.Popular, "", ExportProvider.Opgg, false);
    }

    /// <summary>
    /// The export compares CurrentContext against the request's context, Legality checks the
    /// request against the given catalog snapshot, and Write records each path it writes so tests
    /// can tell whether anything was saved.
    /// </summary>
    private ExportEffects Effects(DraftActionContext? context, ItemCatalogSnapshot? items, List<string> written) => new()
    {
        CurrentContext = () => context,
        RequestFor = c => PublicExport.TryCreateRequest(c, c.ChampionId),
        Legality = r => Task.FromResult(r.IsLegal(items)),
        ChooseDestination = r => Task.FromResult<string?>(Path.Combine(_dir, r.ExportFileName)),
        Write = (bytes, path) => { File.WriteAllBytes(path, bytes); written.Add(path); },
    };

    [Fact]
    public async Task ExportsTheOpggBuildAsALeagueItemSet()
    {
        var context = await ContextAsync();
        var items = await LiveItemsAsync(Items);
        var request = PublicExport.TryCreateRequest(context, context.ChampionId)!;
        var written = new List<string>();

        // A second, identical context is given as the current draft, so the draft counts as
        // unchanged.
        var result = await PublicExport.RunExportAsync(request, context, Effects(await ContextAsync(), items, written));

        var saved = Assert.IsType<ExportResult.Saved>(result);
        Assert.Equal("Jinx op.gg Summoner's Rift.json", Path.GetFileName(saved.Path));
        using var file = JsonDocument.Parse(File.ReadAllBytes(Assert.Single(written)));
        var root = file.RootElement;
        // The file is tied to map 11 and to champion 222, the context's champion id.
        Assert.Equal([11], root.GetProperty("associatedMaps").EnumerateArray().Select(e => e.GetInt32()));
        Assert.Equal([222], root.GetProperty("associatedChampions").EnumerateArray().Select(e => e.GetInt32()));
        var blocks = root.GetProperty("blocks").EnumerateArray()
            .Select(b => (b.GetProperty("type").GetString(), string.Join(",", b.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetString()))))
            .ToList();
        // Blocks come in starter, core, boots order, with item ids written as strings.
        Assert.Equal([("Starting items", "1055,2003"), ("Core", "6672,3031,3094"), ("Boots", "3006")], blocks);
    }

    [Fact]
    public async Task RefusesUnverifiableItemsAChangedDraftAndNonOpggBuilds()
    {
        var context = await ContextAsync();
        var request = PublicExport.TryCreateRequest(context, context.ChampionId)!;
        var written = new List<string>();

        // Renaming key 6672 drops Kraken Slayer from the catalog, so that core item cannot be
        // verified and the export is refused as not legal.
        var withoutKraken = await LiveItemsAsync(Items.Replace("\"6672\"", "\"6671\""));
        Assert.IsType<ExportResult.NotLegal>(await PublicExport.RunExportAsync(request, context, Effects(context, withoutKraken, written)));

        // A different core list in the current draft makes the request stale; neither refusal
        // writes a file.
        var other = context with { Payload = context.Payload with { CoreItemIds = [3031] } };
        Assert.IsType<ExportResult.ContextChanged>(await PublicExport.RunExportAsync(request, context, Effects(other, await LiveItemsAsync(Items), written)));
        Assert.Empty(written);

        // Requests are only created for op.gg builds that have no candidate id.
        Assert.Null(PublicExport.TryCreateRequest(context with { Provider = ExportProvider.Other }, 222));
        Assert.Null(PublicExport.TryCreateRequest(context with { Payload = context.Payload with { CandidateId = "c1" } }, 222));
    }
}
