using System;
using System.Linq;
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol {
    // hello.result — the host's answer to `hello`. It names which of the requested
    // features it supports, so the proxy derives its `connection` group from what the
    // *host* granted rather than from what it asked for.
    public sealed record HelloResult(bool Accepted, string BridgeEpoch, string HostName, string Refusal,
                                     ProtocolList<string> Features = null) {
        /// <summary>
        /// A refused hello enables nothing even if it lists features, and a missing list counts as
        /// empty; matching is ordinal, so case differs means unsupported.
        /// </summary>
        public bool Enables(string feature) =>
            Accepted && Features?.Contains(feature, StringComparer.Ordinal) == true;

        internal JObject ToJson() {
            var o = new JObject()
                .Bool("accepted", Accepted)
                .OptStr("bridgeEpoch", BridgeEpoch)
                .OptStr("hostName", HostName)
                .OptStr("refusal", Refusal);
            // The features key is left out entirely when null, which a reader sees as no list
            // rather than an empty one.
            return Features == null ? o : o.Set("features", WireJson.Strings(Features));
        }

        internal static HelloResult FromJson(JsonElement e) {
            WireRead.Object(e);
            bool accepted = WireRead.Bool(e, "accepted");
            string bridgeEpoch = WireRead.OptStr(e, "bridgeEpoch");
            string hostName = WireRead.OptStr(e, "hostName");
            string refusal = WireRead.OptStr(e, "refusal");
            var features = WireRead.OptList(e, "features", WireRead.String);
            // The list is bounds-checked after parsing, so an oversized or malformed grant fails
            // the whole hello instead of reaching Enables.
            if (!WireFeature.IsValid(features)) throw new WireDecodeFailure("Feature list out of bounds");
            return new HelloResult(accepted, bridgeEpoch, hostName, refusal, features);
        }
    }
}
