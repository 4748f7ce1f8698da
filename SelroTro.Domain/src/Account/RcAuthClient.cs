/*
 * Checks and normalizes sign-in inputs (email, six-digit code, random ids, tokens) and builds POST
 * requests for the start, token and revoke endpoints, each with an alphabetically keyed JSON body
 * and a size cap. It sends them through the injected transport and turns replies into typed
 * results. Each network method follows one path: build the request (null means InvalidRequest,
 * with no I/O), send it through RcTransportCall, which returns either a reply or a delivery state,
 * then interpret the reply in static, transport-free methods. Revoke reports only a bool.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SelroTro.Domain.Account;

// The authentication client. It owns the frozen recipes' HTTP details; the UI
// only decides to sign in and what to do with the outcome.
public sealed class RcAuthClient
{
    /// <summary>
    /// Shared length for flow ids, link tokens and the PKCE challenge sent by StartRequest.
    /// </summary>
    public const int RandomIdLength = 43;
    private readonly IRcHttpTransport _transport;

    public RcAuthClient(RcAccountConfig config, IRcHttpTransport transport)
    {
        Config = config ?? throw new ArgumentNullException(nameof(config));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public RcAccountConfig Config { get; }

    // Normalized address, or null. Trims surrounding whitespace, lower-cases,
    // then checks the account-server rules: 3..254 UTF-8 bytes, no display
    // name, no header injection, an addr-spec with exactly one @, and a domain
    // that has a dot and no empty, leading or trailing label.
    public static string NormalizedEmail(string raw)
    {
        if (raw is null) return null;
        var trimmed = raw.Trim();
        // An input that is empty after trimming is rejected here; the loop below then rejects any
        // non-ASCII character, so the byte count equals the character count for anything returned.
        if (trimmed.Length == 0 || RcValues.Utf8Length(trimmed) > 254) return null;
        foreach (var c in trimmed)
        {
            if (c < '!' || c > '~') return null; // no control/space/non-ASCII
            if ("\"(),:;<>[\\]".IndexOf(c) >= 0) return null; // no atom-specials
        }
        var lowered = trimmed.ToLowerInvariant();
        var parts = lowered.Split('@');
        if (parts.Length != 2) return null;
        var local = parts[0];
        var domain = parts[1];
        if (local.Length < 1 || local.Length > 64) return null;
        if (domain.IndexOf('.') < 0 || domain.StartsWith('.') || domain.EndsWith('.')
            || domain.Contains("..", StringComparison.Ordinal))
            return null;
        return lowered;
    }

    // Six ASCII digits with omitted display separators (space or hyphen) only.
    public static string NormalizedCode(string raw)
    {
        if (raw is null) return null;
        var digits = new System.Text.StringBuilder();
        foreach (var c in raw)
        {
            // Separators may appear anywhere, so "12 34-56" and " 123-456 " both yield "123456".
            if (char.IsWhiteSpace(c) || c == '-') continue;
            // Any other character, such as a letter, rejects the whole input rather than being
            // skipped.
            if (c < '0' || c > '9') return null;
            if (digits.Length == 6) return null; // 7 digits -> invalid
            digits.Append(c);
        }
        // Fewer than six digits, including an empty or all-separator input, gives null.
        return digits.Length == 6 ? digits.ToString() : null;
    }

    // 43 unpadded url-safe base64 characters (32 bytes of randomness).
    public static bool IsRandomId(string value) =>
        value is not null && RcValues.IsBase64Url(value, RandomIdLength, RandomIdLength);

    /// <summary>
    /// Length is counted in characters: 32 to 1024 of the url-safe base64 alphabet or '.'.
    /// </summary>
    public static bool IsRefreshToken(string value) =>
        value is { Length: >= 32 and <= 1024 } && Chars(value, c => RcValues.IsBase64UrlChar(c) || c == '.');

    public static bool IsAccessToken(string value)
    {
        // The whole token is capped at 4096 UTF-8 bytes before it is split.
        if (value is null || RcValues.Utf8Length(value) > 4096) return false;
        var parts = value.Split('.');
        // Exactly three dot-separated segments are required, and each must be non-empty, so "a.b"
        // and "a..c" both fail.
        if (parts.Length != 3) return false;
        foreach (var part in parts)
            if (!RcValues.IsBase64Url(part, 1, 4096)) return false;
        return true;
    }

    /// <summary>
    /// 1 to 128 printable ASCII characters; spaces and control characters are excluded.
    /// </summary>
    public static bool IsAccountId(string value) =>
        value is { Length: >= 1 and <= 128 } && Chars(value, c => c is >= '!' and <= '~');

    private static bool Chars(string value, Func<char, bool> test)
    {
        foreach (var c in value)
            if (!test(c)) return false;
        return true;
    }

    // ---- Request construction (pure) ----

    internal RcHttpRequest StartRequest(string email, string challenge)
    {
        // The normalized, lower-cased email is what gets sent, not the raw input.
        var normalized = NormalizedEmail(email);
        if (normalized is null || challenge is null
            || !RcValues.IsBase64Url(challenge, RandomIdLength, RandomIdLength))
            return null;
        // Keys are passed in alphabetical order; Bounded can still turn the request into null if
        // the body is too large.
        return Bounded(new RcHttpRequest(
            RcHttpMethod.Post,
            Config.StartUrl,
            null,
            RcJson.SortedStringObject(
                ("client_id", "rc-mac-phone"),
                ("code_challenge", challenge),
                ("code_challenge_method", "S256"),
                ("email", normalized))));
    }

    /// <summary>
    /// Each grant shape is checked against its own rules; any failed check or unknown subtype
    /// yields null, which RedeemAsync reports as InvalidRequest.
    /// </summary>
    internal RcHttpRequest TokenRequest(RcGrant grant)
    {
        byte[] body;
        if (grant is RcGrant.EmailCode code)
        {
            // The body carries the separator-free six digits, so "123 456" is sent as "123456".
            var normalized = NormalizedCode(code.Code);
            if (!IsRandomId(code.FlowId) || normalized is null || !RcPkce.IsValidVerifier(code.Verifier))
                return null;
            body = RcJson.SortedStringObject(
                ("code", normalized),
                ("code_verifier", code.Verifier),
                ("flow_id", code.FlowId),
                ("grant_type", "email_code"));
        }
        else if (grant is RcGrant.EmailLink link)
        {
            if (!IsRandomId(link.FlowId) || !IsRandomId(link.LinkToken)
                || !RcPkce.IsValidVerifier(link.Verifier))
                return null;
            body = RcJson.SortedStringObject(
                ("code_verifier", link.Verifier),
                ("flow_id", link.FlowId),
                ("grant_type", "email_link"),
                ("link_token", link.LinkToken));
        }
        else if (grant is RcGrant.Refresh refresh)
        {
            if (!IsRefreshToken(refresh.RefreshToken)) return null;
            body = RcJson.SortedStringObject(
                ("grant_type", "refresh_token"),
                ("refresh_token", refresh.RefreshToken));
        }
        else return null;
        return Bounded(new RcHttpRequest(RcHttpMethod.Post, Config.TokenUrl, null, body));
    }

    internal RcHttpRequest RevokeRequest(string refreshToken)
    {
        if (!IsRefreshToken(refreshToken)) return null;
        return Bounded(new RcHttpRequest(
            RcHttpMethod.Post,
            Config.RevokeUrl,
            null,
            RcJson.SortedStringObject(("refresh_token", refreshToken))));
    }

    /// <summary>
    /// A null body counts as zero bytes; a body over MaxRequestBytes gives null, and callers treat
    /// that exactly like invalid input.
    /// </summary>
    private static RcHttpRequest Bounded(RcHttpRequest request) =>
        (request.Body?.Length ?? 0) <= RcAccountHttp.MaxRequestBytes ? request : null;

    // ---- Network operations ----

    public async Task<RcAuthResult<RcStartedFlow>> StartAsync(
        string email, string challenge, CancellationToken cancellationToken = default)
    {
        // Invalid input fails here, before anything reaches the transport.
        var request = StartRequest(email, challenge);
        if (request is null)
            return RcAuthResult<RcStartedFlow>.Failed(
                new RcAuthFailure(RcAuthFailureKind.InvalidRequest));
        var (reply, delivery) = await RcTransportCall.SendAsync(_transport, request, cancellationToken)
            .ConfigureAwait(false);
        // A delivery state means no reply came back, so only the transport outcome is reported.
        if (delivery is { } d) return RcAuthResult<RcStartedFlow>.Failed(TransportFailure(d));
        return InterpretStart(reply);
    }

    public async Task<RcAuthResult<RcTokenGrant>> RedeemAsync(
        RcGrant grant, CancellationToken cancellationToken = default)
    {
        var request = grant is null ? null : TokenRequest(grant);
        if (request is null)
            return RcAuthResult<RcTokenGrant>.Failed(
                new RcAuthFailure(RcAuthFailureKind.InvalidRequest));
        var (reply, delivery) = await RcTransportCall.SendAsync(_transport, request, cancellationToken)
            .ConfigureAwait(false);
        if (delivery is { } d) return RcAuthResult<RcTokenGrant>.Failed(TransportFailure(d));
        return InterpretToken(reply);
    }

    public async Task<bool> RevokeAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        var request = RevokeRequest(refreshToken);
        if (request is null) return false;
        var (reply, delivery) = await RcTransportCall.SendAsync(_transport, request, cancellationToken)
            .ConfigureAwait(false);
        // Returns true only for a 200 reply whose JSON object has "revoked": true. Transport
        // failures, other statuses and non-object bodies all collapse to false.
        if (delivery is not null || reply is null || reply.Status != 200
            || reply.Object is not { } obj)
            return false;
        return obj.TryGetProperty("revoked", out var value) && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Only NotSent is kept separate; every other delivery state, including Unknown, maps to
    /// Network.
    /// </summary>
    private static RcAuthFailure TransportFailure(RcDelivery delivery) =>
        new(delivery == RcDelivery.NotSent
            ? RcAuthFailureKind.NotSent
            : RcAuthFailureKind.Network);

    // ---- Pure interpretation ----

    internal static RcAuthResult<RcStartedFlow> InterpretStart(RcReply reply)
    {
        if (reply is null)
            return RcAuthResult<RcStartedFlow>.Failed(
                new RcAuthFailure(RcAuthFailureKind.MalformedResponse));
        // The start endpoint succeeds only with 202; any other status goes through the error-code
        // mapping in Failure.
        if (reply.Status != 202)
            return RcAuthResult<RcStartedFlow>.Failed(Failure(reply));
        string flowId;
        int expiresIn;
        int resendAfter;
        // All three fields must be present and valid. expires_in must be 1..3600 and resend_after
        // 0..3600, so a resend_after of 0 is accepted but an expires_in of 0 is not.
        if (reply.Object is not { } o
            || !RcJson.TryGetString(o, "flow_id", out flowId) || !IsRandomId(flowId)
            || !RcJson.TryGetStrictInt(o, "expires_in", out expiresIn)
            || expiresIn < 1
            || expiresIn > 3600
            || !RcJson.TryGetStrictInt(o, "resend_after", out resendAfter)
            || resendAfter < 0
            || resendAfter > 3600)
            return RcAuthResult<RcStartedFlow>.Failed(
                new RcAuthFailure(RcAuthFailureKind.MalformedResponse));
        return RcAuthResult<RcStartedFlow>.Success(new RcStartedFlow(flowId, expiresIn, resendAfter));
    }

    internal static RcAuthResult<RcTokenGrant> InterpretToken(RcReply reply)
    {
        if (reply is null)
            return RcAuthResult<RcTokenGrant>.Failed(
                new RcAuthFailure(RcAuthFailureKind.MalformedResponse));
        // Unlike start, the token endpoint succeeds only with 200.
        if (reply.Status != 200)
            return RcAuthResult<RcTokenGrant>.Failed(Failure(reply));
        string accessToken;
        string tokenType;
        int expiresIn;
        string refreshToken;
        if (reply.Object is not { } o
            || !RcJson.TryGetString(o, "access_token", out accessToken) || !IsAccessToken(accessToken)
            || !RcJson.TryGetString(o, "token_type", out tokenType) || tokenType != "Bearer"
            || !RcJson.TryGetStrictInt(o, "expires_in", out expiresIn)
            || expiresIn < 1
            || expiresIn > 900
            || !RcJson.TryGetString(o, "refresh_token", out refreshToken)
            || !IsRefreshToken(refreshToken)
            || !o.TryGetProperty("account", out var account)
            || account.ValueKind != JsonValueKind.Object
            || !RcJson.TryGetString(account, "id", out var accountId) || !IsAccountId(accountId)
            || !RcJson.TryGetString(account, "email", out var accountEmail)
            || NormalizedEmail(accountEmail) != accountEmail)
            return RcAuthResult<RcTokenGrant>.Failed(
                new RcAuthFailure(RcAuthFailureKind.MalformedResponse));
        return RcAuthResult<RcTokenGrant>.Success(new RcTokenGrant(
            accessToken, expiresIn, refreshToken, new RcAccountIdentity(accountId, accountEmail)));
    }

    // Status + stable error-code -> failure. Unknown codes on known statuses
    // are invalid_request for a request-parse failure and unavailable for a
    // server-side 503, matching the frozen matrix.
    internal static RcAuthFailure Failure(RcReply reply)
    {
        // The error code is checked first; the status is used only when the code is missing or
        // unrecognized. An invalid_code reply whose attempts_left is missing or outside 0..100
        // still maps to InvalidCode, just without a count.
        switch (reply.ErrorCode)
        {
            case "invalid_code" when reply.Object is { } o
                && RcJson.TryGetStrictInt(o, "attempts_left", out var left) && left >= 0 && left <= 100:
                return new RcAuthFailure(RcAuthFailureKind.InvalidCode, left);
            case "invalid_code":
                return new RcAuthFailure(RcAuthFailureKind.InvalidCode);
            case "expired_code":
                return new RcAuthFailure(RcAuthFailureKind.ExpiredCode);
            case "too_many_attempts":
                return new RcAuthFailure(RcAuthFailureKind.TooManyAttempts, reply.RetryAfter);
            case "invalid_grant":
                return new RcAuthFailure(RcAuthFailureKind.InvalidGrant);
            case "rate_limited":
                return new RcAuthFailure(RcAuthFailureKind.RateLimited, reply.RetryAfter);
            case "invalid_request":
                return new RcAuthFailure(RcAuthFailureKind.InvalidRequest);
        }
        // For example, a 503 with an unknown code gives Unavailable, while a 418 gives
        // UnexpectedStatus carrying 418.
        return reply.Status switch
        {
            429 => new RcAuthFailure(RcAuthFailureKind.RateLimited, reply.RetryAfter),
            400 => new RcAuthFailure(RcAuthFailureKind.InvalidRequest),
            503 => new RcAuthFailure(RcAuthFailureKind.Unavailable),
            _ => new RcAuthFailure(RcAuthFailureKind.UnexpectedStatus, reply.Status),
        };
    }
}

/// <summary>
/// Turns the outcome of a transport call into either a parsed reply or a delivery state, with
/// exactly one of the two set.
/// </summary>
internal static class RcTransportCall
{
    public static async Task<(RcReply Reply, RcDelivery? Delivery)> SendAsync(
        IRcHttpTransport transport, RcHttpRequest request, CancellationToken cancellationToken)
    {
        RcHttpResponse response;
        try
        {
            // Every exception from the transport is caught below, including cancellation, which
            // ends up as Unknown.
            response = await transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (RcTransportException ex)
        {
            // The transport exception supplies its own delivery state, which lets NotSent be told
            // apart from other failures.
            return (null, ex.Delivery);
        }
        catch (Exception)
        {
            return (null, RcDelivery.Unknown);
        }
        // A null response is treated the same as an unexplained exception.
        if (response is null) return (null, RcDelivery.Unknown);
        // Parsing runs outside the try block and receives the original request along with the
        // response.
        return (RcReply.Parse(request, response), null);
    }
}
