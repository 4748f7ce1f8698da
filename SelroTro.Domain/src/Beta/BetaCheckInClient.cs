using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelroTro.Domain.Beta;

/// <summary>The raw answer of one <see cref="BetaTransport"/> round trip.</summary>
public sealed record BetaTransportReply(int Status, byte[] Body);

/// <summary>
/// The outcome of one beta check-in: an exact grant, a definitive denial, or a failure that says
/// nothing about access. The private constructor keeps the three cases closed.
/// </summary>
public abstract record BetaCheckInResult
{
    private BetaCheckInResult() { }

    public sealed record Active(BetaAccessGrant Grant) : BetaCheckInResult;
    public sealed record Denied(BetaAccessDenial Denial) : BetaCheckInResult;
    public sealed record Failed(BetaCheckInFailure Failure) : BetaCheckInResult;
}

/// <summary>
/// Posts <c>{"credential", "code"?}</c> as JSON to the check-in endpoint over the given transport and
/// reads the answer: 200 with <c>{"status":"active","activatedAt","expiresAt","serverNow","term"?}</c>
/// is a grant (checked by <see cref="BetaAccessGrant.TryCreate"/>); 200 or 403 with
/// <c>{"status":"denied","reason":"needsCode|invalidCode|expired|revoked"}</c> is a denial; 400 is a
/// request our side got wrong; anything else fails. Times are Unix epoch seconds.
/// </summary>
public sealed class BetaCheckInClient
{
    public const int MinCodeLength = 6;
    public const int MaxCodeLength = 32;

    private readonly BetaTransport _transport;
    private readonly Uri _endpoint;

    public BetaCheckInClient(BetaTransport transport, Uri endpoint)
    {
        _transport = transport;
        _endpoint = endpoint;
    }

    /// <summary>
    /// Drops spaces and dashes and upper-cases the rest; the code must then be 6 to 32 ASCII
    /// letters or digits.
    /// </summary>
    public static bool TryNormalizeCode(string code, out string? normalized)
    {
        normalized = null;
        if (code is null) return false;
        var sb = new StringBuilder(code.Length);
        foreach (var c in code)
        {
            if (c == '-' || char.IsWhiteSpace(c)) continue;
            if (!char.IsAsciiLetterOrDigit(c)) return false;
            sb.Append(char.ToUpperInvariant(c));
        }
        if (sb.Length is < MinCodeLength or > MaxCodeLength) return false;
        normalized = sb.ToString();
        return true;
    }

    public async Task<BetaCheckInResult> CheckInAsync(string credential, string? code, CancellationToken ct)
    {
        var request = new JsonObject { ["credential"] = credential };
        if (code is not null) request["code"] = code;
        var body = Encoding.UTF8.GetBytes(request.ToJsonString());

        BetaTransportReply reply;
        try
        {
            reply = await _transport(_endpoint, body, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return new BetaCheckInResult.Failed(BetaCheckInFailure.Network);
        }

        if (reply.Status == 400) return new BetaCheckInResult.Failed(BetaCheckInFailure.InvalidRequest);
        if (reply.Status is not (200 or 403)) return new BetaCheckInResult.Failed(BetaCheckInFailure.UnexpectedStatus);
        return Decode(reply.Body) ?? new BetaCheckInResult.Failed(BetaCheckInFailure.MalformedResponse);
    }

    private static BetaCheckInResult? Decode(byte[] body)
    {
        JsonObject? root;
        try { root = JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { return null; }
        if (root is null) return null;

        switch (Text(root, "status"))
        {
            case "active":
                if (Long(root, "activatedAt") is not { } start || Long(root, "expiresAt") is not { } end
                    || Long(root, "serverNow") is not { } now) return null;
                BetaAccessTerm? term = null;
                if (root["term"] is JsonObject t)
                {
                    if (Long(t, "activatedAt") is not { } termStart) return null;
                    long? termEnd = t["expiresAt"] is null ? null : Long(t, "expiresAt") ?? long.MinValue;
                    if (termEnd == long.MinValue) return null;
                    term = BetaAccessTerm.TryCreate(termStart, termEnd);
                    if (term is null) return null;
                }
                var grant = BetaAccessGrant.TryCreate(start, end, now, term);
                return grant is null ? null : new BetaCheckInResult.Active(grant);
            case "denied":
                BetaAccessDenial? denial = Text(root, "reason") switch
                {
                    "needsCode" => BetaAccessDenial.NeedsCode,
                    "invalidCode" => BetaAccessDenial.InvalidCode,
                    "expired" => BetaAccessDenial.Expired,
                    "revoked" => BetaAccessDenial.Revoked,
                    _ => null,
                };
                return denial is { } d ? new BetaCheckInResult.Denied(d) : null;
            default:
                return null;
        }
    }

    private static string? Text(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static long? Long(JsonObject o, string name) =>
        o[name] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<long>(out var n) ? n : null;
}
