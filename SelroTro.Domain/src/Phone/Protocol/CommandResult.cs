using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol {
    // command.result — the signed reply to a `command` request the host received at least
    // once (a result is signed so a record crossing the loopback bridge
    // is attributable). `bridgeEpoch` is the bridge incarnation that produced it, so the
    // proxy drops the reply of a command that was in flight across a restart.
    public sealed record CommandResult(string CommandID, string BridgeEpoch, CommandOutcome Outcome) {
        /// <summary>
        /// bridgeEpoch is required here, unlike in hello.result, because the proxy compares it to
        /// drop replies from a previous bridge incarnation.
        /// </summary>
        internal JObject ToJson() => new JObject()
            .Str("commandID", CommandID)
            .Str("bridgeEpoch", BridgeEpoch)
            .Obj("outcome", Outcome.ToJson());

        /// <summary>
        /// A missing outcome object fails decoding rather than yielding a result with no outcome.
        /// </summary>
        internal static CommandResult FromJson(JsonElement e) {
            WireRead.Object(e);
            return new CommandResult(
                WireRead.Str(e, "commandID"),
                WireRead.Str(e, "bridgeEpoch"),
                CommandOutcome.FromJson(WireRead.Required(e, "outcome")));
        }
    }
}
