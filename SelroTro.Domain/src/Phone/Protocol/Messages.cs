/*
 * Defines the commands a phone sends and the envelope that carries them. Each payload case writes
 * itself to JSON under its own case key and supplies ordered canonical lines. The envelope hashes
 * those lines, after its own fields, into the digest it carries. Make builds an envelope with a
 * matching digest. FromJson rebuilds one from JSON, and RecomputedDigest and HasWellFormedFields
 * can then be checked against the decoded values.
 */
namespace SelroTro.Domain.Phone.Protocol;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// Typed command payload sent from the phone. Each case is written under its own wire name.
/// </summary>
public abstract record CommandPayload
{
    /// <summary>
    /// A private constructor lets only the nested records derive, so the set of payload cases is
    /// closed to this type.
    /// </summary>
    private CommandPayload()
    {
    }

    public abstract CommandKind Kind { get; }

    /// <summary>Payload portion of the canonical digest (Kind leads).</summary>
    public abstract IReadOnlyList<string> CanonicalLines { get; }

    /// <summary>
    /// Only AcceptReadyCheck overrides this, since it is the only case with a free-form string
    /// field.
    /// </summary>
    public virtual bool HasWellFormedFields => true;

    internal abstract JObject ToJson();

    public sealed record CommitAction(
        long ActionID,
        Domain.Phone.Protocol.ActionType ActionType,
        long ChampionID) : CommandPayload
    {
        public override CommandKind Kind => CommandKind.CommitAction;

        /// <summary>
        /// Invariant culture keeps the digest independent of the machine's locale. Line order and
        /// text are part of the hash, so any change to either gives a different digest.
        /// </summary>
        public override IReadOnlyList<string> CanonicalLines =>
            [
                "kind=commitAction",
                $"actionID={ActionID.ToString(CultureInfo.InvariantCulture)}",
                $"actionType={WireEnum.Name(ActionType)}",
                $"championID={ChampionID.ToString(CultureInfo.InvariantCulture)}",
            ];

        internal override JObject ToJson() =>
            new JObject().Obj("commitAction", new JObject()
                .Int("actionID", ActionID)
                .Enum("actionType", ActionType)
                .Int("championID", ChampionID));
    }

    public sealed record SetSpells(long Spell1ID, long Spell2ID) : CommandPayload
    {
        public override CommandKind Kind => CommandKind.SetSpells;

        public override IReadOnlyList<string> CanonicalLines =>
            [
                "kind=setSpells",
                $"spell1ID={Spell1ID.ToString(CultureInfo.InvariantCulture)}",
                $"spell2ID={Spell2ID.ToString(CultureInfo.InvariantCulture)}",
            ];

        internal override JObject ToJson() =>
            new JObject().Obj("setSpells", new JObject().Int("spell1ID", Spell1ID).Int("spell2ID", Spell2ID));
    }

    public sealed record ApplyRunes(RunePageSpec Page) : CommandPayload
    {
        public override CommandKind Kind => CommandKind.ApplyRunes;

        /// <summary>
        /// Perk IDs are joined with commas in list order, e.g. [8005, 9111] becomes
        /// "perkIDs=8005,9111", so the same perks in another order hash differently.
        /// </summary>
        public override IReadOnlyList<string> CanonicalLines =>
            [
                "kind=applyRunes",
                $"primaryStyleID={Page.PrimaryStyleID.ToString(CultureInfo.InvariantCulture)}",
                $"subStyleID={Page.SubStyleID.ToString(CultureInfo.InvariantCulture)}",
                $"perkIDs={string.Join(",", Page.PerkIDs.Select(p => p.ToString(CultureInfo.InvariantCulture)))}",
            ];

        /// <summary>
        /// The page is nested under "_0", the same key FromJson reads back for this case.
        /// </summary>
        internal override JObject ToJson() =>
            new JObject().Obj("applyRunes", new JObject().Obj("_0", Page.ToJson()));
    }

    public sealed record AcceptReadyCheck(string CheckID) : CommandPayload
    {
        public override CommandKind Kind => CommandKind.AcceptReadyCheck;

        /// <summary>
        /// The check ID goes into the digest as given; its shape is checked only by
        /// HasWellFormedFields.
        /// </summary>
        public override IReadOnlyList<string> CanonicalLines =>
            [
                "kind=acceptReadyCheck",
                $"checkID={CheckID}",
            ];

        public override bool HasWellFormedFields =>
            ProtocolBytes.IsIdentifier(CheckID, RiftProtocol.IdentifierBytes);

        internal override JObject ToJson() =>
            new JObject().Obj("acceptReadyCheck", new JObject().Str("checkID", CheckID));
    }

    internal static CommandPayload FromJson(JsonElement e)
    {
        WireRead.Object(e);
        // Only known case names are counted, so an unknown extra key is ignored. For example,
        // {"setSpells":{...},"x":1} gives present = ["setSpells"], while a payload with no known
        // key or with two known keys throws.
        string[] cases = ["commitAction", "setSpells", "applyRunes", "acceptReadyCheck"];
        var present = WireRead.Keys(e).Where(k => cases.Contains(k, StringComparer.Ordinal)).ToList();
        if (present.Count != 1)
            throw new WireDecodeFailure("payload must name exactly one case");
        var body = WireRead.Object(e.GetProperty(present[0]));
        // The discard arm can only be reached with "acceptReadyCheck", because present[0] is
        // always one of the four names listed above.
        return present[0] switch
        {
            "commitAction" => new CommitAction(
                WireRead.Int(body, "actionID"),
                WireRead.Enum<ActionType>(body, "actionType"),
                WireRead.Int(body, "championID")),
            "setSpells" => new SetSpells(
                WireRead.Int(body, "spell1ID"),
                WireRead.Int(body, "spell2ID")),
            "applyRunes" => new ApplyRunes(
                RunePageSpec.FromJson(WireRead.Required(body, "_0"))),
            _ => new AcceptReadyCheck(WireRead.Str(body, "checkID")),
        };
    }
}

/// <summary>
/// Command envelope: the phone's request that the named action be executed with
/// exactly one payload, together with the canonical digest over its fields.
/// </summary>
public sealed record CommandEnvelope(
    long ProtocolVersion,
    string BridgeEpoch,
    string CommandID,
    string ActionContextToken,
    CommandPayload Payload,
    string PayloadDigest)
{
    public static CommandEnvelope Make(
        string bridgeEpoch,
        string token,
        CommandPayload payload,
        string? commandID = null)
    {
        // Passing a commandID reproduces an envelope exactly; otherwise a new UUID string is used.
        string id = commandID ?? ProtocolText.NewUuidString();
        // The digest is computed from the same values stored in the record, so RecomputedDigest
        // equals PayloadDigest for any envelope built here.
        string digest = CanonicalDigest(RiftProtocol.Version, bridgeEpoch, id, token, payload);
        return new CommandEnvelope(RiftProtocol.Version, bridgeEpoch, id, token, payload, digest);
    }

    /// <summary>SHA-256 hex digest over the envelope fields followed by the payload lines.</summary>
    public static string CanonicalDigest(
        long protocolVersion, string bridgeEpoch, string commandID, string token, CommandPayload payload) =>
        ProtocolBytes.Sha256Hex(string.Join(
            "\n",
            new[]
            {
                "riftdraft-command-v1",
                $"protocolVersion={protocolVersion.ToString(CultureInfo.InvariantCulture)}",
                $"bridgeEpoch={bridgeEpoch}",
                $"commandID={commandID}",
                $"token={token}",
            }.Concat(payload.CanonicalLines)));

    /// <summary>
    /// Recomputed from the stored fields. The canonical text is the header line, the four envelope
    /// fields, then the payload lines, joined by "\n" with no trailing newline. A decoded envelope
    /// whose PayloadDigest differs from this was built over other values.
    /// </summary>
    public string RecomputedDigest =>
        CanonicalDigest(ProtocolVersion, BridgeEpoch, CommandID, ActionContextToken, Payload);

    /// <summary>
    /// A digest of 64 characters that decodes as hex has the length of a SHA-256 hex string. This
    /// checks shape only and does not compare it with RecomputedDigest.
    /// </summary>
    public bool HasWellFormedFields =>
        ProtocolText.TryParseUuid(CommandID, out _) &&
        ProtocolBytes.IsIdentifier(BridgeEpoch, RiftProtocol.IdentifierBytes) &&
        ProtocolBytes.IsIdentifier(ActionContextToken, RiftProtocol.IdentifierBytes) &&
        ProtocolText.GraphemeCount(PayloadDigest) == 64 &&
        ProtocolBytes.FromHex(PayloadDigest) is not null &&
        Payload.HasWellFormedFields;

    /// <summary>
    /// Key names mirror those read in FromJson, so the two can round-trip.
    /// </summary>
    internal JObject ToJson() => new JObject()
        .Int("protocolVersion", ProtocolVersion)
        .Str("bridgeEpoch", BridgeEpoch)
        .Str("commandID", CommandID)
        .Str("actionContextToken", ActionContextToken)
        .Obj("payload", Payload.ToJson())
        .Str("payloadDigest", PayloadDigest);

    internal static CommandEnvelope FromJson(JsonElement e)
    {
        // The return value is discarded; the call is made only for its check on e. The decoded
        // envelope is not checked against its digest or for well-formed fields here.
        WireRead.Object(e);
        return new CommandEnvelope(
            WireRead.Int(e, "protocolVersion"),
            WireRead.Str(e, "bridgeEpoch"),
            WireRead.Str(e, "commandID"),
            WireRead.Str(e, "actionContextToken"),
            CommandPayload.FromJson(WireRead.Required(e, "payload")),
            WireRead.Str(e, "payloadDigest"));
    }
}
