/*
 * Declares the enums and limits shared by the phone protocol: draft and client state, commands and
 * their outcomes, refusal codes, pairing and preset-sync errors, candidate answers, and host and
 * paid access states.
 */
namespace SelroTro.Domain.Phone.Protocol;

public enum ActionType
{
    Pick,
    Ban,
}

public enum CandidateFreshness
{
    Fresh,
    Stale,
    Unverified,
}

public enum CandidateRoleBasis
{
    Assigned,
    ClassInferred,
}

public enum CandidateStatus
{
    Available,
    NoCoverage,
    Unsupported,
    Failed,
    Refused,
}

public enum CellPickState
{
    Empty,
    Hovering,
    Locked,
}

public enum ClientStatus
{
    ClientAbsent,
    NotInDraft,
    AuthenticationFailed,
    SourceError,
    InvalidState,
    NoAccount,
    AccountConsentRequired,
    InDraft,
    ReadyCheck,
}

public enum CommandKind
{
    CommitAction,
    SetSpells,
    ApplyRunes,
    DeclareChampion,
    AcceptReadyCheck,
}

public enum DraftPhase
{
    Planning,
    BanPick,
    Finalization,
    GameStarting,
    Unknown,
}

public enum FrameErrorKind
{
    FrameTooLarge,
    EmptyFrame,
}

public enum HostAccessAvailability
{
    Available,
    Locked,
}

/// <summary>
/// Has the same members as PaidAccessReason in the same order, plus UpdateRequired at the end. Each
/// shared member therefore has the same number in both enums; for example, Expired is 4 in each.
/// </summary>
public enum HostAccessReason
{
    Checking,
    SignedOut,
    NotSubscribed,
    Unavailable,
    Expired,
    UpdateRequired,
}

public enum OutcomeKind
{
    NotSubmitted,
    Submitted,
    Rejected,
    EffectObserved,
    Unknown,
    Superseded,
}

/// <summary>
/// RcPhoneLockReason uses the same five names, but its first two are swapped: SignedOut is 0 there
/// and Checking is 1, while here Checking is 0 and SignedOut is 1.
/// </summary>
public enum PaidAccessReason
{
    Checking,
    SignedOut,
    NotSubscribed,
    Unavailable,
    Expired,
}

public enum PaidAccessStatus
{
    Granted,
    Locked,
}

public enum PairingDecodeErrorKind
{
    NotPairingCode,
    DuplicateField,
    MissingField,
    UnsupportedVersion,
    InvalidHostID,
    InvalidHostName,
    InvalidAddress,
    InvalidPort,
    InvalidPin,
    InvalidPairingID,
    InvalidSecret,
    LowEntropySecret,
    Expired,
    ExpiryTooFar,
}

public enum PresetAckResult
{
    Stored,
    Invalid,
    StorageFailed,
}

public enum PresetNameKind
{
    Champions,
    Items,
    Runes,
    Spells,
}

public enum PresetSyncErrorKind
{
    Malformed,
    Invalid,
    DigestMismatch,
    TooLarge,
    Frame,
}

public static class PresetSyncLimits
{
    public const int MaxEntries = 50;
    /// <summary>
    /// 56 × 1024 = 57,344 bytes.
    /// </summary>
    public const int MaxEnvelopeBytes = 56 * 1024;
    /// <summary>
    /// 9,007,199,254,740,991 is 2^53 − 1, the largest value up to which every integer can be held
    /// exactly as an IEEE double.
    /// </summary>
    public const long MaxRevision = 9007199254740991L;
}

public enum ReadyCheckAcceptance
{
    Available,
    Verifying,
    ApprovalRequired,
    Unverifiable,
    Sending,
    Unconfirmed,
    Responded,
    Ending,
}

public enum ReadyCheckProgress
{
    InProgress,
    EveryoneReady,
    NotEveryoneReady,
}

public enum ReadyCheckResponse
{
    None,
    Accepted,
    Declined,
}

/// <summary>
/// Thirty members, numbered by declaration order from zero. Adding a code anywhere except the end
/// shifts the numbers of every code after it.
/// </summary>
public enum RefusalCode
{
    ProtocolMismatch,
    StaleEpoch,
    Malformed,
    DigestMismatch,
    CommandIDReuse,
    QuotaExhausted,
    RateLimited,
    TokenUnknown,
    TokenExpired,
    TokenDeviceMismatch,
    TokenSessionMismatch,
    AuthorizationRevoked,
    AccountNotConsented,
    AccountChanged,
    ContextChanged,
    NotYourAction,
    ActionNotInProgress,
    ChampionNotEligible,
    InvalidSpells,
    InvalidRunes,
    CapabilityUnavailable,
    Busy,
    PendingUnknown,
    RunePageCapacity,
    RunePageChangedExternally,
    RuneConflictLatched,
    RecoveryStoreUnavailable,
    RecoveryStoreFull,
    SourceUnavailable,
    RevokedBeforeSubmission,
}

public enum SnapshotSource
{
    Live,
    MockBridge,
    Demo,
}

public enum Team
{
    Ally,
    Enemy,
}

public enum WireErrorKind
{
    UnknownMessageType,
    MissingBody,
    Undecodable,
}
