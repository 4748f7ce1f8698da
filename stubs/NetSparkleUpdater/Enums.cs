// Stand-in for the NetSparkleUpdater package (not served by any registry here): the enums that
// LorleNia.Windows' Updates/ code uses, written from those callers.
namespace NetSparkleUpdater.Enums;

/// <summary>What a signature verifier is asked to check. Only the mode the app sets exists here.</summary>
public enum SecurityMode
{
    OnlyVerifySoftwareDownloads,
}

/// <summary>The outcome of one signature check.</summary>
public enum ValidationResult
{
    Valid,
    Invalid,
}

/// <summary>The outcome of one appcast check.</summary>
public enum UpdateStatus
{
    UpdateAvailable,
    UpdateNotAvailable,
    /// <summary>The appcast was fetched but its signature or its content could not be trusted.</summary>
    CouldNotDetermine,
}

/// <summary>What the updater does after a download. Download-only: the host installs on its own call.</summary>
public enum UserInteractionMode
{
    DownloadNoInstall,
}

/// <summary>Why <see cref="SparkleUpdater.InstallUpdate"/> did not run the installer.</summary>
public enum InstallUpdateFailureReason
{
    /// <summary>The downloaded installer is not at the path given.</summary>
    FileNotFound,
    /// <summary>The downloaded installer's signature does not verify.</summary>
    InvalidSignature,
}
