namespace LorleNia.Windows.Phone.Platform;

/// <summary>
/// Phone hosting requires Windows 10 build 19041 or later.
/// </summary>
public static class PhoneHostingSupport
{
    public const int MinimumBuild = 19041;

    /// <summary>
    /// The version check compares the build number, so every Windows 10 release from build 19041
    /// passes.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(
        10,
        0,
        MinimumBuild,
        0);
}
