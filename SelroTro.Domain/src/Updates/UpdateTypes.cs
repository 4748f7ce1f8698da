namespace SelroTro.Domain.Updates;

/// <summary>
/// The engine that checks for, downloads and launches updates.
/// </summary>
public interface IUpdateEngine
{
    /// <summary>
    /// Check, download and launch are separate steps; a candidate from CheckAsync feeds the later
    /// two.
    /// </summary>
    Task<UpdateCheckResult> CheckAsync();

    /// <summary>
    /// The token lets the caller defer a download that is in progress.
    /// </summary>
    Task<UpdateDownloadResult> DownloadAsync(UpdateCandidate candidate, CancellationToken deferral);

    /// <summary>
    /// finalGate is a last admission check; when it is closed the result is GateClosed and no
    /// installer starts.
    /// </summary>
    Task<UpdateLaunchResult> LaunchInstallerAsync(UpdateCandidate candidate, string installerPath, Func<bool> finalGate);

    void Cancel();
}

/// <summary>
/// The controller the app uses to drive update checks and installs.
/// </summary>
public interface IUpdaterController
{
    event Action<UpdateUIState> UpdateStateChanged;

    void Start();

    bool CanCheckForUpdates { get; }

    bool SupportsRecoveryUpdates { get; }

    /// <summary>
    /// CheckForUpdatesAsync returns a report, while this overload gives no result to the caller.
    /// </summary>
    void CheckForUpdates();

    /// <summary>
    /// A manual check ends in one of the terminal UpdateCheckStatus values.
    /// </summary>
    Task<UpdateCheckReport> CheckForUpdatesAsync();

    void SetEnabled(bool enabled);

    void InstallNow();

    void Stop();
}

/// <summary>
/// The terminal result of one manual update check.
/// </summary>
public enum UpdateCheckStatus
{
    /// <summary>The installed version is current or newer.</summary>
    UpToDate,

    /// <summary>A valid complete installer is downloaded and idle.</summary>
    UpdateReady,

    /// <summary>Work remains, but install admission is presently closed.</summary>
    UpdateDeferred,

    /// <summary>The verified installer was handed to the current framework.</summary>
    Installing,

    /// <summary>The selected source could not be reached.</summary>
    Failed,

    /// <summary>The user must retry later; the source rate limited this client.</summary>
    Throttled,

    /// <summary>No trustworthy update signal exists in this environment.</summary>
    Unavailable,
}

/// <summary>Why admission refused one update tag.</summary>
public enum UpdateRejection
{
    /// <summary>
    /// None means admission accepted the tag; every other member names the single rule that refused
    /// it.
    /// </summary>
    None,
    InstalledVersionMalformed,
    Channel,
    OperatingSystem,
    VersionMalformed,
    NotNewer,
    DownloadUrl,
    FileVersionMismatch,
    Signature,
    Length,
}

/// <summary>
/// The exact reason install is closed.
/// </summary>
public enum UpdateInstallBlock
{
    /// <summary>
    /// None means install is open; the others give the exact reason it is closed.
    /// </summary>
    None,
    Disabled,
    BetaInactive,
    /// <summary>
    /// Install waits while a game is starting, running or ending.
    /// </summary>
    GameInProgress,
}

/// <summary>Why an update step failed.</summary>
public enum UpdateFailureKind
{
    Network,
    Unauthorized,
    RateLimited,
    InvalidFeed,
    Download,
    InvalidInstaller,
    Launch,
    Configuration,
}

/// <summary>Whether an install signal is present.</summary>
public enum InstallSignal
{
    /// <summary>
    /// Unknown is distinct from Absent and must not be read as no install signal.
    /// </summary>
    Absent,
    Present,
    Unknown,
}

/// <summary>What an installer launch attempt resulted in.</summary>
public enum UpdateLaunchResult
{
    /// <summary>The verified installer was handed to the current framework.</summary>
    Launched,

    /// <summary>The install gate had closed; no installer was started.</summary>
    GateClosed,

    /// <summary>The file was not the exact verified installer; nothing started.</summary>
    InvalidInstaller,

    /// <summary>The launch failed.</summary>
    Failed,
}
