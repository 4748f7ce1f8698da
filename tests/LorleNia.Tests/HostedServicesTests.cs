/*
 * Covers three small hosted-service clients against fake HTTP handlers: the meta tier-list
 * manifest, the launch-counted survey and the feedback sender. Each test first drives its client
 * through a success case. It then checks the failure or suppression cases the client must
 * tolerate, reading what was sent from the handler's recorded requests.
 */
using System.Net;
using System.Text.Json;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Meta;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Survey;
using SelroTro.Domain.Telemetry;
using Xunit;

namespace LorleNia.Tests;

public class HostedServicesTests
{
    [Fact]
    public async Task MetaManifestReadsTheTierList()
    {
        const string document = """
        {"patch":"14.24","patchSummaryImageURL":"https://meta-host.example/14.24.png",
         "tiers":{"adc":[{"champion":"Jinx","tier":"S"},{"champion":"Caitlyn","tier":"A"}],"mid":[{"champion":"Ahri","tier":"S"}]}}
        """;
        HttpRequestMessage? sent = null;
        // The fetch delegate captures the outgoing request so its query string can be checked.
        var manifest = await MetaManifestService.FetchAsync(r => { sent = r; return Task.FromResult(RouteHandler.Json(document)); });

        // Each request adds a cb query parameter after the manifest URL.
        Assert.StartsWith(MetaManifestService.ManifestUrl + "?cb=", sent!.RequestUri!.ToString());
        Assert.Equal("https://meta-host.example/14.24.png", manifest!.PatchSummaryImageUrl);
        Assert.Equal([("Jinx", "S"), ("Caitlyn", "A")], MetaLookups.Entries(manifest, TierPosition.Adc).Select(e => (e.Champion, e.Tier)));
        // A position missing from tiers yields an empty sequence, not null or an exception.
        Assert.Empty(MetaLookups.Entries(manifest, TierPosition.Top));
        // Ahri is listed but is not matched by the shared test catalog, so she is the only
        // unresolved name.
        Assert.Equal(["Ahri"], manifest.UnresolvedChampionNames(await GameData.CatalogAsync()));

        // Both a 404 and truncated JSON make the fetch return null instead of throwing.
        Assert.Null(await MetaManifestService.FetchAsync(_ => Task.FromResult(RouteHandler.Status(HttpStatusCode.NotFound))));
        Assert.Null(await MetaManifestService.FetchAsync(_ => Task.FromResult(RouteHandler.Json("{\"patch\":"))));
    }

    [Fact]
    public async Task SurveyIsOfferedOnTheThirdLaunchAndTheAnswerIsPosted()
    {
        const string survey = """
        {"surveyId":"s-7","question1":"What do you use?","features":[{"id":"overlay","label":"Overlay"}],
         "question2":"Would you pay?","priceTiers":[{"id":"free","label":"Free"}]}
        """;
        // GET serves the survey; any other method, such as the answer POST, gets a 204.
        var handler = new RouteHandler((r, _) => r.Method == HttpMethod.Get ? RouteHandler.Json(survey) : RouteHandler.Status(HttpStatusCode.NoContent));
        var store = new InMemoryKeyValueStore();
        var client = new SurveyClient(store, "1.4.0", new HttpClient(handler));
        var manager = new SurveyManager(store, client.FetchCurrentSurveyAsync);

        // Launches are counted in the shared store: two are not enough, and the third makes the
        // survey auto-show.
        manager.RecordLaunch();
        manager.RecordLaunch();
        Assert.False((await manager.CheckAsync()).ShouldAutoShow);
        manager.RecordLaunch();
        var check = await manager.CheckAsync();
        Assert.True(check.ShouldAutoShow);
        Assert.Equal("overlay", check.Config!.Features.Single().Id);

        await client.SubmitResponseAsync(check.Config.SurveyId, ["overlay"], "free");
        manager.MarkAnswered(check.Config.SurveyId);
        // Once marked answered, the same survey is no longer auto-shown.
        Assert.False((await manager.CheckAsync()).ShouldAutoShow);

        var posted = JsonDocument.Parse(handler.Seen.Single(s => s.Request.Method == HttpMethod.Post).Body!).RootElement;
        Assert.Equal(("s-7", "free", "1.4.0"), (posted.GetProperty("surveyId").GetString(), posted.GetProperty("priceTier").GetString(), posted.GetProperty("appVersion").GetString()));
        // The posted installId is the one kept in the store under usagePing.installID.
        Assert.Equal(store.GetString("usagePing.installID"), posted.GetProperty("installId").GetString());
    }

    [Fact]
    public async Task FeedbackIsPostedAndAServerErrorIsReported()
    {
        var status = HttpStatusCode.OK;
        // The closure captures status, so changing the variable later changes the next reply.
        var handler = new RouteHandler((_, _) => RouteHandler.Status(status));
        var sender = new FeedbackSender(new InMemoryKeyValueStore(), "1.4.0", new HttpClient(handler), channel: "beta");

        // Message and contact are trimmed before posting, and the channel is sent as ch.
        await sender.SendAsync("  The overlay hides my minimap.  ", "  me@example.com ");
        var posted = JsonDocument.Parse(handler.Seen.Single().Body!).RootElement;
        Assert.Equal(("The overlay hides my minimap.", "me@example.com", "beta"),
            (posted.GetProperty("message").GetString(), posted.GetProperty("contact").GetString(), posted.GetProperty("ch").GetString()));

        // A whitespace-only message is refused with Empty; a 503 comes back as Server together
        // with its status code.
        var empty = await Assert.ThrowsAsync<FeedbackSender.SendException>(() => sender.SendAsync("   ", null));
        Assert.Equal(FeedbackSender.SendErrorKind.Empty, empty.Kind);
        status = HttpStatusCode.ServiceUnavailable;
        var server = await Assert.ThrowsAsync<FeedbackSender.SendException>(() => sender.SendAsync("hello", null));
        Assert.Equal((FeedbackSender.SendErrorKind.Server, 503), (server.Kind, server.StatusCode));
    }
}
