/*
 * Makes the account service's billing calls (entitlement fetch, checkout link and portal link) and
 * turns each reply into either a decoded value or a typed failure. Each public call goes through
 * CallAsync, which builds a bearer request via Request and sends it through the injected
 * transport. CallAsync maps transport errors and non-200 statuses to RcBillingFailure, and hands
 * the JSON body object to a per-call decoder. The checkout and portal decoders pass the body's
 * "url" string through HostedUrl, which returns a Uri only when the text points exactly at the
 * expected hosted page.
 */
using System.Text.Json;

namespace SelroTro.Domain.Account;

/// <summary>
/// Value is set only for RateLimited, where it holds the retry hint, and for UnexpectedStatus,
/// where it holds the HTTP status.
/// </summary>
public readonly record struct RcBillingFailure(
    RcBillingFailureKind Kind,
    int? Value = null);

/// <summary>
/// Holds either a non-null value or a failure; the private constructor means only Success and
/// Failed can create one.
/// </summary>
public sealed class RcBillingResult<T> where T : class
{
    private RcBillingResult(T? value, RcBillingFailure? failure)
    {
        Value = value;
        Failure = failure;
    }

    /// <summary>
    /// Rejects null so that IsSuccess, which tests Value, is true for every Success result.
    /// </summary>
    public static RcBillingResult<T> Success(T value) =>
        new(value ?? throw new ArgumentNullException(nameof(value)), null);

    public static RcBillingResult<T> Failed(RcBillingFailure failure) => new(null, failure);

    public T? Value { get; }

    public RcBillingFailure? Failure { get; }

    /// <summary>
    /// A Failed result always has a null Value, so it reports false here.
    /// </summary>
    public bool IsSuccess => Value is not null;

    /// <summary>
    /// True only for a failed result of the given kind; a success always gives false.
    /// </summary>
    public bool IsFailure(RcBillingFailureKind kind) => Failure is { } failure && failure.Kind == kind;

    public override string ToString() =>
        IsSuccess ? "Success" : $"Failed({Failure})";
}

public sealed class RcBillingClient(RcAccountConfig config, IRcHttpTransport transport)
{
    public RcAccountConfig Config { get; } = config ?? throw new ArgumentNullException(nameof(config));

    private readonly IRcHttpTransport _transport = transport ?? throw new ArgumentNullException(nameof(transport));

    /// <summary>
    /// Passed only by EntitlementAsync, and sent through the entitlement version header of
    /// RcHttpRequest.
    /// </summary>
    public const string RequestedEntitlementVersion = "2";

    /// <summary>
    /// This is the only call that sets requireJson, so an entitlement reply must also carry the
    /// JSON media type.
    /// </summary>
    public Task<RcBillingResult<RcPhoneSubscriptionAnswer>> EntitlementAsync(
        string accessToken,
        CancellationToken cancellationToken = default) =>
        CallAsync(
            Config.EntitlementUrl,
            RcHttpMethod.Get,
            accessToken,
            true,
            RcPhoneSubscriptionAnswer.DecodeAny,
            cancellationToken,
            RequestedEntitlementVersion);

    /// <summary>
    /// Sent as a POST with no body; a 200 reply must hold a "url" string on the checkout host,
    /// otherwise the result is MalformedResponse.
    /// </summary>
    public Task<RcBillingResult<Uri>> CheckoutAsync(
        string accessToken,
        CancellationToken cancellationToken = default) =>
        CallAsync(
            Config.CheckoutUrl,
            RcHttpMethod.Post,
            accessToken,
            false,
            body => RcJson.TryGetString(body, "url", out var url) ? HostedUrl(url, CheckoutHost) : null,
            cancellationToken);

    public Task<RcBillingResult<Uri>> PortalAsync(
        string accessToken,
        CancellationToken cancellationToken = default) =>
        CallAsync(
            Config.PortalUrl,
            RcHttpMethod.Post,
            accessToken,
            false,
            body => RcJson.TryGetString(body, "url", out var url) ? HostedUrl(url, PortalHost) : null,
            cancellationToken);

    /// <summary>
    /// Returns null instead of a request when the token fails RcAuthClient.IsAccessToken, so a bad
    /// token never reaches the transport.
    /// </summary>
    internal static RcHttpRequest? Request(
        Uri url,
        RcHttpMethod method,
        string accessToken,
        string? entitlementVersion = null) =>
        !RcAuthClient.IsAccessToken(accessToken)
            ? null
            : new RcHttpRequest(method, url, accessToken, null, entitlementVersion);

    /// <summary>
    /// Checks run in a fixed order, and the first one that fails decides the kind. A bad token
    /// gives InvalidRequest, a transport delivery error gives Network and an unreadable reply gives
    /// MalformedResponse. Any non-200 status is then mapped by Failure before the content type or
    /// body is looked at.
    /// </summary>
    private async Task<RcBillingResult<T>> CallAsync<T>(
        Uri url,
        RcHttpMethod method,
        string accessToken,
        bool requireJson,
        Func<JsonElement, T?> decode,
        CancellationToken cancellationToken,
        string? entitlementVersion = null) where T : class
    {
        var request = Request(url, method, accessToken, entitlementVersion);
        if (request is null)
        {
            return RcBillingResult<T>.Failed(
                new RcBillingFailure(RcBillingFailureKind.InvalidRequest));
        }

        var (reply, delivery) = await RcTransportCall.SendAsync(_transport, request, cancellationToken)
            .ConfigureAwait(false);
        if (delivery is not null)
        {
            return RcBillingResult<T>.Failed(
                new RcBillingFailure(RcBillingFailureKind.Network));
        }
        if (reply is null)
        {
            return RcBillingResult<T>.Failed(
                new RcBillingFailure(RcBillingFailureKind.MalformedResponse));
        }
        // Status is checked before media type, so an error reply is classified by status and error
        // code even when its content type is not JSON.
        if (reply.Status != 200)
        {
            return RcBillingResult<T>.Failed(Failure(reply));
        }
        if (requireJson && reply.MediaType != RcHttpRequest.JsonContentType)
        {
            return RcBillingResult<T>.Failed(
                new RcBillingFailure(RcBillingFailureKind.MalformedResponse));
        }
        // A missing body object and a decoder that returns null both end as MalformedResponse.
        if (reply.Object is not { } body || decode(body) is not { } decoded)
        {
            return RcBillingResult<T>.Failed(
                new RcBillingFailure(RcBillingFailureKind.MalformedResponse));
        }

        return RcBillingResult<T>.Success(decoded);
    }

    /// <summary>
    /// 401, 429 and 503 map by status alone, while the other kinds need both status and error code
    /// to match. For example, 409 with "busy" gives Busy, but 409 with any other code falls to
    /// UnexpectedStatus carrying 409.
    /// </summary>
    internal static RcBillingFailure Failure(RcReply reply) => (reply.Status, reply.ErrorCode) switch
    {
        (401, _) => new RcBillingFailure(RcBillingFailureKind.Unauthorized),
        (429, _) => new RcBillingFailure(RcBillingFailureKind.RateLimited, reply.RetryAfter),
        (503, _) => new RcBillingFailure(RcBillingFailureKind.Unavailable),
        (403, "billing_not_ready") => new RcBillingFailure(RcBillingFailureKind.NotReady),
        (404, "no_billing_account") => new RcBillingFailure(RcBillingFailureKind.NoBillingAccount),
        (409, "checkout_pending") => new RcBillingFailure(RcBillingFailureKind.CheckoutPending),
        (409, "subscription_exists") => new RcBillingFailure(RcBillingFailureKind.SubscriptionExists),
        (409, "busy") => new RcBillingFailure(RcBillingFailureKind.Busy),
        _ => new RcBillingFailure(RcBillingFailureKind.UnexpectedStatus, reply.Status)
    };

    public const string CheckoutHost = "checkout.stripe.com";
    public const string PortalHost = "billing.stripe.com";

    /// <summary>
    /// Accepts only a canonical https URL on exactly the given host, with no port, no user info, no
    /// backslash and a path longer than "/". A fragment is allowed only for the checkout host;
    /// anything else returns null.
    /// </summary>
    public static Uri? HostedUrl(string? text, string host)
    {
        // The 2048 cap counts UTF-8 bytes, not characters.
        if (text is null || host is null || RcValues.Utf8Length(text) > 2048)
        {
            return null;
        }

        foreach (var character in text)
        {
            // Only printable ASCII from '!' to '~' passes, so spaces and control or non-ASCII
            // characters fail, and backslash is excluded as well.
            if (character is < '!' or > '~' or '\\')
            {
                return null;
            }
        }

        const string scheme = "https://";
        if (!text.StartsWith(scheme, StringComparison.Ordinal))
        {
            return null;
        }
        var rest = text[scheme.Length..];
        var pathStart = rest.IndexOfAny(['/', '?', '#']);
        var authority = pathStart < 0 ? rest : rest[..pathStart];
        if (!string.Equals(authority, host, StringComparison.Ordinal))
        {
            return null;
        }

        var tail = pathStart < 0 ? "" : rest[pathStart..];
        var fragmentStart = tail.IndexOf('#', StringComparison.Ordinal);
        var before = fragmentStart < 0 ? tail : tail[..fragmentStart];
        if (fragmentStart >= 0)
        {
            var fragment = tail[(fragmentStart + 1)..];
            // A fragment is permitted only on checkout URLs and must be non-empty, so a trailing
            // "#" on its own fails.
            if (host != CheckoutHost || fragment.Length == 0)
            {
                return null;
            }
        }

        var queryStart = before.IndexOf('?', StringComparison.Ordinal);
        var path = queryStart < 0 ? before : before[..queryStart];
        if (!path.StartsWith("/", StringComparison.Ordinal) || path.Length <= 1)
        {
            return null;
        }
        if (!Uri.TryCreate(text, UriKind.Absolute, out var url))
        {
            return null;
        }
        // The parsed Uri is rechecked for scheme, host, default port and empty user info as a
        // second gate after the string checks.
        if (url.Scheme != Uri.UriSchemeHttps || !string.Equals(url.Host, host, StringComparison.Ordinal) ||
            !url.IsDefaultPort || url.UserInfo.Length != 0)
        {
            return null;
        }
        // Any normalization by Uri, such as resolving "/a/../b" to "/b", makes AbsoluteUri differ
        // from the text, which is then rejected.
        return string.Equals(url.AbsoluteUri, text, StringComparison.Ordinal) ? url : null;
    }
}
