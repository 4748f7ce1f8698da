using SelroTro.Domain.Availability;
using SelroTro.Domain.Storage;

namespace LorleNia.Windows;

/// <summary>
/// What this running build is: whether it holds the single-instance lock, the settings store it
/// was configured with, and which availability fields the status service judges it by (the
/// Windows app reads the Windows fields).
/// </summary>
public static class BuildIdentity
{
    /// <summary>Set at startup: true only when this process owns the single-instance mutex.</summary>
    public static bool HasExclusiveInstance { get; set; }

    public static IKeyValueStore? Store { get; private set; }

    public static void ConfigureStore(IKeyValueStore store) =>
        Store = store ?? throw new ArgumentNullException(nameof(store));

    public static AppAvailability.Scope AvailabilityScope => AppAvailability.Scope.Windows;
}
