/*
 * Defines four records for the phone protocol; each builds a JObject by chaining field writers in
 * ToJson and is rebuilt from a System.Text.Json JsonElement by matching WireRead calls in
 * FromJson. Every FromJson first passes the element to WireRead.Object, then reads the same keys
 * its ToJson writes. ReadyCheckView nests an ActionAuthorization and delegates to that record's
 * own ToJson and FromJson.
 */
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

public sealed record ReadyCheckView(string CheckID,
    ReadyCheckProgress Progress, ReadyCheckResponse PlayerResponse,
    ReadyCheckAcceptance Acceptance, ActionAuthorization? Authorization)
{
    /// <summary>
    /// These key strings must stay identical to the ones FromJson reads, or a round trip loses
    /// fields.
    /// </summary>
    internal JObject ToJson() => new JObject().OptStr("checkID", CheckID)
        .Enum("progress", Progress).Enum("playerResponse", PlayerResponse)
        .Enum("acceptance", Acceptance).OptObj("authorization", Authorization?.ToJson());
    internal static ReadyCheckView FromJson(JsonElement e)
    {
        WireRead.Object(e);
        return new ReadyCheckView(
            WireRead.OptStr(e, "checkID"), WireRead.Enum<ReadyCheckProgress>(e, "progress"),
            WireRead.Enum<ReadyCheckResponse>(e, "playerResponse"), WireRead.Enum<ReadyCheckAcceptance>(e, "acceptance"),
            WireRead.Optional(e, "authorization") is { } a ? ActionAuthorization.FromJson(a) : null);
    }
}
public sealed record CapabilityStatus(CommandKind Kind, bool Available, string? Reason)
{
    internal JObject ToJson() => new JObject().Enum("kind", Kind).Bool("available", Available).OptStr("reason", Reason);
    internal static CapabilityStatus FromJson(JsonElement e)
    { WireRead.Object(e); return new CapabilityStatus(WireRead.Enum<CommandKind>(e, "kind"), WireRead.Bool(e, "available"), WireRead.OptStr(e, "reason")); }
}
public sealed record ActionAuthorization(string Token, string ContextID, long ExpiresInMs)
{
    internal JObject ToJson() => new JObject().Str("token", Token).Str("contextID", ContextID).Int("expiresInMs", ExpiresInMs);
    internal static ActionAuthorization FromJson(JsonElement e)
    { WireRead.Object(e); return new ActionAuthorization(WireRead.Str(e, "token"), WireRead.Str(e, "contextID"), WireRead.Int(e, "expiresInMs")); }
}
public sealed record UnresolvedEffect(CommandKind Kind, string Explanation)
{
    internal JObject ToJson() => new JObject().Enum("kind", Kind).Str("explanation", Explanation);
    internal static UnresolvedEffect FromJson(JsonElement e)
    { WireRead.Object(e); return new UnresolvedEffect(WireRead.Enum<CommandKind>(e, "kind"), WireRead.Str(e, "explanation")); }
}
