using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Account;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Protocol;
using LorleNia.Windows.Phone.Presets;

namespace LorleNia.Windows.Phone.Runtime;

/// <summary>The app availability as the phone companion sees it (projected by PhoneAppAvailabilityMap).</summary>
public enum PhoneAppAvailability
{
    Available,
    UpdateRequired,
    Disabled,
}

/// <summary>Where the runtime is in its lifecycle; the view and the coordinator branch on it.</summary>
public enum PhoneRuntimePhase
{
    Idle,
    Initializing,
    OwnerBusy,
    StoreUnavailable,
    DeviceLimitUnknown,
    Transitioning,
    /// <summary>The host run started and its transport is listening.</summary>
    Hosting,
    StopIncomplete,
    ShutDown,
}

/// <summary>Why an idle runtime is not hosting.</summary>
public enum PhoneIdleReason
{
    None,
    SignedOut,
    StoppedByUser,
    StartFailed,
    AppDisabled,
    UpdateRequired,
    PhoneDisabledRemotely,
    HostingUnsupported,
}

/// <summary>A classified transport start failure (stored as an int code by the runtime).</summary>
public enum PhoneTransportProblem
{
    /// <summary>The stored identity couldn't be read, or a new one couldn't be made.</summary>
    Certificate,
    /// <summary>The TLS layer refused this PC's identity.</summary>
    Tls,
    ListenerBlocked,
    NetworkUnavailable,
    NoUsableAddress,
}

/// <summary>The state of this machine's sign-in link registration.</summary>
public enum PhoneCallbackScheme
{
    Registered,
    NeedsRegistration,
    Foreign,
    Failed,
}

/// <summary>Discovery (DNS-SD) readiness as the runtime reports it.</summary>
public enum PhoneDiscoveryState
{
    NotStarted,
    Registering,
    Advertising,
    Unavailable,
    Stopping,
    Stopped,
    StoppedIncomplete,
}

/// <summary>A best-effort hint of the active network's profile.</summary>
public enum PhoneNetworkHint
{
    Unknown,
    Private,
    Public,
    Domain,
}

/// <summary>The outcome of opening one of the runtime's private stores.</summary>
public enum PhoneStoreOpen
{
    Opened,
    Busy,
    ForeignOrUnsafe,
    IoError,
}

/// <summary>A locally stored record the owner can preserve and reset from recovery.</summary>
public enum PhoneRuntimeRecord
{
    Devices,
    Ledger,
    Journal,
    Preferences,
    PresetAcks,
}

/// <summary>Plain words for a transport problem.</summary>
public static class PhoneRuntimeText
{
    public static string Transport(PhoneTransportProblem problem) => problem switch
    {
        PhoneTransportProblem.Certificate => "This PC couldn't prepare its iPhone connection certificate. Reset it from recovery, then try again.",
        PhoneTransportProblem.Tls => "This PC couldn't set up a secure iPhone connection. Reset its connection certificate from recovery, then try again.",
        PhoneTransportProblem.ListenerBlocked => "This PC couldn't listen for your iPhone. Check that your firewall allows LorleNia on private networks.",
        PhoneTransportProblem.NetworkUnavailable => "This PC isn't connected to a network your iPhone can reach.",
        PhoneTransportProblem.NoUsableAddress => "This PC has no local network address your iPhone can reach. Connect both to the same Wi-Fi.",
        _ => "This PC couldn't start the iPhone connection.",
    };
}

/// <summary>Everything the runtime needs from this machine; implemented by NativePhoneRuntimePorts.</summary>
public interface IPhoneRuntimePorts
{
    Func<long> ContinuousMilliseconds { get; }
    bool HostingSupported { get; }
    string HostName { get; }
    PhoneStoreOpen OpenPhoneOwner();
    PhoneStoreOpen OpenAccountStore();
    RcAccountController CreateAccount(Func<bool> hostingSupported);
    IHostPersistence Persistence { get; }
    ILiveWriteJournal Journal { get; }
    IPresetAckStore PresetAcks { get; }
    IHostRecoveryPort Recovery { get; }
    LiveActionPreferences LoadPreferences();
    void SavePreferences(LiveActionPreferences preferences);
    void PreserveUnreadable(PhoneRuntimeRecord record);
    ILoadoutCatalog Catalog { get; }
    IPreparationCandidateProvider Candidates { get; }
    IPhonePresetPort? Presets { get; }
    IPhoneLeagueRun CreateLeague(LiveWriteAuthority authority);
    IPhoneTransportRun CreateTransport(BridgeHost host, string hostID, Action changed);
    bool ResetHostIdentity();
    PhoneCallbackScheme CheckCallbackScheme();
    PhoneCallbackScheme RegisterCallbackScheme();
    Task DelayAsync(long milliseconds, CancellationToken cancellationToken);
    void ReleaseAccountStore();
    void ReleasePhoneOwner();
}

/// <summary>The preset library and catalogs the phone part shares with the preset screen.</summary>
public interface IPhonePresetPort
{
    PresetLibraryStore Store { get; }
    PresetCatalogProvider Catalogs { get; }
    void InitializeStorage();
}

/// <summary>One host run's League client.</summary>
public interface IPhoneLeagueRun : IAsyncDisposable
{
    IClientPort Port { get; }
    void Start();
    void Stop();
}

/// <summary>One host run's listener and discovery.</summary>
public interface IPhoneTransportRun
{
    PhoneTransportStatus Status { get; }
    /// <summary>Binds the listener and starts discovery; the result names the port and certificate pin, or the problem.</summary>
    Task<PhoneTransportStart> StartAsync(CancellationToken cancellationToken);
    IReadOnlyList<string> PairingAddresses();
    Task<bool> StopAsync(TimeSpan timeout);
}
