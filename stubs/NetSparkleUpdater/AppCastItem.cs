// Stand-in for the NetSparkleUpdater package (not served by any registry here): the appcast item,
// the check result and the event delegates that LorleNia.Windows' Updates/ code uses.
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;

namespace NetSparkleUpdater;

/// <summary>One update offered by the appcast.</summary>
public class AppCastItem
{
    public string? Title { get; set; }
    public string? Version { get; set; }
    public string? Channel { get; set; }
    public string? OperatingSystem { get; set; }
    public string? DownloadLink { get; set; }
    /// <summary>Base64 Ed25519 signature of the installer's bytes.</summary>
    public string? DownloadSignature { get; set; }
    /// <summary>The installer's length in bytes, as the appcast states it.</summary>
    public long UpdateSize { get; set; }
    public bool IsCriticalUpdate { get; set; }
}

/// <summary>The result of one appcast check: its status and the items that passed the filter.</summary>
public class UpdateInfo(UpdateStatus status, List<AppCastItem>? updates = null)
{
    public UpdateStatus Status { get; set; } = status;
    public List<AppCastItem> Updates { get; set; } = updates ?? [];
}

public delegate void DownloadFromPathToPathEvent(object sender, string from, string to);

public delegate void DownloadProgressEvent(object sender, ItemDownloadProgressEventArgs args);

public delegate void DownloadEvent(AppCastItem item, string path);

public delegate void DownloadErrorEvent(AppCastItem item, string? path, Exception exception);

/// <summary>Raised when <see cref="SparkleUpdater.InstallUpdate"/> refuses to run the installer.</summary>
public delegate bool InstallUpdateFailure(InstallUpdateFailureReason reason, string? path);
