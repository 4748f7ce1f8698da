/*
 * Exercises the beta access controller against a scripted check-in service and a settable
 * millisecond clock. It covers code redemption, local rejection of malformed codes, revocation and
 * the outage grace period. The fake records each parsed request body, so tests can count what
 * actually left the client and inspect the credential and code that were sent.
 */
using System.Text;
using System.Text.Json;
using SelroTro.Domain.Beta;
using Xunit;

namespace LorleNia.Tests;

public class BetaAccessTests
{
    private sealed class Credential : IBetaCredentialStore
    {
        public string LoadOrCreateCredential() => "install-credential";
    }

    /// <summary>The check-in service: one valid code, a revoked one, and "needs a code" otherwise.</summary>
    private static BetaTransport Service(List<JsonElement> requests, Func<bool>? offline = null) => (uri, body, ct) =>
    {
        if (offline?.Invoke() == true) throw new HttpRequestException("offline");
        // Clone copies the element out of the parsed document so it can be kept in the list and
        // read after the call returns.
        var request = JsonDocument.Parse(body).RootElement.Clone();
        lock (requests) requests.Add(request);
        var code = request.TryGetProperty("code", out var c) ? c.GetString() : null;
        var answer = code switch
        {
            "ABCDEF12" => """{"status":"active","activatedAt":1000,"expiresAt":605800,"serverNow":2000}""",
            "REVOKED1" => """{"status":"denied","reason":"revoked"}""",
            null => """{"status":"denied","reason":"needsCode"}""",
            _ => """{"status":"denied","reason":"invalidCode"}""",
        };
        // Only REVOKED1 gets HTTP 403; every other answer, denials included, is a 200.
        return Task.FromResult(new BetaTransportReply(code == "REVOKED1" ? 403 : 200, Encoding.UTF8.GetBytes(answer)));
    };

    private static BetaAccessController Controller(BetaTransport transport, Func<long> now) =>
        new(new BetaCheckInClient(transport, new Uri("https://beta.example/check-in")), new Credential(), now, schedulesTimers: false);

    [Fact]
    public async Task ACodeGrantsTheWeekAndAWrongOneIsRefused()
    {
        var requests = new List<JsonElement>();
        long now = 0;
        using var beta = Controller(Service(requests), () => now);

        await beta.StartAsync();
        Assert.Equal((false, BetaInactiveReason.NeedsCode), (beta.Status.Active, beta.Status.Reason));

        Assert.False(await beta.RedeemAsync("wrong-code-9"));
        Assert.Equal(BetaInactiveReason.InvalidCode, beta.Status.Reason);

        // The padded, hyphenated lower-case code reaches the service as ABCDEF12, as the request
        // check below confirms.
        Assert.True(await beta.RedeemAsync(" abcd-ef12 "));
        Assert.True(beta.IsActive);
        Assert.Equal(605800, beta.Status.ExpiresAt);
        Assert.Equal(("install-credential", "ABCDEF12"),
            (requests[^1].GetProperty("credential").GetString(), requests[^1].GetProperty("code").GetString()));

        // The lease runs out the server's remaining time on the local clock (603 800 s).
        now = 603_800_000;
        Assert.False(beta.IsActive);
    }

    [Fact]
    public async Task MalformedCodesNeverLeaveAndRevocationIsFinal()
    {
        var requests = new List<JsonElement>();
        using var beta = Controller(Service(requests), () => 0);

        // ab! fails normalization, so nothing is sent and the request list stays empty.
        Assert.False(await beta.RedeemAsync("ab!"));
        Assert.Empty(requests);
        Assert.False(BetaCheckInClient.TryNormalizeCode("abc", out _));

        Assert.False(await beta.RedeemAsync("REVOKED1"));
        Assert.Equal(BetaInactiveReason.Revoked, beta.Status.Reason);
        // After revocation even the valid code is refused without a request, so the list still
        // holds only the REVOKED1 call.
        Assert.False(await beta.RedeemAsync("ABCDEF12"));
        Assert.Single(requests);
    }

    [Fact]
    public async Task AnOutageKeepsTheGrantForTheGraceWindowOnly()
    {
        var offline = false;
        long now = 0;
        using var beta = Controller(Service([], () => offline), () => now);
        Assert.True(await beta.RedeemAsync("ABCDEF12"));

        offline = true;
        now = 60_000;
        // While offline the check fails, but the earlier grant stays active and is flagged as in
        // outage.
        Assert.False(await beta.CheckAgainAsync());
        Assert.Equal((true, true), (beta.Status.Active, beta.Status.InOutage));
        // The clock reads milliseconds, so the grace constant is multiplied by 1000; once the
        // clock reaches that point, access has ended.
        now = BetaAccessController.OutageGraceSeconds * 1000;
        Assert.False(beta.IsActive);
    }
}
