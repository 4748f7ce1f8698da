/*
 * Drives the account controller end to end against an in-memory fake of the phone account service:
 * sign-in by emailed code, entitlement checks that gate phone access, token refresh, and a request
 * that never leaves. The fake transport routes by how the request path ends. The memory storage
 * holds whatever session bytes the controller writes. The controller factory supplies a ticking
 * clock, a delay that only ends on cancellation and a browser that never opens. Each test builds
 * its own service, so counters and flags do not carry between tests.
 */
using System.Text;
using System.Text.Json;
using SelroTro.Domain.Account;
using Xunit;

namespace LorleNia.Tests;

public class AccountTests
{
    /// <summary>
    /// Answers like the phone account service. The entitlement answer is "not subscribed" until the
    /// test itself sets <see cref="Subscribed"/>.
    /// </summary>
    private sealed class AccountService : IRcHttpTransport
    {
        /// <summary>
        /// The tests compare against these constants: FlowId against the pending flow, AccountId
        /// inside every entitlement answer.
        /// </summary>
        public const string AccountId = "rcp_12345678-1234-1234-1234-123456789abc";
        public const string FlowId = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";
        /// <summary>
        /// These are public fields so a test can change the fake's behaviour part way through;
        /// Offline makes every call throw before any route is matched.
        /// </summary>
        public bool Subscribed;
        public bool Offline;
        /// <summary>
        /// Server clock in seconds; the subscribed answer's validUntil and paidThrough are set one
        /// hour and one day after it.
        /// </summary>
        public long ServerNow = 1_800_000_000;
        /// <summary>
        /// Each refresh_token grant appends the token it spent, so a test can check which stored
        /// token the controller sent.
        /// </summary>
        public readonly List<string> RefreshTokensSeen = [];
        /// <summary>
        /// Counts token grants that succeed: sign-in issues access1 and refresh-token-1, and the
        /// next grant issues access2 and refresh-token-2.
        /// </summary>
        private int _issued;

        public Task<RcHttpResponse> SendAsync(RcHttpRequest request, CancellationToken cancellationToken)
        {
            // NotSent is thrown before any routing, and the controller is expected to report it as
            // offline.
            if (Offline) throw new RcTransportException(RcDelivery.NotSent);
            // A request with no body leaves body as a default JsonElement; only the token route
            // reads from it, so a bodiless token request would throw here.
            var body = request.Body is { Length: > 0 } b ? JsonDocument.Parse(b).RootElement : default;
            var path = request.Url.AbsolutePath;
            if (path.EndsWith("/start", StringComparison.Ordinal))
                return Reply(request, 202, new { flow_id = FlowId, expires_in = 600, resend_after = 30 });
            if (path.EndsWith("/token", StringComparison.Ordinal))
            {
                var grant = body.GetProperty("grant_type").GetString();
                // Any email_code other than 123456 gets a 400 invalid_code and no tokens; since
                // the test's 123-456 then signs in, the hyphen must be removed before sending.
                if (grant == "email_code" && body.GetProperty("code").GetString() != "123456")
                    return Reply(request, 400, new { error = "invalid_code", attempts_left = 4 });
                if (grant == "refresh_token")
                    RefreshTokensSeen.Add(body.GetProperty("refresh_token").GetString()!);
                _issued++;
                return Reply(request, 200, new
                {
                    access_token = $"head.access{_issued}.sig",
                    token_type = "Bearer",
                    expires_in = 900,
                    refresh_token = $"refresh-token-{_issued}-" + new string('r', 32),
                    account = new { id = AccountId, email = "player@example.com" },
                });
            }
            if (path.EndsWith("/entitlement", StringComparison.Ordinal))
            {
                // Subscribed gives an active lease of 120 s that is valid for an hour; otherwise
                // state is none and canSubscribe is true.
                return Subscribed
                    ? Reply(request, 200, Entitlement("active", 120, ServerNow + 3_600, "active", ServerNow + 86_400, false))
                    : Reply(request, 200, Entitlement("none", 0, null, "none", null, true));
            }
            return Reply(request, 404, new { error = "not_found" });
        }

        /// <summary>
        /// canManage is always the opposite of canSubscribe, and accessSource follows the state.
        /// </summary>
        private object Entitlement(string state, long lease, long? validUntil, string status, long? paidThrough,
            bool canSubscribe) => new Dictionary<string, object?>
        {
            ["version"] = 2,
            ["purpose"] = "phone_subscription",
            ["paymentEnvironment"] = "test",
            ["accountId"] = AccountId,
            ["serverNow"] = ServerNow,
            ["subscription"] = new { status, paidThrough, cancelAtPeriodEnd = false },
            ["phoneAccess"] = new { state, leaseSeconds = lease, validUntil },
            ["canSubscribe"] = canSubscribe,
            ["canManage"] = !canSubscribe,
            ["accessSource"] = state == "active" ? "subscription" : "none",
        };

        private static Task<RcHttpResponse> Reply(RcHttpRequest request, int status, object body) =>
            Task.FromResult(new RcHttpResponse(request.Url, status, "application/json", null,
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body))));
    }

    private sealed class MemoryStorage : IRcSessionStorage
    {
        public byte[]? Value;
        public byte[]? Read() => Value;
        public void Write(byte[] data) => Value = data;
        public bool Delete() { Value = null; return true; }
    }

    private sealed class NoBrowser : IRcBrowser
    {
        public bool Open(Uri url) => false;
    }

    private sealed class WaitForever : IRcDelay
    {
        public Task DelayAsync(long milliseconds, CancellationToken cancellationToken) =>
            Task.Delay(Timeout.Infinite, cancellationToken);
    }

    /// <summary>
    /// The clock starts at 1 000 000 and returns a value 10 higher on each read, so successive
    /// reads always increase.
    /// </summary>
    private static RcAccountController Controller(AccountService service, MemoryStorage? storage = null)
    {
        long now = 1_000_000;
        return new RcAccountController(RcAccountConfig.Phone, service, storage ?? new MemoryStorage(),
            new RcMemoryRestoreGate(), () => now += 10, new WaitForever(), new NoBrowser(), () => true,
            phoneAccessLease: false);
    }

    [Fact]
    public async Task EmailSignInGrantsPhoneAccessOnlyWithASubscription()
    {
        var service = new AccountService();
        var storage = new MemoryStorage();
        using var account = Controller(service, storage);

        await account.BeginSignInAsync(" Player@Example.com ");
        Assert.Equal(AccountService.FlowId, account.Snapshot.PendingFlow?.FlowId);

        // A wrong code must leave the session signed out and raise a WrongCode notice rather than
        // throw.
        await account.SubmitAsync("000000");
        Assert.Equal(RcSignInNoticeKind.WrongCode, account.Snapshot.SignInNotice?.Kind);
        Assert.Equal(RcSessionKind.SignedOut, account.Snapshot.Session.Kind);

        await account.SubmitAsync("123-456");
        Assert.Equal(RcSessionKind.SignedIn, account.Snapshot.Session.Kind);
        // Signing in writes the session to storage.
        Assert.NotNull(storage.Value);

        // Signed in but not subscribed: the phone stays locked.
        await account.RefreshEntitlementAsync();
        Assert.Equal(RcPhoneLockReason.NotSubscribed, account.CurrentPhoneAccess().LockReason);

        service.Subscribed = true;
        await account.RefreshEntitlementAsync();
        var granted = Assert.IsType<RcPhoneAccess.Granted>(account.CurrentPhoneAccess());
        Assert.Equal(RcPhoneAccessSource.Subscription, granted.Source);

        // A forced refresh spends the stored refresh token and hands out the rotated access token.
        var refreshed = await account.ValidAccessTokenAsync(forceRefresh: true);
        // This is the second token grant, so the counter reads 2; the only refresh token seen is
        // the one issued at sign-in.
        Assert.Equal("head.access2.sig", refreshed);
        Assert.Equal("refresh-token-1-" + new string('r', 32), Assert.Single(service.RefreshTokensSeen));
    }

    [Fact]
    public async Task UnsentStartReportsOffline()
    {
        using var account = Controller(new AccountService { Offline = true });

        // With the transport offline the start call never gets its 202, so no pending flow is
        // recorded.
        await account.BeginSignInAsync("player@example.com");

        Assert.Null(account.Snapshot.PendingFlow);
        Assert.Equal(RcSignInNoticeKind.Offline, account.Snapshot.SignInNotice?.Kind);
    }
}
