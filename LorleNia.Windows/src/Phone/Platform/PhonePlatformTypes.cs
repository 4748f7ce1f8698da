using System.Net;

namespace LorleNia.Windows.Phone.Platform;

/// <summary>The result of one private-store operation.</summary>
public enum PhoneStoreStatus
{
    Ok,
    Missing,
    Corrupt,
    TooLarge,
    ForeignOrUnsafe,
    InvalidArgument,
    NotInitialized,
    /// <summary>The file system refused the operation.</summary>
    IoError,
}

/// <summary>A record read from the private store: the data when Status is Ok.</summary>
public readonly record struct PhoneStoreReadResult(PhoneStoreStatus Status, byte[]? Data);

/// <summary>The state of the host's TLS identity.</summary>
public enum PhoneHostIdentityStatus
{
    Ok,
    NotProvisioned,
    KeyMissing,
    Corrupt,
    ProvisionFailed,
    StoreUnavailable,
}

/// <summary>The Windows network profile behind an interface, best effort.</summary>
public enum PhoneNetworkProfileHint
{
    Unknown,
    Private,
    Public,
    Domain,
}

/// <summary>The DNS-SD advertiser's state.</summary>
public enum PhoneAdvertiserState
{
    Registering,
    Advertising,
    Unavailable,
    Stopping,
    Stopped,
    StoppedIncomplete,
}

/// <summary>The outcome of queueing one payload on a connection.</summary>
public enum PhoneSendResult
{
    Queued,
    NotOpen,
    InvalidPayload,
    Overflow,
}

/// <summary>Why a phone connection ended.</summary>
public enum PhoneCloseReason
{
    LocalClose,
    RemoteClosed,
    ProtocolViolation,
    AuthenticationTimeout,
    SendBacklogOverflow,
    HandlerFault,
    IoError,
    ServerStopping,
}

/// <summary>The callbacks PhoneTlsServer makes for its connections.</summary>
public interface IPhoneTlsServerHandler
{
    void OnOpened(PhoneConnectionId id, IPEndPoint? remote);
    void OnFrame(PhoneConnectionId id, byte[] payload);
    void OnClosed(PhoneConnectionId id, PhoneCloseReason reason);
    void OnListenerFailed();
}
