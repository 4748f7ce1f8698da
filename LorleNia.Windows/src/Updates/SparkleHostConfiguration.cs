using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace LorleNia.Windows.Updates;

/// <summary>
/// Supplies NetSparkle with fixed product text and the given version instead of reflecting over the
/// calling assembly.
/// </summary>
internal sealed class SparkleHostAssemblyAccessor(string installedVersion) : IAssemblyAccessor
{
    private readonly string _version = installedVersion;

    public const string ProductName = "LorleNia Beta";

    public string AssemblyCompany => "LorleNia";
    public string AssemblyCopyright => string.Empty;
    public string AssemblyDescription => string.Empty;
    public string AssemblyTitle => ProductName;
    public string AssemblyProduct => ProductName;
    public string AssemblyVersion => _version;
}

/// <summary>
/// Configuration that reports the version given to its accessor and keeps
/// no state of its own on disk.
/// </summary>
internal sealed class SparkleHostConfiguration : Configuration
{
    /// <summary>
    /// Marks the app as already run and nothing skipped, so NetSparkle never treats a launch as
    /// first-run or skips a version.
    /// </summary>
    public SparkleHostConfiguration(IAssemblyAccessor accessor) : base(accessor)
    {
        CheckForUpdate = true;
        LastVersionSkipped = string.Empty;
        DidRunOnce = true;
        IsFirstRun = false;
    }

    // Nothing is read from or written to NetSparkle's own data directory.
    public override void Reload()
    {
    }

    public override void TouchProfileTime()
    {
    }

    public override void TouchCheckTime()
    {
    }

    /// <summary>
    /// Ignored so that no version can ever be persisted as skipped.
    /// </summary>
    public override void SetVersionToSkip(string version)
    {
    }
}

/// <summary>
/// Discards all NetSparkle log output; the engine writes its own log lines.
/// </summary>
internal sealed class QuietSparkleLogger : ILogger
{
    public void PrintMessage(string message, params object[] arguments)
    {
    }
}
