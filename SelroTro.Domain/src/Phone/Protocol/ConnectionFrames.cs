using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol {
    // ping — sent both ways. `nonce` guards against a stale `pong`.
    public sealed record Ping(ulong Nonce) {
        /// <summary>
        /// The nonce is an unsigned 64-bit value; a pong is matched to its ping only by equal
        /// nonce.
        /// </summary>
        internal JObject ToJson() => new JObject().UInt("nonce", Nonce);
        internal static Ping FromJson(JsonElement e) {
            WireRead.Object(e);
            return new Ping(WireRead.UInt(e, "nonce"));
        }
    }

    // closing — a connection-level close frame, carrying no request ID.
    public sealed record Closing(string Reason) {
        /// <summary>
        /// reason is a required string, so a close frame without one fails to decode.
        /// </summary>
        internal JObject ToJson() => new JObject().Str("reason", Reason);
        internal static Closing FromJson(JsonElement e) {
            WireRead.Object(e);
            return new Closing(WireRead.Str(e, "reason"));
        }
    }
}
