// Stand-in for the NetSparkleUpdater package (not served by any registry here): the updater's
// configuration base class that LorleNia.Windows' Updates/ code subclasses.
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.Configurations;

/// <summary>The updater's remembered state and the host's installed version (through its accessor).</summary>
public abstract class Configuration(IAssemblyAccessor assemblyAccessor)
{
    public IAssemblyAccessor AssemblyAccessor { get; } = assemblyAccessor
        ?? throw new ArgumentNullException(nameof(assemblyAccessor));

    /// <summary>The version the host reports as installed.</summary>
    public string InstalledVersion => AssemblyAccessor.AssemblyVersion;

    public bool CheckForUpdate { get; protected set; }
    public string? LastVersionSkipped { get; protected set; }
    public bool DidRunOnce { get; protected set; }
    public bool IsFirstRun { get; protected set; }

    /// <summary>Reads the remembered state again.</summary>
    public abstract void Reload();

    /// <summary>Called when the updater starts a session with this configuration.</summary>
    public abstract void TouchProfileTime();

    /// <summary>Called after each appcast check.</summary>
    public abstract void TouchCheckTime();

    /// <summary>Remembers a version the user chose to skip.</summary>
    public abstract void SetVersionToSkip(string version);
}
