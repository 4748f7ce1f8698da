namespace LorleNia.Windows.Shell;

using SelroTro.Domain.Updates;
using LorleNia.Windows.Localization;

/// <summary>
/// The auto-update banner as a screen-level overlay state: a checking or ready notice slides in
/// above the normal screen without taking the window over. The banner is hidden while the channel
/// is idle and there is nothing to say.
/// </summary>
public sealed class UpdateBannerViewModel : ObservableObject
{
    /// <summary>
    /// One-time disclosure of automatic beta updates.
    /// </summary>
    public static string DisclosureText => "Automatic updates are on: new beta versions download in the background and install by themselves when you're not in a game. LorleNia closes and reopens for a few seconds.".Translate();

    /// <summary>Translated notice while the app is checking for updates.</summary>
    public static string CheckingText => "Checking for updates…".Translate();

    private UpdateUIState _state = UpdateUIState.Idle;
    private string? _notice;
    private bool _disclosurePending;

    /// <summary>Install clicked; the host starts the automatic chain.</summary>
    public event System.Action? InstallRequested;

    /// <summary>Retry clicked on a failed bundle install.</summary>
    public event System.Action? RetryRequested;

    /// <summary>Dismiss clicked on the one-time channel disclosure.</summary>
    public event System.Action? DisclosureAcknowledged;

    /// <summary>True while there is a state, a notice or a one-time disclosure worth showing.</summary>
    public bool IsVisible => _state is not UpdateUIState.IdleState || _notice is not null || _disclosurePending;

    /// <summary>
    /// Only the ready and awaiting-safe-phase states can be critical; updating and failed states
    /// never count as critical here.
    /// </summary>
    public bool IsCritical => _state is UpdateUIState.UpdateReadyState { IsCritical: true }
        or UpdateUIState.AwaitingSafePhaseState { IsCritical: true };

    public bool AwaitingSafePhase => _state is UpdateUIState.AwaitingSafePhaseState;
    public bool IsUpdating => _state is UpdateUIState.UpdatingState;
    public bool IsFailed => _state is UpdateUIState.FailedState;
    public bool CanInstallNow => _state is UpdateUIState.UpdateReadyState;
    public bool CanRetry => _state is UpdateUIState.FailedState;

    /// <summary>Shows the one-time channel disclosure unless an update is installing.</summary>
    public bool ShowDisclosure => _disclosurePending && !IsUpdating;

    /// <summary>Notice is up but no update is pending, and it is not the checking notice.</summary>
    public bool CanDismissNotice => _state is UpdateUIState.IdleState && _notice is not null && _notice != CheckingText;

    /// <summary>Ready or late-applying build: link to the published "What's new" notes.</summary>
    public bool ShowWhatsChanged => _state is UpdateUIState.UpdateReadyState or UpdateUIState.AwaitingSafePhaseState;

    /// <summary>Hide the notification text pill when there is nothing meaningful to say beside actions.</summary>
    public bool HasTitle => Title.Length > 0;

    /// <summary>
    /// The notice text is only used when the state matches no other case; the idle state falls
    /// through to it.
    /// </summary>
    public string Title => _state switch
    {
        UpdateUIState.AwaitingSafePhaseState { IsCritical: true } => "A required update is ready and will install when you finish your current game.".Translate(),
        UpdateUIState.AwaitingSafePhaseState => "An update is ready and will install when you finish your current game.".Translate(),
        UpdateUIState.UpdateReadyState { IsCritical: true } => "A required update is ready.".Translate(),
        UpdateUIState.UpdateReadyState => "An update is ready to install.".Translate(),
        UpdateUIState.UpdatingState updating => string.IsNullOrEmpty(updating.Version)
            ? "Installing the update. LorleNia will close and reopen.".Translate()
            : "Installing version {0}. LorleNia will close and reopen.".Translate(updating.Version),
        UpdateUIState.FailedState failed => failed.Message.Translate(),
        _ => _notice ?? "",
    };

    internal static string Localized(string key, params object[] args) => key.Translate(args);

    /// <summary>Shows a post-check report as a status notice. The text is built here from the
    /// structured version where there is one; otherwise the report's message is translated.
    /// Callers run this on the UI thread.</summary>
    public void ShowReport(UpdateCheckReport report)
    {
        var version = report.Version;
        // A ready or available status with no version falls to the default arm and translates the
        // report's own message. Installing always gets the built text.
        string? notice = report.Status switch
        {
            UpdateCheckStatus.UpdateReady when !string.IsNullOrEmpty(version)
                => Localized("Version {0} is downloaded. It installs automatically when you're not in a game.", version),
            UpdateCheckStatus.UpdateDeferred when !string.IsNullOrEmpty(version)
                => Localized("Version {0} is available. It downloads and installs automatically when you're not in a game.", version),
            UpdateCheckStatus.Installing => string.IsNullOrEmpty(version)
                ? Localized("Installing the update. LorleNia will close and reopen.")
                : Localized("Installing version {0}. LorleNia will close and reopen.", version),
            _ => Localized(report.Message),
        };
        // ShowNotice turns blank text into no notice, so an empty report message hides the pill.
        ShowNotice(notice);
    }

    public string Disclosure => DisclosureText;

    /// <summary>Applies a state from the auto-update model (UI thread).</summary>
    public void Apply(UpdateUIState state)
    {
        _state = state;
        // A non-idle state drops any idle notice. Returning to idle later does not bring the old
        // notice back.
        if (state is not UpdateUIState.IdleState)
        {
            _notice = null;
        }
        RaiseAll();
    }

    /// <summary>Shows menu, startup, or check-result feedback while the channel is idle.</summary>
    public void ShowNotice(string? notice)
    {
        _notice = string.IsNullOrWhiteSpace(notice) ? null : notice;
        RaiseAll();
    }

    /// <summary>Keeps the one-time first-use disclosure visible until acknowledged.</summary>
    public void ShowDisclosureUntilAcknowledged()
    {
        // Repeat calls while the disclosure is pending raise no notifications.
        if (_disclosurePending)
        {
            return;
        }
        _disclosurePending = true;
        RaiseAll();
    }

    /// <summary>Install button or menu. Only actionable while an update is ready.</summary>
    public void RequestInstall()
    {
        // Guarded so a stale button or menu click outside the ready state raises no event.
        if (CanInstallNow)
        {
            InstallRequested?.Invoke();
        }
    }

    /// <summary>Retry button. Only actionable while the bundle install failed.</summary>
    public void RequestRetry()
    {
        if (CanRetry)
        {
            RetryRequested?.Invoke();
        }
    }

    /// <summary>Dismiss on the one-time channel disclosure.</summary>
    public void AcknowledgeDisclosure()
    {
        if (!_disclosurePending)
        {
            return;
        }
        // The flag is cleared and bindings refreshed before the event fires, so handlers see the
        // disclosure as already gone.
        _disclosurePending = false;
        RaiseAll();
        DisclosureAcknowledged?.Invoke();
    }

    /// <summary>Dismiss on an idle notice.</summary>
    public void DismissNotice()
    {
        if (CanDismissNotice)
        {
            // Uses ShowNotice(null) so the dependent flags are raised along with the cleared text.
            ShowNotice(null);
        }
    }

    /// <summary>Bindings are one-way: fire every dependent notification whenever anything changes.</summary>
    private void RaiseAll()
    {
        // Every derived property reads the same three fields, so any field change must re-raise
        // all of them. Add any new derived property to this list.
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(IsCritical));
        OnPropertyChanged(nameof(AwaitingSafePhase));
        OnPropertyChanged(nameof(IsUpdating));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(CanInstallNow));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(ShowDisclosure));
        OnPropertyChanged(nameof(CanDismissNotice));
        OnPropertyChanged(nameof(ShowWhatsChanged));
        OnPropertyChanged(nameof(HasTitle));
        OnPropertyChanged(nameof(Title));
    }
}
