/*
 * Defines the request and response shapes exchanged with the account transport, the exception that
 * reports a delivery failure, and shared size and timeout limits. RcReply settles a received
 * response into a status, an optional JSON body object, an error code, a retry hint and a bare
 * media type. RcReply.Parse checks a raw RcHttpResponse against the request it answers and reduces
 * it to what RcBillingClient reads.
 */
using System.Buffers;
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace SelroTro.Domain.Account;

public sealed class RcHttpRequest
{
    public const string AcceptValue = "application/json";
    public const string JsonContentType = "application/json";

    public const string EntitlementVersionHeader = "X-Rift-Phone-Entitlement-Version";
    private readonly byte[]? _body;

    internal RcHttpRequest(
        RcHttpMethod method,
        Uri url,
        string? bearerToken,
        byte[]? body,
        string? entitlementVersion = null)
    {
        Method = method;
        Url = url;
        // The bearer token is kept only as the finished Authorization value "Bearer <token>".
        Authorization = bearerToken is null ? null : $"Bearer {bearerToken}";
        _body = body;
        EntitlementVersion = entitlementVersion;
    }

    public string? EntitlementVersion { get; }

    public RcHttpMethod Method { get; }

    public Uri Url { get; }

    public string? Authorization { get; }

    public string Accept => AcceptValue;

    /// <summary>
    /// A content type is reported only when a body exists.
    /// </summary>
    public string? ContentType => _body is null ? null : JsonContentType;

    /// <summary>
    /// Wraps the stored array in a ReadOnlyMemory rather than copying it.
    /// </summary>
    public ReadOnlyMemory<byte>? Body => _body is null ? null : new ReadOnlyMemory<byte>(_body);

    /// <summary>
    /// Shows only the method and URL, so the Authorization value is left out.
    /// </summary>
    public override string ToString() =>
        $"{Method.ToString().ToUpperInvariant()} {Url.AbsoluteUri}";
}

public sealed class RcHttpResponse(
    Uri url,
    int statusCode,
    string? contentType,
    string? retryAfter,
    ReadOnlyMemory<byte> body)
{
    public Uri Url { get; } = url ?? throw new ArgumentNullException(nameof(url));

    public int StatusCode { get; } = statusCode;

    public string? ContentType { get; } = contentType;

    public string? RetryAfter { get; } = retryAfter;

    public ReadOnlyMemory<byte> Body { get; } = body;

    public override string ToString() =>
        $"{StatusCode.ToString(CultureInfo.InvariantCulture)} {Url.AbsoluteUri}";
}

/// <summary>
/// Carries the RcDelivery value that describes how the request failed.
/// </summary>
public sealed class RcTransportException : Exception
{
    public RcTransportException(RcDelivery delivery)
        : base($"Account request failed ({delivery}).") => Delivery = delivery;

    public RcTransportException(RcDelivery delivery, Exception inner)
        : base($"Account request failed ({delivery}).", inner) => Delivery = delivery;

    public RcDelivery Delivery { get; }
}

/// <summary>
/// Shared limits for account traffic: body sizes in bytes and timeouts.
/// </summary>
public static class RcAccountHttp
{
    public const int MaxRequestBytes = 2048;
    public const int MaxResponseBytes = 16_384;
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(10);
}

/// A settled server reply: a status, an optional flat body object, plus, for
/// an error, its machine code and optional retry hint.
internal sealed class RcReply(
    int status,
    JsonElement? obj,
    string? errorCode,
    int? retryAfter,
    string? mediaType)
{
    public int Status { get; } = status;

    public JsonElement? Object { get; } = obj;

    public string? ErrorCode { get; } = errorCode;

    public int? RetryAfter { get; } = retryAfter;

    public string? MediaType { get; } = mediaType;

    /// Settle a response that actually arrived: cap its size, require a flat JSON object
    /// when one is present, and read the error code and retry hint.
    public static RcReply? Parse(RcHttpRequest request, RcHttpResponse response)
    {
        // A reply whose URL differs from the request URL in any way is not settled, and null is
        // returned.
        if (!string.Equals(response.Url.AbsoluteUri, request.Url.AbsoluteUri, StringComparison.Ordinal))
        {
            return null;
        }
        // Bodies over 16,384 bytes are refused.
        if (response.Body.Length > RcAccountHttp.MaxResponseBytes)
        {
            return null;
        }
        // If no JSON object comes back, obj stays null, and the error code and body retry hint
        // stay null with it.
        var obj = RcJson.TryParseObject(response.Body.Span);
        var error = obj is { } o && RcJson.TryGetString(o, "error", out var code) ? code : null;

        // The Retry-After header takes precedence; the body's "retry_after" is used only when the
        // header is missing or not an integer.
        int? retryAfter = ParseHeaderInt(response.RetryAfter);
        if (retryAfter is null && obj is { } storedObject &&
            storedObject.TryGetProperty("retry_after", out var bodied) &&
            RcJson.TryGetStrictInt(bodied, out var hinted))
        {
            retryAfter = hinted;
        }
        // Hints outside 1 to 86,400 are dropped; for example, a header of "-5" parses to -5 and
        // becomes null.
        if (retryAfter is < 1 or > 86_400)
        {
            retryAfter = null;
        }

        string? contentType = null;
        var value = response.ContentType;
        if (value is not null)
        {
            var semi = value.IndexOf(';', StringComparison.Ordinal);
            // Keeps only the media type, trimmed and lower-cased, so "Application/JSON;
            // charset=utf-8" becomes "application/json".
            contentType = (semi < 0 ? value : value[..semi]).Trim().ToLowerInvariant();
        }
        return new RcReply(response.StatusCode, obj, error, retryAfter, contentType);
    }

    /// <summary>
    /// Only a plain, optionally signed integer parses after trimming; a date value in the header
    /// gives null.
    /// </summary>
    private static int? ParseHeaderInt(string? header) =>
        header is not null &&
        int.TryParse(header.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
}
