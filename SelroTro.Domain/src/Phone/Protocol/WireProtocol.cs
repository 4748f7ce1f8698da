/*
 * Defines the wire records for the phone protocol: a draft state snapshot, a hello handshake and a
 * pairing request. Each record has a ToJson method that builds a JObject by chaining one helper
 * call per field, and a FromJson method that reads the same keys back. Every FromJson calls
 * WireRead.Object before reading any field. Optional members decode to null when their key is
 * absent. The snapshot and hello decoders also apply bounds checks and throw WireDecodeFailure
 * when one fails. The Make factories always stamp RiftProtocol.Version, so callers cannot choose
 * the version.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// One polled view of client state, ordered by Sequence within a BridgeEpoch. It carries the
/// optional draft, the optional authorization and ready-check views, and the per-command capability
/// list.
/// </summary>
public sealed record DraftSnapshot(
    long ProtocolVersion,
    string BridgeEpoch,
    ulong Sequence,
    SnapshotSource Source,
    ClientStatus Status,
    string? StatusDetail,
    long? ObservationAgeMs,
    long PollIntervalMs,
    DraftView? Draft,
    ProtocolList<CapabilityStatus> Capabilities,
    ActionAuthorization? Authorization,
    ProtocolList<UnresolvedEffect> Unresolved,
    ReadyCheckView? ReadyCheck = null)
{
    /// <summary>
    /// The capability status for a given command kind, or the default when the snapshot lists none for it.
    /// </summary>
    public CapabilityStatus Capability(CommandKind kind) =>
        Capabilities.FirstOrDefault(c => c.Kind == kind);

    /// <summary>
    /// Key names match those read in FromJson. Nullable scalars go through the Opt* helpers, and
    /// nested views are built by their own ToJson only when present.
    /// </summary>
    internal JObject ToJson() => new JObject()
        .Int("protocolVersion", ProtocolVersion)
        .Str("bridgeEpoch", BridgeEpoch)
        .UInt("sequence", Sequence)
        .Enum("source", Source)
        .Enum("status", Status)
        .OptStr("statusDetail", StatusDetail)
        .OptInt("observationAgeMs", ObservationAgeMs)
        .Int("pollIntervalMs", PollIntervalMs)
        .OptObj("draft", Draft?.ToJson())
        .Arr("capabilities", Capabilities.Select(c => c.ToJson()))
        .OptObj("authorization", Authorization?.ToJson())
        .Arr("unresolved", Unresolved.Select(u => u.ToJson()))
        .OptObj("readyCheck", ReadyCheck?.ToJson());

    internal static DraftSnapshot FromJson(JsonElement e)
    {
        // The object check runs first, so a non-object element fails before any field lookup.
        WireRead.Object(e);
        long protocolVersion = WireRead.Int(e, "protocolVersion");
        string bridgeEpoch = WireRead.Str(e, "bridgeEpoch");
        ulong sequence = WireRead.UInt(e, "sequence");
        SnapshotSource source = WireRead.Enum<SnapshotSource>(e, "source");
        ClientStatus status = WireRead.Enum<ClientStatus>(e, "status");
        string? statusDetail = WireRead.OptStr(e, "statusDetail");
        long? observationAgeMs = WireRead.OptInt(e, "observationAgeMs");
        long pollIntervalMs = WireRead.Int(e, "pollIntervalMs");
        // Because && binds tighter than ||, the observation age is checked only when present,
        // while the poll interval is always checked. For example, an absent age with a valid
        // interval passes, but any out-of-range interval fails.
        if (observationAgeMs is { } age && !WireLimits.IsValid(age, WireLimits.MaxObservationAgeMs)
            || !WireLimits.IsValid(pollIntervalMs, WireLimits.MaxPollIntervalMs))
        {
            throw new WireDecodeFailure("duration out of bounds");
        }
        // A missing draft key yields null rather than an error. Authorization and readyCheck below
        // follow the same pattern.
        DraftView? draft = WireRead.Optional(e, "draft") is { } draftValue ? DraftView.FromJson(draftValue) : null;
        ProtocolList<CapabilityStatus> capabilities = WireRead.List(e, "capabilities", CapabilityStatus.FromJson);
        ActionAuthorization? authorization = WireRead.Optional(e, "authorization") is { } authValue ? ActionAuthorization.FromJson(authValue) : null;
        ProtocolList<UnresolvedEffect> unresolved = WireRead.List(e, "unresolved", UnresolvedEffect.FromJson);
        ReadyCheckView? readyCheck = WireRead.Optional(e, "readyCheck") is { } readyValue ? ReadyCheckView.FromJson(readyValue) : null;
        return new DraftSnapshot(protocolVersion, bridgeEpoch, sequence, source, status, statusDetail,
            observationAgeMs, pollIntervalMs, draft, capabilities, authorization, unresolved, readyCheck);
    }
}

/// <summary>
/// The client's opening message: its credentials plus an optional list of feature names.
/// </summary>
public sealed record HelloRequest(long ProtocolVersion, string DeviceID, string DeviceSecret, ProtocolList<string>? Features = null)
{
    public static HelloRequest Make(string deviceID, string deviceSecret, ProtocolList<string>? features = null)
        => new(RiftProtocol.Version, deviceID, deviceSecret, features);

    /// <summary>
    /// Whether the client advertised a feature. An omitted feature list offers nothing.
    /// </summary>
    public bool Offers(string feature) => Features is { } features && features.Contains(feature, StringComparer.Ordinal);

    internal JObject ToJson()
    {
        var o = new JObject()
            .Int("protocolVersion", ProtocolVersion)
            .Str("deviceID", DeviceID)
            .Str("deviceSecret", DeviceSecret);
        // The features key is written only when the list is non-null, so an omitted list and an
        // empty list stay distinct on the wire.
        return Features is null ? o : o.Set("features", WireJson.Strings(Features));
    }

    internal static HelloRequest FromJson(JsonElement e)
    {
        WireRead.Object(e);
        // The feature list is read and validated before the other fields, so an out-of-bounds list
        // fails even when the other fields are well formed.
        var features = WireRead.OptList(e, "features", WireRead.String);
        if (!WireFeature.IsValid(features))
            throw new WireDecodeFailure("Feature list out of bounds");
        return new HelloRequest(WireRead.Int(e, "protocolVersion"), WireRead.Str(e, "deviceID"),
            WireRead.Str(e, "deviceSecret"), features);
    }
}

public sealed record PairRequest(long ProtocolVersion, string PairingID, string PairingSecret, string DeviceSecret, string DeviceName)
{
    /// <summary>
    /// Cap in grapheme clusters applied by SanitizedDeviceName, not in UTF-16 units.
    /// </summary>
    public const int MaxDeviceNameLength = 40;

    public static PairRequest Make(string pairingID, string pairingSecret, string deviceSecret, string deviceName)
        => new(RiftProtocol.Version, pairingID, pairingSecret, deviceSecret, deviceName);

    /// <summary>
    /// Derive a safe display name from a raw platform device name. Control characters and
    /// newlines are removed outright (never replaced), surrounding inline whitespace is trimmed,
    /// and the result is bounded at 40 grapheme clusters.
    /// </summary>
    public static string SanitizedDeviceName(string name)
    {
        // Control and newline scalars are dropped before trimming, so whitespace they separated
        // can become leading or trailing and then be trimmed.
        var buffer = new StringBuilder(name.Length);
        foreach (Rune scalar in name.EnumerateRunes())
            if (!ProtocolText.IsControl(scalar) && !ProtocolText.IsNewline(scalar))
                buffer.Append(scalar.ToString());
        // Works on Rune scalars so that trimming never splits a surrogate pair.
        var characters = buffer.ToString().EnumerateRunes().ToList();
        // Two indices move inward past inline whitespace. An all-whitespace or empty name leaves
        // lo equal to hi and produces an empty string.
        int lo = 0, hi = characters.Count;
        while (lo < hi && ProtocolText.IsInlineWhitespace(characters[lo])) lo++;
        while (hi > lo && ProtocolText.IsInlineWhitespace(characters[hi - 1])) hi--;
        string trimmed = string.Concat(characters.Skip(lo).Take(hi - lo).Select(r => r.ToString()));
        // Truncation happens last, on the already trimmed text.
        return ProtocolText.PrefixGraphemes(trimmed, MaxDeviceNameLength);
    }

    internal JObject ToJson() => new JObject()
        .Int("protocolVersion", ProtocolVersion)
        .Str("pairingID", PairingID)
        .Str("pairingSecret", PairingSecret)
        .Str("deviceSecret", DeviceSecret)
        .Str("deviceName", DeviceName);

    /// <summary>
    /// Reads the five fields in constructor order. DeviceName is taken as sent.
    /// </summary>
    internal static PairRequest FromJson(JsonElement e)
    {
        WireRead.Object(e);
        return new PairRequest(WireRead.Int(e, "protocolVersion"),
            WireRead.Str(e, "pairingID"), WireRead.Str(e, "pairingSecret"),
            WireRead.Str(e, "deviceSecret"), WireRead.Str(e, "deviceName"));
    }
}
