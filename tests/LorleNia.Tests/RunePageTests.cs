/*
 * An in-memory rune-page client serves the summoner, inventory, styles, disabled-perks and page
 * endpoints, and it can create, update and select pages. The tests build an LcuRuneWriter from
 * three pieces: an availability check, this client, and a file-backed store in a temp folder that
 * records which page the writer owns. Previewing issues a ticket, and applying a recommendation
 * with it creates or updates the owned page. The availability tests show how the disabledVersions
 * list and a failed status request decide the result, and that a disabled version stops the writer
 * at preview.
 */
using System.Net;
using System.Text.Json.Nodes;
using SelroTro.Domain.Availability;
using SelroTro.Domain.PublicActions;
using Xunit;

namespace LorleNia.Tests;

/// <summary>The League client's rune-page endpoints, kept in memory.</summary>
internal sealed class FakeRuneClient : IRuneLcuTransport
{
    /// <summary>
    /// Page 10 is an editable page the user already has. It starts as the current page, and the
    /// writer must never change it.
    /// </summary>
    public Dictionary<int, JsonObject> Pages { get; } = new()
    {
        [10] = Page(10, "My page", 8100, 8200, [8112, 8126, 8138, 8135, 8226, 8237, 5008, 5008, 5001]),
    };
    public int CurrentPage { get; private set; } = 10;
    /// <summary>
    /// Created pages get ids from 100 upward, so they never collide with page 10.
    /// </summary>
    private int _nextId = 100;

    /// <summary>
    /// There are three styles, each with four slots of perk ids. The writer resolves a
    /// recommendation's styles by finding which style lists its perks.
    /// </summary>
    private const string Styles = """
    [{"id":8000,"slots":[{"perks":[8005,8008,8021,8010]},{"perks":[9101,9111,8009]},{"perks":[9104,9105,9103]},{"perks":[8014,8017,8299]}]},
     {"id":8100,"slots":[{"perks":[8112,8128,9923]},{"perks":[8126,8139,8143]},{"perks":[8136,8120,8138]},{"perks":[8135,8105,8106]}]},
     {"id":8300,"slots":[{"perks":[8351,8360,8369]},{"perks":[8306,8304,8321]},{"perks":[8313,8352,8345]},{"perks":[8347,8410,8316]}]}]
    """;

    private static JsonObject Page(int id, string name, int primary, int sub, int[] perks) => new()
    {
        ["id"] = id, ["name"] = name, ["isEditable"] = true, ["isTemporary"] = false, ["isValid"] = true,
        ["primaryStyleId"] = primary, ["subStyleId"] = sub, ["selectedPerkIds"] = new JsonArray(perks.Select(p => (JsonNode)p).ToArray()),
    };

    public Task<bool> DiscoverAsync(CancellationToken ct) => Task.FromResult(true);

    public Task<RuneLcuReply> SendAsync(RuneLcuRequest r, CancellationToken ct)
    {
        const string pages = "/lol-perks/v1/pages";
        RuneLcuReply Ok(JsonNode node) => new(200, node.ToJsonString());
        // Requests are matched on method and path. A path with a numeric suffix under the pages
        // route addresses one page, and anything unmatched gets a 404.
        var reply = (r.Method, r.Path) switch
        {
            ("GET", "/lol-summoner/v1/current-summoner") => new RuneLcuReply(200, """{"puuid":"player-1"}"""),
            ("GET", "/lol-perks/v1/inventory") => new RuneLcuReply(200, """{"canAddCustomPage":true,"isCustomPageCreationUnlocked":true}"""),
            ("GET", "/lol-perks/v1/styles") => new RuneLcuReply(200, Styles),
            ("GET", "/lol-perks/v1/perks/disabled") => new RuneLcuReply(200, "[]"),
            ("GET", pages) => Ok(new JsonArray(Pages.Values.Select(p => p.DeepClone()).ToArray())),
            ("GET", "/lol-perks/v1/currentpage") => Ok(Pages[CurrentPage].DeepClone()),
            ("GET", var p) when p.StartsWith(pages + "/") => Ok(Pages[int.Parse(p[(pages.Length + 1)..])].DeepClone()),
            ("POST", pages) => Create(JsonNode.Parse(r.JsonBody)!.AsObject()),
            ("PUT", "/lol-perks/v1/currentpage") => Select(int.Parse(r.JsonBody)),
            ("PUT", var p) when p.StartsWith(pages + "/") => Update(int.Parse(p[(pages.Length + 1)..]), JsonNode.Parse(r.JsonBody)!.AsObject()),
            _ => new RuneLcuReply(404, """{"message":"not found"}"""),
        };
        return Task.FromResult(reply);
    }

    /// <summary>
    /// An id is reserved and a blank page is stored under it, then Update fills the four writable
    /// fields from the body.
    /// </summary>
    private RuneLcuReply Create(JsonObject body)
    {
        var id = _nextId++;
        Pages[id] = Page(id, "", 0, 0, []);
        return Update(id, body);
    }

    private RuneLcuReply Update(int id, JsonObject body)
    {
        // Only these four fields are copied. isEditable, isTemporary and isValid keep the values
        // Page set.
        foreach (var field in new[] { "name", "primaryStyleId", "subStyleId", "selectedPerkIds" })
            Pages[id][field] = body[field]!.DeepClone();
        return new RuneLcuReply(200, Pages[id].ToJsonString());
    }

    private RuneLcuReply Select(int id)
    {
        CurrentPage = id;
        // Selecting a page answers 204 with an empty body.
        return new RuneLcuReply(204, "");
    }
}

public class RunePageTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh temporary directory for the ownership file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("rune-store").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The returned transport ignores its argument and always answers with the given JSON.
    /// </summary>
    private static AppAvailability.Transport Status(string json) =>
        _ => Task.FromResult(RouteHandler.Json(json));

    /// <summary>
    /// The writer checks availability for app version "1.4.0". Its ownership file lives in _dir, so
    /// two writers built in one test share what the first one recorded.
    /// </summary>
    private LcuRuneWriter Writer(FakeRuneClient client, string statusJson) => new(
        ct => AppAvailability.CheckStrictAsync(Status(statusJson), "1.4.0"),
        client,
        new FileRunePageOwnershipStore(Path.Combine(_dir, "ownership.json")));

    /// <summary>
    /// This context check always reports that the draft has not changed.
    /// </summary>
    private static readonly LcuRuneWriter.ContextValidity SameDraft = () => Task.FromResult(true);

    [Fact]
    public async Task CreatesTheOwnedPageThenUpdatesIt()
    {
        var client = new FakeRuneClient();
        var writer = Writer(client, """{"disabled":false}""");
        // 8008, 9111, 9104 and 8014 all appear in style 8000's slots, while 8304 and 8345 appear
        // in style 8300's. That is where the expected 8000 primary and 8300 secondary come from.
        var tempo = new RuneRecommendation([8008, 9111, 9104, 8014], [8304, 8345], [5008, 5008, 5011]);

        var first = Assert.IsType<RuneApplyPreview.Create>(await writer.PreviewAsync(modeConfirmed: true));
        var created = Assert.IsType<RuneApplyOutcome.Created>(await writer.ApplyAsync(tempo, true, first.Ticket, SameDraft));
        var page = client.Pages[created.PageId];
        Assert.Equal((LcuRuneWriter.PageName, 8000, 8300), ((string)page["name"]!, (int)page["primaryStyleId"]!, (int)page["subStyleId"]!));
        Assert.Equal(created.PageId, client.CurrentPage);

        // A second writer over the same store finds the page it owns and updates it in place.
        var conqueror = new RuneRecommendation([8010, 9111, 9104, 8299], [8139, 8135], [5008, 5008, 5011]);
        // This writer is new but reads the same ownership file, so its preview offers Update
        // instead of Create.
        writer = Writer(client, """{"disabled":false}""");
        var second = Assert.IsType<RuneApplyPreview.Update>(await writer.PreviewAsync(modeConfirmed: true));
        Assert.Equal(new RuneApplyOutcome.Updated(created.PageId), await writer.ApplyAsync(conqueror, true, second.Ticket, SameDraft));
        Assert.Equal(2, client.Pages.Count);
        // 8139 and 8135 both sit under style 8100, so the secondary style changes from 8300 to
        // 8100.
        Assert.Equal(8100, (int)client.Pages[created.PageId]["subStyleId"]!);
        // The user's own page 10 keeps its name.
        Assert.Equal("My page", (string)client.Pages[10]["name"]!);
    }

    [Fact]
    public async Task RefusesRunesNoStyleOffersAndASpentTicket()
    {
        var client = new FakeRuneClient();
        var writer = Writer(client, """{"disabled":false}""");
        var ticket = Assert.IsType<RuneApplyPreview.Create>(await writer.PreviewAsync(true)).Ticket;
        // 8126 sits in style 8100 while the other primary perks sit in 8000, so no single primary
        // style matches.
        var mixed = new RuneRecommendation([8008, 8126, 9104, 8014], [8304, 8345], [5008, 5008, 5011]);
        Assert.Equal(new RuneApplyOutcome.Refused(RuneRefusalReason.StyleIdUnresolved), await writer.ApplyAsync(mixed, true, ticket, SameDraft));

        // The refused apply created no page.
        Assert.Single(client.Pages);

        // The refusal came before the ticket was spent; the apply that uses it spends it.
        var tempo = new RuneRecommendation([8008, 9111, 9104, 8014], [8304, 8345], [5008, 5008, 5011]);
        Assert.IsType<RuneApplyOutcome.Created>(await writer.ApplyAsync(tempo, true, ticket, SameDraft));
        // Reusing a ticket that has already been spent is refused as stale.
        Assert.Equal(new RuneApplyOutcome.Refused(RuneRefusalReason.ConfirmationStale), await writer.ApplyAsync(tempo, true, ticket, SameDraft));
    }

    [Fact]
    public async Task AvailabilityRefusesADisabledVersion()
    {
        // "1.4.0" is in the disabledVersions list, so the check reports StrictDisabled.
        var status = await AppAvailability.CheckStrictAsync(Status("""{"disabledVersions":["1.3.9","1.4.0"],"title":"Update"}"""), "1.4.0");
        Assert.IsType<AppAvailability.StrictStatus.StrictDisabled>(status);
        Assert.IsType<AppAvailability.StrictStatus.StrictAvailable>(
            await AppAvailability.CheckStrictAsync(Status("""{"disabledVersions":["1.3.9"]}"""), "1.4.0"));
        // A 502 from the status request becomes StrictCheckFailed, not StrictAvailable.
        Assert.IsType<AppAvailability.StrictStatus.StrictCheckFailed>(
            await AppAvailability.CheckStrictAsync(_ => Task.FromResult(RouteHandler.Status(HttpStatusCode.BadGateway)), "1.4.0"));

        var client = new FakeRuneClient();
        var writer = Writer(client, """{"disabledVersions":["1.4.0"]}""");
        // A disabled version is refused at preview, before any ticket is issued.
        Assert.Equal(new RuneApplyPreview.Refused(RuneRefusalReason.AppDisabled), await writer.PreviewAsync(true));
    }
}
