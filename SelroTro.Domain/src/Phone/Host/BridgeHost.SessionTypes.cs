/*
 * Declares the private record and class types that BridgeHost uses for its state. They cover a
 * timed champ-select read, an eligibility snapshot with a closed default, per-connection session
 * state, pairing offers, and ready-check projections and gate entries. Records and get-only
 * properties are fixed at construction. The Session and PairingOffer setters hold values that
 * change over a connection's life.
 */
using SelroTro.Domain.Phone.Protocol;
using CapabilityStatus = SelroTro.Domain.Phone.Protocol.CapabilityStatus;

namespace SelroTro.Domain.Phone.Host;

public sealed partial class BridgeHost
{
    private sealed record FreshRead(ChampSelectState State, AccountIdentity Account, long StartedAt);
    private sealed record EligibilityStamp(bool Running, long? AccessDeadlineMs, string? AccountKey,
        string? ClientGeneration,
        string? ContextID, string? DraftID, string? ReadyCheckID,
        IReadOnlySet<string> ValidTokens,
        IReadOnlySet<string> AuthenticatedSessions,
        IReadOnlySet<string> TrustedDevices)
    {
        /// <summary>
        /// Closed has Running false, every nullable field null and three empty sets, so any lookup
        /// of a token, session or device in it finds nothing; the one instance is shared by every
        /// caller.
        /// </summary>
        public static readonly EligibilityStamp Closed = new(false, null, null, null, null, null, null,
            new HashSet<string>(), new HashSet<string>(), new HashSet<string>());
    }

    /// <summary>
    /// Id, Sink and Ordinal are fixed at construction, while every other property starts at its
    /// default (false, zero, null or empty) until set.
    /// </summary>
    private sealed class Session(string id, IHostSessionSink sink, long ordinal)
    {
        public string Id { get; } = id;
        public IHostSessionSink Sink { get; } = sink;
        public long Ordinal { get; } = ordinal;
        public string? DeviceID { get; set; }
        public bool Authenticated { get; set; }
        public bool OffersPresetSync { get; set; }
        public bool QuietIdle { get; set; }
        public bool Pairing { get; set; }
        public bool ProtectedOpen { get; set; }
        public Queue<long> CommandTimes { get; } = [];
        public int InFlight { get; set; }
        public CandidateJob? Candidate { get; set; }
        public PresetSyncTriple? SentTriple { get; set; }
        public long? PresetDeadlineMs { get; set; }
        public bool PresetAnswered { get; set; }
        public bool PresetPending { get; set; }
        public PresetSyncTriple? PresetConfirmed { get; set; }
        public List<PresetSyncTriple> PresetRefused { get; } = [];
        public long? LastSnapshotAtMs { get; set; }
        public DraftSnapshot? LastSentContent { get; set; }
        public long? LastSentPhaseEndMs { get; set; }
        public string LastSentTokens { get; set; } = "";
    }

    /// <summary>
    /// The constructor stores the byte array reference itself, so later changes to the caller's
    /// array show through SecretSHA256; Failures starts at zero.
    /// </summary>
    private sealed class PairingOffer(string pairingID, byte[] secretSHA256, long expiresAtMs, string payload)
    {
        public string PairingID { get; } = pairingID;
        public byte[] SecretSHA256 { get; } = secretSHA256;
        public long ExpiresAtMs { get; } = expiresAtMs;
        public string Payload { get; } = payload;
        public int Failures { get; set; }
    }

    private sealed record PresetIssue(PresetDeviceSyncState State, string Text);

    private sealed record ReadyCheckProjection(
        ReadyCheckView View,
        CapabilityStatus Capability,
        IReadOnlyList<UnresolvedEffect> Unresolved);

    /// <summary>
    /// Ties one LiveWritePermit to the session, device, token and ready-check context it was issued
    /// for.
    /// </summary>
    private sealed record ReadyCheckGateEntry(LiveWritePermit Gate, string SessionID, string DeviceID,
        string Token, ReadyCheckContext Context);
}
