namespace LorleNia.Windows.Shell;

using SelroTro.Domain.Availability;
using LorleNia.Windows.Localization;

/// <summary>
/// The availability notice as a screen state. Bindings are notifying, so clearing the notice flips
/// the screen back without a rebuild.
/// </summary>
public sealed class AvailabilityViewModel : ObservableObject
{
    private AppAvailability.Notice? _notice;

    public AppAvailability.Notice? Notice
    {
        get => _notice;
        set
        {
            // Only a real change re-raises the three text properties, so setting the same notice
            // again causes no redraw.
            if (SetProperty(ref _notice, value))
            {
                OnPropertyChanged(nameof(NoticeTitle));
                OnPropertyChanged(nameof(NoticeMessage));
                OnPropertyChanged(nameof(NoticeActionLabel));
            }
        }
    }

    // A notice carrying the default English wording shows the localized text for it; a custom
    // wording is shown as it was sent.
    public string NoticeTitle => Display(Notice?.Title, "Update Required", "Update Required");
    public string NoticeMessage => Display(Notice?.Message, "This version of LorleNia is no longer supported. Please download the latest version to continue using the app.", "This version of LorleNia is no longer supported. Please download the latest version to continue using the app.");
    public string NoticeActionLabel => Display(Notice?.ActionLabel, "Download Latest Version", "Download Latest Version");

    /// <summary>
    /// A null text shows as empty. Text that matches the default ordinally is translated through
    /// the key; any other text passes through untranslated.
    /// </summary>
    private static string Display(string? shown, string defaultValue, string key) =>
        shown is null ? "" : (string.Equals(shown, defaultValue, System.StringComparison.Ordinal) ? key.Translate() : shown);

    public bool IsShowing => Notice is not null;

    /// <summary>Asks the host to close the app (same as the Quit button).</summary>
    public event System.Action? QuitRequested;

    /// <summary>Presents a notice, or clears it. Screens switch bindings when this changes.</summary>
    public void Apply(AppAvailability.Notice? notice)
    {
        // IsShowing is raised separately because the Notice setter does not notify it.
        Notice = notice;
        OnPropertyChanged(nameof(IsShowing));
    }

    /// <summary>Quit button on the replacing-screen panel.</summary>
    public void RequestQuit() => QuitRequested?.Invoke();
}
