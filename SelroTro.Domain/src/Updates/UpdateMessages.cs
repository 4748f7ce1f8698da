/*
 * Supplies the user-facing texts for update checks, downloads and installs. Fixed sentences are
 * constants, versioned ones insert the version into a set phrase, and each failure kind maps to
 * its own sentence.
 */
namespace SelroTro.Domain.Updates;

public static class UpdateMessages
{
    public const string UpToDate = "LorleNia is up to date.";
    public const string Throttled = "LorleNia checked for updates a moment ago. Try again shortly.";
    public const string Unavailable = "Updates aren't available right now.";
    /// <summary>
    /// Has no version in it; Installing(version) below is the versioned form.
    /// </summary>
    public const string InstallingUnknown = "Installing the update. LorleNia will close and reopen.";

    /// <summary>
    /// The version is inserted exactly as passed, so "2.1" yields "Version 2.1 is downloaded. …".
    /// </summary>
    public static string Ready(string version) =>
        $"Version {version} is downloaded. It installs automatically when you're not in a game.";

    public static string DownloadWaiting(string version) =>
        $"Version {version} is available. It downloads and installs automatically when you're not in a game.";

    public static string Installing(string version) =>
        $"Installing version {version}. LorleNia will close and reopen.";

    /// <summary>
    /// Each listed failure kind gets its own sentence. Any other value, such as an integer cast to
    /// the enum with no matching member, falls to the generic text instead of throwing.
    /// </summary>
    public static string For(UpdateFailureKind kind) => kind switch
    {
        UpdateFailureKind.Network => "Couldn't reach the update server. LorleNia will try again.",
        UpdateFailureKind.Unauthorized => "The update server didn't accept this beta access.",
        UpdateFailureKind.RateLimited => "The update server asked us to wait. LorleNia will try again shortly.",
        UpdateFailureKind.InvalidFeed => "The update information failed its security check, so nothing was installed.",
        UpdateFailureKind.Download => "The update download didn't finish. LorleNia will try again.",
        UpdateFailureKind.InvalidInstaller => "The downloaded update failed its security check and was discarded.",
        UpdateFailureKind.Launch => "The update installer couldn't be started. Nothing was changed.",
        UpdateFailureKind.Configuration => "Automatic updates aren't configured in this build.",
        _ => "The update couldn't be completed."
    };
}
