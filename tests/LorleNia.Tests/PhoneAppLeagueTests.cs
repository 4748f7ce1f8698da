/*
 * Exercises the phone's League client in two parts. Decoding a champion-select session turns raw
 * JSON into a state with the local player's action, cells, bans and timer. The HTTP wrapper only
 * forwards requests whose method and endpoint pair is allowed. A recording handler stands in for
 * the client, so each test can count the requests that actually went out.
 */
using System.Net;
using System.Text;
using LorleNia.Windows.Phone.League;
using SelroTro.Domain.League;
using SelroTro.Domain.Phone.Host;
using Xunit;

namespace LorleNia.Tests;

/// <summary>The phone's League client: champion-select decoding and the request allow-list.</summary>
public sealed class PhoneAppLeagueTests
{
    /// <summary>
    /// Local cell 1 holds the in-progress pick with action 7. Cell 6 is on the rival team and
    /// carries a pick intent and spells that the decoder must drop. The ally ban list includes a
    /// zero, and the timer is stamped at client time 1000.
    /// </summary>
    private const string Session = """
    {
      "gameId": 4242, "localPlayerCellId": 1, "isSpectating": false,
      "actions": [[
        { "id": 7, "actorCellId": 1, "championId": 0, "completed": false, "isInProgress": true, "isAllyAction": true, "type": "pick" },
        { "id": 8, "actorCellId": 6, "championId": 0, "completed": false, "isInProgress": false, "type": "ban" },
        { "id": 9, "actorCellId": 6, "championId": 0, "completed": false, "isInProgress": false, "type": "ten_bans_reveal" }
      ]],
      "myTeam": [
        { "cellId": 0, "championId": 157, "assignedPosition": "MIDDLE", "spell1Id": 4, "spell2Id": 14 },
        { "cellId": 1, "championId": 0, "championPickIntent": 103, "assignedPosition": "TOP", "spell1Id": 4, "spell2Id": 12 }
      ],
      "theirTeam": [
        { "cellId": 6, "championId": 0, "championPickIntent": 55, "spell1Id": 4, "spell2Id": 7 }
      ],
      "bans": { "myTeamBans": [0, 11], "theirTeamBans": [] },
      "timer": { "phase": "BAN_PICK", "adjustedTimeLeftInPhase": 20000, "totalTimeInPhase": 30000, "isInfinite": false, "internalNowInEpochMs": 1000 }
    }
    """;

    [Fact]
    public void Champ_select_session_decodes_own_action_and_hides_the_rival_team()
    {
        // The same empty set is passed for both set parameters, so neither adds anything to the
        // decoded state.
        var none = new HashSet<long>();
        var state = PhoneLcuDecoding.ChampSelect(Encoding.UTF8.GetBytes(Session), 420, 4242, none, none, readWallMs: 4000);

        Assert.Equal(4242, state.GameID);
        // Action 7 is chosen because its actorCellId equals localPlayerCellId (1) and its
        // isInProgress flag is true.
        Assert.Equal(7, state.OwnInProgressAction?.Id);
        Assert.Equal(ClientActionKind.Pick, state.OwnInProgressAction?.Kind);
        // The session's "TOP" comes back lowercased.
        Assert.Equal("top", state.LocalCell?.AssignedPosition);
        // The rival's intent and spells never leave the decoder.
        var rival = state.Cells.Single(c => c.CellID == 6);
        // Cell 6 sent pickIntent 55 and spells 4 and 7, yet it reads back as 0 and null.
        Assert.Equal(0, rival.PickIntentChampionID);
        Assert.Null(rival.Spell1ID);
        // An unknown action type is kept as Other.
        Assert.Equal(ClientActionKind.Other, state.Actions.Single(a => a.Id == 9).Kind);
        // myTeamBans is [0, 11]; the zero entry is dropped and only 11 remains.
        Assert.Equal([11L], state.AllyBans);
        // 20 s left at the client's stamp (1000), read 3 s later.
        Assert.Equal(17000, state.RemainingMs);

        // A session for another game than the gameflow names is refused.
        Assert.Throws<PhoneLcuDecodeException>(() =>
            PhoneLcuDecoding.ChampSelect(Encoding.UTF8.GetBytes(Session), 420, 4243, none, none, readWallMs: null));
    }

    [Fact]
    public async Task Requests_off_the_allow_list_never_reach_the_client()
    {
        var handler = new RecordingHandler();
        // The handler is injected in place of the network, so every request the wrapper sends
        // lands in handler.Paths.
        using var http = new PhoneLcuHttp(ClientCredentials.FromLockfile("LeagueClient:1:50123:secret:https"), handler, PhoneLcuTimeouts.Default);

        var session = await http.GetAsync(PhoneLcuEndpoint.ChampSelectSession, CancellationToken.None);
        Assert.Equal(200, Assert.IsType<PhoneLcuResponse.Status>(session).Code);
        // Exactly one request went out, and its path is the session endpoint.
        Assert.Equal("/lol-champ-select/v1/session", handler.Paths.Single());

        // The accept endpoint is POST only; a GET to it is refused locally.
        var refused = await http.GetAsync(PhoneLcuEndpoint.ReadyCheckAccept, CancellationToken.None);
        Assert.IsType<PhoneLcuResponse.Failed>(refused);
        // The count is still one, so the refused GET never reached the handler.
        Assert.Single(handler.Paths);

        // ChampSelectAction returns a nullable endpoint, hence the .Value. A PATCH to an action is
        // allowed, while a POST to a perk page and a request with an unknown method are not.
        Assert.True(PhoneLcuEndpoint.IsAllowed(PhoneLcuMethod.Patch, PhoneLcuEndpoint.ChampSelectAction(7)!.Value));
        Assert.False(PhoneLcuEndpoint.IsAllowed(PhoneLcuMethod.Post, PhoneLcuEndpoint.PerkPage(5)!.Value));
        Assert.False(PhoneLcuEndpoint.IsAllowed(PhoneLcuMethod.Unknown, PhoneLcuEndpoint.GameflowPhase));
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        public List<string> Paths { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Whatever the path, each request gets 200 with the session JSON, so only the recorded
            // paths tell requests apart.
            Paths.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes(Session)) });
        }
    }
}
