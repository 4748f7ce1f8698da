using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol {
    // pair.result — the host's answer to `pair`. Carries only its stable identity; the
    // phone already holds the fingerprint and address from the code.
    public sealed record PairResult(bool Accepted, string DeviceID, string HostID, string HostName, string Refusal) {
        /// <summary>
        /// deviceID and refusal are optional on the wire, so a refusal can omit the device ID and
        /// an acceptance can omit the refusal; hostID and hostName are always written.
        /// </summary>
        internal JObject ToJson() => new JObject()
            .Bool("accepted", Accepted)
            .OptStr("deviceID", DeviceID)
            .Str("hostID", HostID)
            .Str("hostName", HostName)
            .OptStr("refusal", Refusal);

        /// <summary>
        /// Reads the same keys ToJson writes, so a result survives a round trip unchanged.
        /// </summary>
        internal static PairResult FromJson(JsonElement e) {
            WireRead.Object(e);
            return new PairResult(
                WireRead.Bool(e, "accepted"),
                WireRead.OptStr(e, "deviceID"),
                WireRead.Str(e, "hostID"),
                WireRead.Str(e, "hostName"),
                WireRead.OptStr(e, "refusal"));
        }
    }
}
