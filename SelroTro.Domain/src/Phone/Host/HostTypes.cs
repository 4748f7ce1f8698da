/*
 * Declares the phone host's seams and enums. IClientPort reads the League client and performs
 * writes on it. Other interfaces persist host info, devices, the recovery ledger and preset
 * acknowledgements, send messages to a connected phone, and journal pending live writes. Every
 * write method on IClientPort takes a LiveWritePermit instead of a cancellation token and returns
 * a WriteAttempt. Every read method takes a cancellation token.
 */
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public enum ClientActionKind
{
    Pick,
    Ban,
    Other,
}

public static class ClientPortText
{
    public const string CannotAcceptMatches = "This League adapter can't accept matches.";
}

public enum DeviceAdministrationErrorKind
{
    UnknownDevice,
    PersistenceFailed,
    RemovalPending,
}

public static class DeviceBlockText
{
    public const string Paused = "Access to this PC was paused on this PC.";
    public const string Removed = "This phone was removed on this PC.";
}

public enum HostLifecycle
{
    Created,
    Initialized,
    Running,
    Stopped,
}

public interface IClientPort
{
    SnapshotSource Source { get; }
    Task<ClientObservation> ObserveAsync(CancellationToken cancellationToken);
    Task<AdapterContract> ContractAsync(CommandKind kind, CancellationToken cancellationToken);
    Task<WriteAttempt> CommitActionAsync(long actionID, long championID, LiveWritePermit permit);
    Task<WriteAttempt> SetSpellsAsync(long spell1ID, long spell2ID, LiveWritePermit permit);
    Task<RunePagesRead> ListRunePagesAsync(AccountIdentity account, CancellationToken cancellationToken);
    Task<WriteAttempt> CreateRunePageAsync(string name, RunePageSpec content, LiveWritePermit permit);
    Task<WriteAttempt> UpdateRunePageAsync(long id, string name, RunePageSpec content, LiveWritePermit permit);
    Task<WriteAttempt> AcceptReadyCheckAsync(ReadyCheckExpectation expected, LiveWritePermit gate);
    Task<IReadOnlyDictionary<long, string>> ChampionLabelsAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Devices are loaded and saved as a whole list, and the ledger as one value. Host info can only be
/// loaded here.
/// </summary>
public interface IHostPersistence
{
    HostInfo LoadHostInfo();
    IReadOnlyList<DeviceRecord> LoadDevices();
    void SaveDevices(IReadOnlyList<DeviceRecord> devices);
    RecoveryLedger LoadLedger();
    void SaveLedger(RecoveryLedger ledger);
}

public interface IHostRecoveryPort
{
    void PreserveUnreadableLedger();
    void PreserveUnreadableJournal();
}

public interface IHostSessionSink
{
    void Send(HostMessage message);
    void Close(string reason);
}

/// <summary>
/// A marker goes in through PreparePending. It is settled through Resolve, which identifies it by
/// its operation ID string and takes a clearance; LoadPending reads markers back.
/// </summary>
public interface ILiveWriteJournal
{
    IReadOnlyList<LiveWriteMarker> LoadPending();
    void PreparePending(LiveWriteMarker marker);
    void Resolve(string operationID, LiveWriteClearance clearance);
}

/// <summary>
/// ValidateSpells returns one nullable string, so a spell pair yields at most one message.
/// ValidateRunes returns a list, so a single rune page can yield several messages.
/// </summary>
public interface ILoadoutCatalog
{
    string? ValidateSpells(long spell1ID, long spell2ID, IReadOnlyList<long> allowedSpellIDs);
    string? SpellName(long spellID);
    IReadOnlyList<string> ValidateRunes(RunePageSpec page);
}

public interface IPreparationCandidateProvider
{
    Task<CandidateAnswer> CandidatesAsync(CandidateQuery query, CancellationToken cancellationToken);
}

/// <summary>
/// Acknowledgement records are loaded and saved as a whole list, never one at a time.
/// </summary>
public interface IPresetAckStore
{
    IReadOnlyList<PresetAckRecord> Load();
    void Save(IReadOnlyList<PresetAckRecord> records);
}

public interface IPresetLibraryProvider
{
    PresetLibrarySnapshot CurrentLibrary();
}

public enum LatchReason
{
    ChangedOutsideApp,
    PostWriteMismatch,
    AmbiguousRecovery,
    ManualResolution,
}

public enum LiveWriteJournalErrorKind
{
    UnknownOperation,
    Unavailable,
    Full,
}

public enum LiveWritePermitState
{
    Open,
    Closed,
    Expired,
    Begun,
}

public enum PairingStartError
{
    HostNotReady,
}

public enum PresetDeviceSyncState
{
    NotConnected,
    UpdateRequired,
    Unavailable,
    Sending,
    Synced,
    Rejected,
    PhoneStorageFailed,
    TimedOut,
    ReceiptNotSaved,
}

public enum ReadyCheckContinuity
{
    Verifying,
    Stable,
    Unverifiable,
    Superseded,
}

public enum RecoveryAdministrationErrorKind
{
    AlreadyResolved,
    NotCurrentAccount,
    ChangePending,
    ChangedMeanwhile,
    ReadFailed,
    PersistenceFailed,
}

public enum RecoveryIntentStatus
{
    Reserved,
    Unknown,
}
