/*
 * Backs the phone companion page: it turns PhoneRuntime snapshots into bindable text, flags and
 * row lists, and turns button commands into runtime calls. Runtime updates reach Refresh through
 * AttachRuntime and the runtime's Changed event. Refresh keeps the newest snapshot, reconciles
 * sign-in and pairing state, rebuilds the action, device and recovery rows, and raises a change
 * for every property. Commands run through ExecuteAsync, and the Run*Async helpers capture the
 * runtime when they start and drop results once a different runtime is attached. Local dialog
 * state is kept in fields and cleared together whenever the runtime changes or the instance is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LorleNia.Windows.Phone.Platform;
using LorleNia.Windows.Phone.Runtime;
using LorleNia.Windows.Phone.UI.Presets;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Account;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.UI;

public sealed partial class PhoneViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Fallback message shown when a command throws or a pairing request fails without a runtime
    /// error of its own. ExecuteAsync and BeginPairingAsync both use it.
    /// </summary>
    private const string CommandFailure = "This PC couldn't complete the request. Try again.";

    /// <summary>
    /// Called by SetupAsync to opt in. It may return null, which leaves the current runtime
    /// attached. SetupAsync judges success from the resulting snapshot, not from the return value.
    /// </summary>
    private readonly Func<Task<PhoneRuntime?>> ensureOptIn;
    private readonly Action openLive;
    private readonly Action openNetworkSettings;
    /// <summary>
    /// Captured from the constructing thread, so the instance must be created on the UI dispatcher
    /// thread. The clock timer, VerifyAccess checks and event marshalling all use this dispatcher.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Drives countdowns and time-based labels. RefreshBindings starts it only while a pairing code
    /// is showing, the sign-in code step is open, or phone access is granted, and stops it
    /// otherwise.
    /// </summary>
    private readonly DispatcherTimer clockTimer;
    /// <summary>
    /// The attached runtime. Every async helper compares its captured owner against this field, so
    /// results from a runtime that was replaced are dropped.
    /// </summary>
    private PhoneRuntime? runtime;
    /// <summary>
    /// Latest runtime snapshot. Refresh drops updates whose Revision is lower than the stored one,
    /// so a late event cannot roll the view back.
    /// </summary>
    private PhoneRuntimeSnapshot? snapshot;
    private PresetLibraryViewModel? presets;
    private bool disposed;
    /// <summary>
    /// Each busy flag guards one group of operations. RunAccountAsync checks only accountBusy and
    /// RunAdminAsync checks only adminBusy, so an account call and an admin call can overlap.
    /// </summary>
    private bool setupBusy;
    private bool adminBusy;
    private bool billingBusy;
    private bool accountBusy;
    private bool presetBusy;
    private bool submittingSignIn;
    private string? setupError;
    private string? adminError;
    /// <summary>
    /// Holds the exact error object the user dismissed. AdminErrorText compares by reference, so a
    /// later error with the same kind and text still shows.
    /// </summary>
    private PhoneRuntimeError? dismissedRuntimeError;
    private string? preferenceError;
    private string? billingError;
    private string? signInError;
    private PhoneDeviceRow? removingDevice;
    private PhoneRecoveryRow? recovery;
    private bool confirmingSignOut;
    private bool signInOpen;
    /// <summary>
    /// Set when the user picks email sign-in before setup has finished. ResolvePendingSignIn opens
    /// the sign-in dialog once setup is done and the account state has settled.
    /// </summary>
    private bool signInAfterSetup;
    /// <summary>
    /// Bumped whenever sign-in is opened or cleared. RunSignInAsync compares the value it captured
    /// before awaiting, so an answer that belongs to an earlier attempt is ignored.
    /// </summary>
    private int signInGeneration;
    private string section = "Devices";
    private string signInEmail = "";
    private string signInCode = "";
    private PairStage pairStage;
    private bool pairStartPending;
    /// <summary>
    /// Bumped by each BeginPairingAsync and by ClearPairing. A pairing request that finishes under
    /// an older generation cancels its offer instead of showing it.
    /// </summary>
    private int pairGeneration;
    private PhonePairingOffer? pairOffer;
    /// <summary>
    /// Device IDs present when pairing began. A device ID outside this set that is not pending
    /// removal marks the pairing as successful.
    /// </summary>
    private HashSet<string>? devicesBeforePairing;
    private string? pairedDeviceId;
    private string? pairingError;
    private string? pairingFeedback;

    /// <summary>
    /// openLive and explicitEnsureOptIn must be non-null. When no network-settings action is given,
    /// OpenWindowsNetworkSettings is used.
    /// </summary>
    public PhoneViewModel(Func<Task<PhoneRuntime?>> explicitEnsureOptIn, Action openLive, Action? openNetworkSettings = null)
    {
        ensureOptIn = explicitEnsureOptIn ?? throw new ArgumentNullException(nameof(explicitEnsureOptIn));
        this.openLive = openLive ?? throw new ArgumentNullException(nameof(openLive));
        this.openNetworkSettings = openNetworkSettings ?? OpenWindowsNetworkSettings;
        // Four ticks per second at Background priority on the captured dispatcher. The timer is
        // only created here; RefreshBindings decides when it runs.
        clockTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        clockTimer.Tick += OnClockTick;
        // One row for each supported kind, built once. The rows call back into ChangePreference,
        // and ProjectHost updates them in place rather than replacing the list.
        ActionRows = LiveActionPreferences.SupportedKinds
            .Select(kind => new PhoneActionRow(kind, ChangePreference))
            .ToArray();

        // Commands made through Command() also refuse after disposal, and ExecuteAsync checks
        // canExecute again when they run. Setup stays disabled while it is running and after the
        // snapshot reports opt-in.
        SetUpPhoneCommand = Command(SetupAsync, () => !setupBusy && !IsSetupOpened);
        // Section changes need a finished setup and no open dialog. Unknown names are refused here
        // and again inside SelectSectionAsync.
        SelectSectionCommand = Command<string>(SelectSectionAsync, name => IsDestinationVisible && IsSection(name) && !IsModalOpen);
        OpenDevicesCommand = Command(() => SelectSectionAsync("Devices"), () => IsDestinationVisible);
        OpenLiveCommand = new RelayCommand(OpenLive, null);
        ShowSignInCommand = new RelayCommand(ShowSignIn, () => IsSignedOut && !IsModalOpen);
        // Allowed before setup, because ContinueWithEmailAsync runs setup first. After setup it is
        // allowed only while signed out. It is blocked while a setup-then-sign-in is already
        // pending.
        ContinueWithEmailCommand = Command(
            ContinueWithEmailAsync,
            () => !setupBusy && !signInAfterSetup && !IsModalOpen && (!IsSetupOpened || IsSignedOut));
        // Sends the current email text. The step change to code entry comes from the runtime:
        // IsSignInCodeStep turns true once the snapshot carries a PendingFlow.
        ContinueEmailCommand = Command(
            () => RunSignInAsync(r => r.BeginSignInAsync(SignInEmail)),
            () => IsSignInEmailStep && !IsSigningIn && !string.IsNullOrWhiteSpace(SignInEmail));
        // Blocked once the flow's expiry has passed. CodeExpired rounds the time left up to whole
        // seconds, so a code with 1 ms left is still accepted.
        SubmitCodeCommand = Command(
            SubmitCodeAsync,
            () => IsSignInCodeStep && !IsSigningIn && !CodeExpired && !string.IsNullOrWhiteSpace(SignInCode));
        PasteCodeCommand = new RelayCommand(PasteCode, () => IsSignInCodeStep && !IsSigningIn);
        ResendCommand = Command(ResendAsync, () => CanResend);
        UseDifferentEmailCommand = new RelayCommand(() => ResetSignIn(true), () => IsSignInOpen);
        CancelSignInCommand = new RelayCommand(() => ResetSignIn(false), () => IsSignInOpen);
        RetryConfirmCommand = Command(
            () => RunAccountAsync(r => r.RetryConfirmAsync()),
            () => IsAccountUnconfirmed && !accountBusy);
        // Only opens the confirmation dialog. ConfirmSignOutCommand performs the sign-out. It
        // needs a session identity, so it also works for unconfirmed or checking sessions that
        // have one.
        RequestSignOutCommand = new RelayCommand(
            () =>
            {
                confirmingSignOut = true;
                RefreshBindings();
            },
            () => Account?.Session.Identity is not null && !IsModalOpen && !accountBusy);
        ConfirmSignOutCommand = Command(SignOutAsync, () => IsConfirmingSignOut && !accountBusy);
        CancelSignOutCommand = new RelayCommand(
            () =>
            {
                confirmingSignOut = false;
                RefreshBindings();
            },
            null);
        RegisterCallbackCommand = Command(RegisterCallbackAsync, () => CanRegisterCallback && !accountBusy);
        RefreshEntitlementCommand = Command(
            () => RunBillingAsync(r => r.RefreshSubscriptionAsync()),
            () => IsSignedIn && !IsBillingBusy);
        StartCheckoutCommand = Command(
            () => RunBillingAsync(r => r.OpenCheckoutAsync()),
            () => CanStartCheckout && !IsBillingBusy);
        ManageBillingCommand = Command(
            () => RunBillingAsync(r => r.OpenManageSubscriptionAsync()),
            () => CanManageBilling && !IsBillingBusy);
        StopWaitingCommand = new RelayCommand(StopWaiting, () => HasBillingHandoff);
        // Opening pairing counts as a dialog, so NewCodeCommand skips the IsModalOpen check. It is
        // reachable only from the failed or expired stage inside that dialog.
        PairCommand = Command(BeginPairingAsync, () => CanPair && !IsModalOpen && !pairStartPending);
        NewCodeCommand = Command(
            BeginPairingAsync,
            () => CanPair && !pairStartPending && (IsPairingFailed || IsPairingExpired));
        ClosePairingCommand = new RelayCommand(ClosePairing, () => IsPairingOpen);
        // Copying is offered only while the offer has time left. RemainingMs reaches 0 when the
        // offer has expired or when the clock cannot be read.
        CopyCodeCommand = new RelayCommand(CopyCode, () => IsPairingShowing && RemainingMs > 0);
        PairedOpenActionsCommand = Command(() => OpenPairedSectionAsync("Actions"), () => IsPairingPaired);
        PairedOpenPresetsCommand = Command(() => OpenPairedSectionAsync("Presets"), () => IsPairingPaired && CanOpenPresets);
        TryAgainCommand = Command(RetryHostAsync, () => CanTryAgain && !adminBusy);
        RestartHostCommand = Command(() => RunAdminAsync(r => r.RestartHostAsync()), () => IsSignedIn && !adminBusy);
        // Goes through InvokeLocalAction, so a failure to launch shows as an admin error instead
        // of escaping the command.
        OpenNetworkSettingsCommand = new RelayCommand(() => InvokeLocalAction(this.openNetworkSettings), null);
        DismissAdminErrorCommand = new RelayCommand(DismissAdminError, null);
        // Re-reads the attached runtime's current snapshot through Refresh; no runtime call is
        // made.
        CheckAgainCommand = new RelayCommand(() => Refresh(runtime), null);
        ReloadPreferencesCommand = Command(ReloadPreferencesAsync, () => ActionsAvailable && !adminBusy);
        // The guard is repeated inside the action because Execute can be called without a prior
        // CanExecute check. The chosen row is held until it is confirmed or cancelled.
        RequestRemoveCommand = new RelayCommand<PhoneDeviceRow>(
            row =>
            {
                if (row is null || IsModalOpen || adminBusy)
                {
                    return;
                }
                removingDevice = row;
                RefreshBindings();
            },
            row => row is not null && !IsModalOpen && !adminBusy);
        ConfirmRemoveCommand = Command(RemoveAsync, () => RemovingDevice is not null && !adminBusy);
        CancelRemoveCommand = new RelayCommand(
            () =>
            {
                removingDevice = null;
                RefreshBindings();
            },
            null);
        // Built with Command<T>, so a null row does nothing. The retry is an admin operation and
        // is blocked while another one runs.
        RetrySyncCommand = Command<PhoneDeviceRow>(
            row => RunAdminAsync(r => r.RetryPresetSyncAsync(row.Id)),
            row => row is not null && row.CanRetrySync && !adminBusy);
        // OpenRecovery looks the row up again by key in the current list before opening the
        // confirmation.
        RequestRecoveryConfirmCommand = new RelayCommand<PhoneRecoveryRow>(
            OpenRecovery,
            row => row != null && !IsModalOpen && !adminBusy);
        ConfirmRecoveryCommand = Command(ApplyRecoveryAsync, () => IsConfirmingRecovery && !adminBusy);
        CancelRecoveryConfirmCommand = new RelayCommand(
            () =>
            {
                recovery = null;
                RefreshBindings();
            },
            null);
    }

    /// <summary>
    /// Closed means no pairing dialog. Requesting covers the wait for BeginPairingAsync, and
    /// Showing has a live offer with a QR image. Expired, Failed and Paired are end states that
    /// stay visible until the dialog is closed.
    /// </summary>
    private enum PairStage
    {
        Closed = 0,
        Requesting = 1,
        Showing = 2,
        Expired = 3,
        Failed = 4,
        Paired = 5,
    }

    public ICommand SetUpPhoneCommand { get; }
    public ICommand SelectSectionCommand { get; }
    public ICommand OpenDevicesCommand { get; }
    public ICommand OpenLiveCommand { get; }
    public ICommand ShowSignInCommand { get; }
    public ICommand ContinueWithEmailCommand { get; }
    public ICommand ContinueEmailCommand { get; }
    public ICommand SubmitCodeCommand { get; }
    public ICommand PasteCodeCommand { get; }
    public ICommand ResendCommand { get; }
    public ICommand UseDifferentEmailCommand { get; }
    public ICommand CancelSignInCommand { get; }
    public ICommand RetryConfirmCommand { get; }
    public ICommand RequestSignOutCommand { get; }
    public ICommand ConfirmSignOutCommand { get; }
    public ICommand CancelSignOutCommand { get; }
    public ICommand RegisterCallbackCommand { get; }
    public ICommand RefreshEntitlementCommand { get; }
    public ICommand StartCheckoutCommand { get; }
    public ICommand ManageBillingCommand { get; }
    public ICommand StopWaitingCommand { get; }
    public ICommand PairCommand { get; }
    public ICommand NewCodeCommand { get; }
    public ICommand ClosePairingCommand { get; }
    public ICommand CopyCodeCommand { get; }
    public ICommand PairedOpenActionsCommand { get; }
    public ICommand PairedOpenPresetsCommand { get; }
    public ICommand TryAgainCommand { get; }
    public ICommand RestartHostCommand { get; }
    public ICommand OpenNetworkSettingsCommand { get; }
    public ICommand DismissAdminErrorCommand { get; }
    public ICommand CheckAgainCommand { get; }
    public ICommand ReloadPreferencesCommand { get; }
    public ICommand RequestRemoveCommand { get; }
    public ICommand ConfirmRemoveCommand { get; }
    public ICommand CancelRemoveCommand { get; }
    public ICommand RetrySyncCommand { get; }
    public ICommand RequestRecoveryConfirmCommand { get; }
    public ICommand ConfirmRecoveryCommand { get; }
    public ICommand CancelRecoveryConfirmCommand { get; }

    /// <summary>
    /// Replaced by ProjectHost only when SequenceEqual reports a difference, so bindings keep the
    /// same list while nothing changed.
    /// </summary>
    public IReadOnlyList<PhoneDeviceRow> Devices { get; private set; } = Array.Empty<PhoneDeviceRow>();

    /// <summary>
    /// Replaced by BuildRecoveryRows only when the displayed content of the rows differs.
    /// </summary>
    public IReadOnlyList<PhoneRecoveryRow> RecoveryIssues { get; private set; } = Array.Empty<PhoneRecoveryRow>();

    public IReadOnlyList<PhoneActionRow> ActionRows { get; }

    // Account

    private RcAccountSnapshot? Account => snapshot?.Account;

    /// <summary>
    /// Used while the runtime is still starting and has no account yet. Any other missing account
    /// counts as unsupported, as the next property shows.
    /// </summary>
    public bool IsAccountStarting =>
        Account is null && snapshot?.Phase is PhoneRuntimePhase.Initializing or PhoneRuntimePhase.Transitioning;

    public bool IsAccountUnsupported => Account is null && !IsAccountStarting;

    public bool IsSignedOut => Account is { } account && account.Session.Kind == RcSessionKind.SignedOut;

    public bool IsAccountChecking => Account is { } account && account.Session.Kind == RcSessionKind.Checking;

    public bool IsAccountUnconfirmed => Account is { } account && account.Session.Kind == RcSessionKind.Unconfirmed;

    public bool IsSignedIn => Account is { } account && account.Session.Kind == RcSessionKind.SignedIn;

    public string AccountMaskedEmail => Account?.Session.Identity?.MaskedEmail ?? "";

    public bool IsConfirmingSignOut => confirmingSignOut;

    public bool CanRegisterCallback =>
        snapshot?.CallbackScheme is PhoneCallbackScheme.NeedsRegistration or PhoneCallbackScheme.Failed;

    public string? CallbackNoticeText => snapshot?.CallbackScheme switch
    {
        PhoneCallbackScheme.Foreign => "Another app handles sign-in links on this PC. Enter the email code here.",
        PhoneCallbackScheme.NeedsRegistration => "Enable sign-in links on this PC or enter the email code here.",
        PhoneCallbackScheme.Failed => "This PC couldn't enable sign-in links. You can still enter the email code.",
        _ => null,
    };

    public string? SessionNoticeText => Account?.SessionNotice switch
    {
        RcSessionNotice.SessionEnded => "Your session ended. Sign in again to continue.",
        RcSessionNotice.CouldNotConfirm => "This PC couldn't confirm your saved session. Try again.",
        _ => null,
    };

    public string? StorageProblemText => Account?.StorageProblem switch
    {
        RcStorageProblem.Unreadable => "This PC couldn't read the saved sign-in. Sign in again to continue.",
        RcStorageProblem.SaveFailed => "This PC couldn't save your sign-in. Sign in again to continue.",
        RcStorageProblem.ClearFailed => "You signed out. This PC couldn't clear its saved session, so it will not use it.",
        _ => null,
    };

    public string? AccountServiceFailureText => snapshot?.Phase switch
    {
        PhoneRuntimePhase.OwnerBusy => PhoneRuntimeError.OwnerBusy.Text,
        PhoneRuntimePhase.StoreUnavailable => PhoneRuntimeError.StoreUnavailable.Text,
        PhoneRuntimePhase.ShutDown => PhoneRuntimeError.ShutDown.Text,
        _ => null,
    };

    public bool IsSignInOpen => signInOpen;

    /// <summary>
    /// The step comes from the snapshot rather than a local field. A pending flow in the account
    /// means code entry; none means email entry.
    /// </summary>
    public bool IsSignInEmailStep => IsSignInOpen && Account?.PendingFlow is null;

    public bool IsSignInCodeStep => IsSignInOpen && Account?.PendingFlow is not null;

    /// <summary>
    /// Combines the local in-flight flag with the account's own flag, so the buttons also stay
    /// disabled during sign-in work the runtime started on its own, such as a link callback.
    /// </summary>
    public bool IsSigningIn => submittingSignIn || (Account?.IsSigningIn ?? false);

    public string SignInEmail
    {
        get => signInEmail;
        set
        {
            // Null is stored as empty text. Command availability is queried again only when
            // SetProperty reports a real change, so Continue enables as the user types.
            if (SetProperty(ref signInEmail, value ?? "", nameof(SignInEmail)))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string SignInCode
    {
        get => signInCode;
        set
        {
            if (SetProperty(ref signInCode, value ?? "", nameof(SignInCode)))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Rounds up. A resend time 1,500 ms away gives 2, and a time already passed gives 0, which
    /// enables Resend.
    /// </summary>
    private long ResendSeconds => Account?.PendingFlow is { } flow ? SecondsUntil(flow.ResendAtMs) : 0;

    private bool CodeExpired => Account?.PendingFlow is { } flow && SecondsUntil(flow.ExpiresAtMs) == 0;

    public bool CanResend => IsSignInCodeStep && !IsSigningIn && ResendSeconds == 0;

    /// <summary>
    /// With 12.3 s left the label reads "Resend in 13s". It changes to the plain label once
    /// SecondsUntil returns 0.
    /// </summary>
    public string ResendLabel => ResendSeconds <= 0 ? "Resend code" : $"Resend in {ResendSeconds}s";

    /// <summary>
    /// A local error wins, then the runtime's sign-in notice, then an expiry message. Notice kinds
    /// not listed fall through to the expiry check.
    /// </summary>
    public string? SignInNoticeText
    {
        get
        {
            if (signInError is not null)
            {
                return signInError;
            }

            if (Account?.SignInNotice is { } notice)
            {
                switch (notice.Kind)
                {
                    case RcSignInNoticeKind.WrongCode:
                        // Value carries the remaining attempts when the runtime knows them.
                        // Otherwise a generic mismatch text is shown.
                        return notice.Value is { } attemptsLeft
                            ? $"That code didn't match. Attempts left: {attemptsLeft}."
                            : "That code didn't match. Check your email and try again.";
                    case RcSignInNoticeKind.Wait:
                        return notice.Value is { } waitSeconds
                            ? $"Wait {waitSeconds} seconds before trying again."
                            : "Wait a moment before trying again.";
                    case RcSignInNoticeKind.InvalidEmail:
                        return "Enter a valid email address.";
                    case RcSignInNoticeKind.InvalidCodeFormat:
                        return "Enter the six-digit code from your email.";
                    case RcSignInNoticeKind.ExpiredCode:
                        return "That code expired. Request a new code.";
                    case RcSignInNoticeKind.TooManyAttempts:
                        return "Too many attempts. Wait before requesting another code.";
                    case RcSignInNoticeKind.FlowRejected:
                        return "This code can no longer be used. Start sign-in again.";
                    case RcSignInNoticeKind.Offline:
                        return "This PC couldn't reach the sign-in service. Check your connection.";
                    case RcSignInNoticeKind.ServiceUnavailable:
                        return "Sign-in is unavailable right now. Try again shortly.";
                    case RcSignInNoticeKind.LinkNotForThisMac:
                        return "That link is for a different sign-in attempt. Use the code from the email you requested on this PC.";
                    case RcSignInNoticeKind.SaveFailed:
                        return "This PC couldn't save your session, so it signed you out. Try again.";
                    case RcSignInNoticeKind.Unexpected:
                        return "This PC couldn't complete sign-in. Try again.";
                }
            }

            // Appears without any runtime notice once the code's expiry passes. The clock tick
            // raises this property during the code step so the text shows on time.
            return IsSignInCodeStep && CodeExpired ? "That code expired. Request a new code." : null;
        }
    }

    /// <summary>
    /// The welcome stays up through setup and while a sign-in is waiting for setup to finish, so
    /// the page does not flash the host view in between.
    /// </summary>
    public bool ShowAccountWelcome => !IsSetupOpened || IsSignedOut || signInAfterSetup;

    public bool IsSetupConsentVisible => !IsSetupOpened;

    public bool IsAccountPreparing => setupBusy || signInAfterSetup;

    /// <summary>
    /// True only for a lock whose reason is NotSubscribed. Other lock reasons show the access card
    /// instead of the promo.
    /// </summary>
    private bool IsNotSubscribed =>
        IsSignedIn && Account?.PhoneAccess is RcPhoneAccess.Locked { Reason: RcPhoneLockReason.NotSubscribed };

    public bool ShowPhonePromo => !IsSetupOpened || IsSignedOut || IsNotSubscribed;

    /// <summary>
    /// The access card and the promo are exclusive: the card shows only when access is missing and
    /// the promo is hidden.
    /// </summary>
    public bool ShowAccessCard => !IsAccessGranted && !ShowPhonePromo;

    /// <summary>
    /// Hidden only when the user is signed out and the runtime is idle because of that sign-out.
    /// Other idle reasons still show the header.
    /// </summary>
    public bool ShowHostStateHeader =>
        !IsSignedOut || !(snapshot is { Phase: PhoneRuntimePhase.Idle, IdleReason: PhoneIdleReason.SignedOut });

    public string PromoRequirementText => IsNotSubscribed
        ? "You're signed in. iPhone features need an active iPhone subscription on this account."
        : "iPhone features need a LorleNia account with an iPhone subscription.";

    public string PromoAccountButtonText => IsNotSubscribed ? "Open Account" : "Create Account or Sign In";

    public string? PromoUnsupportedText => IsSetupOpened ? null : HostingUnsupportedText;

    /// <summary>
    /// Bumping the generation makes any answer from an earlier sign-in attempt arrive stale. It
    /// does nothing while signed in or while another dialog is open.
    /// </summary>
    private void ShowSignIn()
    {
        if (!IsSignedOut || IsModalOpen)
        {
            return;
        }
        signInGeneration++;
        signInOpen = true;
        signInError = null;
        RefreshBindings();
    }

    /// <summary>
    /// Before setup, this runs setup and then lets ResolvePendingSignIn decide. If setup did not
    /// opt in, the pending flag is cleared so the button works again. If the account is still
    /// starting or checking, the flag stays and a later Refresh resolves it.
    /// </summary>
    private async Task ContinueWithEmailAsync()
    {
        if (disposed || setupBusy || signInAfterSetup || IsModalOpen)
        {
            return;
        }
        if (IsSetupOpened)
        {
            ShowSignIn();
            return;
        }

        signInAfterSetup = true;
        await SetupAsync();
        if (disposed)
        {
            return;
        }
        if (!IsSetupOpened)
        {
            signInAfterSetup = false;
        }
        ResolvePendingSignIn();
        RefreshBindings();
    }

    /// <summary>
    /// Waits until setup is done and the account is neither starting nor checking. From then on the
    /// pending flag is cleared either way, and the dialog opens only if the user is signed out and
    /// no other dialog is open. Callers refresh bindings afterwards.
    /// </summary>
    private void ResolvePendingSignIn()
    {
        if (!signInAfterSetup || !IsSetupOpened || IsAccountStarting || IsAccountChecking)
        {
            return;
        }
        signInAfterSetup = false;
        if (!IsSignedOut || IsModalOpen)
        {
            return;
        }
        signInGeneration++;
        signInOpen = true;
        signInError = null;
    }

    /// <summary>
    /// Public and dispatcher-bound. It only drops the pending intent to open sign-in after setup;
    /// setup itself keeps running.
    /// </summary>
    public void CancelPendingSignIn()
    {
        dispatcher.VerifyAccess();
        if (disposed || !signInAfterSetup)
        {
            return;
        }
        signInAfterSetup = false;
        RefreshBindings();
    }

    /// <summary>
    /// Captures the runtime and the sign-in generation before awaiting. An exception becomes an
    /// Unexpected error. The result is discarded when the instance was disposed, the attempt was
    /// reset, or another runtime was attached, because the local flags then belong to a newer
    /// state.
    /// </summary>
    private async Task RunSignInAsync(Func<PhoneRuntime, Task<PhoneRuntimeError?>> execute)
    {
        var owner = runtime;
        if (owner is null)
        {
            return;
        }

        var generation = signInGeneration;
        submittingSignIn = true;
        signInError = null;
        RefreshBindings();
        PhoneRuntimeError? error;
        try
        {
            error = await execute(owner);
        }
        catch (Exception)
        {
            error = PhoneRuntimeError.Unexpected;
        }

        if (disposed || generation != signInGeneration || owner != runtime)
        {
            return;
        }
        submittingSignIn = false;
        signInError = error?.Text;
        Refresh(owner);
    }

    /// <summary>
    /// Clears the field before sending so the same code is not submitted twice. The captured copy
    /// is what the runtime receives.
    /// </summary>
    private Task SubmitCodeAsync()
    {
        var submitted = SignInCode;
        SignInCode = "";
        return RunSignInAsync(r => r.SubmitSignInCodeAsync(submitted));
    }

    private Task ResendAsync()
    {
        SignInCode = "";
        return RunSignInAsync(r => r.ResendSignInAsync());
    }

    /// <summary>
    /// The clipboard text is normalized by RcAuthClient.NormalizedCode. A null result means no
    /// usable code was found and a hint is shown instead. Clipboard access can throw, so that case
    /// gets its own message.
    /// </summary>
    private void PasteCode()
    {
        try
        {
            var code = RcAuthClient.NormalizedCode(Clipboard.GetText());
            if (code is not null)
            {
                SignInCode = code;
                signInError = null;
            }
            else
            {
                signInError = "Copy the six-digit code from your email first.";
            }
        }
        catch (Exception)
        {
            signInError = "This PC couldn't read the clipboard. Enter the code from your email.";
        }
        RefreshBindings();
    }

    /// <summary>
    /// Writes the backing fields directly, so no per-field change fires; callers refresh
    /// afterwards. The generation bump orphans any sign-in request still in flight. The runtime is
    /// not contacted here.
    /// </summary>
    private void ClearSignIn()
    {
        signInGeneration++;
        submittingSignIn = false;
        signInOpen = false;
        signInError = null;
        signInCode = "";
        signInEmail = "";
    }

    /// <summary>
    /// With keepOpen the dialog stays open with empty fields so another email can be entered;
    /// without it the dialog closes. In both cases the runtime's sign-in is cancelled, and any
    /// error it returns is shown.
    /// </summary>
    private void ResetSignIn(bool keepOpen)
    {
        if (!IsSignInOpen)
        {
            return;
        }
        ClearSignIn();
        signInOpen = keepOpen;
        signInError = runtime?.CancelSignIn()?.Text;
        Refresh(runtime);
    }

    /// <summary>
    /// The confirmation closes before the call, so a failure shows as an admin error rather than
    /// leaving the dialog open.
    /// </summary>
    private async Task SignOutAsync()
    {
        confirmingSignOut = false;
        await RunAccountAsync(r => r.SignOutAsync());
    }

    /// <summary>
    /// Any scheme other than Registered counts as a failure and gets the same message the callback
    /// notice uses.
    /// </summary>
    private async Task RegisterCallbackAsync()
    {
        await RunAccountAsync(async r =>
            await r.RegisterCallbackSchemeAsync() == PhoneCallbackScheme.Registered
                ? null
                : new PhoneRuntimeError(
                    PhoneRuntimeErrorKind.Unexpected,
                    "This PC couldn't enable sign-in links. You can still enter the email code."));
    }

    /// <summary>
    /// Starts the call before the first Refresh, so runtime state published as the call begins
    /// shows together with the busy flag. The error is kept only if the same runtime is still
    /// attached. An exception still clears the busy flag and then reaches ExecuteAsync.
    /// </summary>
    private async Task RunAccountAsync(Func<PhoneRuntime, Task<PhoneRuntimeError?>> execute)
    {
        var owner = runtime;
        if (owner is null || accountBusy)
        {
            return;
        }

        accountBusy = true;
        adminError = null;
        try
        {
            var pending = execute(owner);
            Refresh(owner);
            var error = await pending;
            if (owner == runtime)
            {
                adminError = error?.Text;
            }
        }
        finally
        {
            accountBusy = false;
            Refresh(owner);
        }
    }

    // Entitlement and billing

    public string? EntitlementLine => IsOperatorAnswer ? OperatorGrantLine : SubscriptionLine;

    /// <summary>
    /// Operator-sourced entitlements show a grant line and heading instead of subscription status.
    /// </summary>
    private bool IsOperatorAnswer => Account?.Entitlement?.Source == RcPhoneAccessSource.Operator;

    public string EntitlementHeading => IsOperatorAnswer ? "IPHONE ACCESS" : "IPHONE SUBSCRIPTION";

    public string EntitlementNote => IsOperatorAnswer
        ? "Complimentary access from LorleNia. No subscription or payment."
        : "Stripe test mode. No real charges.";

    /// <summary>
    /// Non-null only while access is currently granted and the grant is marked as an operator
    /// grant.
    /// </summary>
    public string? OperatorGrantLine =>
        IsAccessGranted && Account?.PhoneAccess is RcPhoneAccess.Granted { IsOperatorGrant: true } grant
            ? OperatorGrantText(grant.ValidUntil)
            : null;

    /// <summary>
    /// Null means a grant without an end and reads as permanent. A positive value inside the
    /// accepted range is shown as a local short date in the current culture. Zero, negative,
    /// too-large or failing values fall back to the dated text; for example, 0 gives "iPhone access
    /// granted (dated)".
    /// </summary>
    internal static string OperatorGrantText(long? validUntil)
    {
        if (validUntil is not { } seconds)
        {
            return "iPhone access granted (permanent)";
        }

        if (seconds > 0 && seconds <= 253402300799L)
        {
            try
            {
                var until = DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime();
                return "iPhone access granted until " + until.ToString("d", CultureInfo.CurrentCulture);
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }
        return "iPhone access granted (dated)";
    }

    /// <summary>
    /// Maps subscription status to a line. It is null when there is no account, no entitlement, or
    /// an unlisted status.
    /// </summary>
    private string? SubscriptionLine => Account?.Entitlement?.Subscription.Status switch
    {
        RcSubscriptionStatus.None => "No active iPhone subscription",
        RcSubscriptionStatus.Active => "iPhone subscription active",
        RcSubscriptionStatus.ActiveEnding => "iPhone subscription ends at the end of the current period",
        RcSubscriptionStatus.PastDue => "Subscription payment past due",
        RcSubscriptionStatus.Unpaid => "Subscription unpaid",
        RcSubscriptionStatus.Canceled => "Subscription canceled",
        RcSubscriptionStatus.Incomplete => "Subscription setup incomplete",
        RcSubscriptionStatus.IncompleteExpired => "Subscription setup expired",
        RcSubscriptionStatus.Paused => "Subscription paused",
        RcSubscriptionStatus.Trialing => "Subscription trial",
        RcSubscriptionStatus.NotEligible => "Subscription unavailable for this account",
        RcSubscriptionStatus.Unknown => "Subscription status unknown",
        _ => null,
    };

    public bool IsCheckingEntitlement => Account?.IsCheckingEntitlement ?? false;

    /// <summary>
    /// Signed in but no entitlement loaded yet and no check running. This separates "not known yet"
    /// from "no subscription".
    /// </summary>
    public bool IsEntitlementUnchecked => IsSignedIn && !IsCheckingEntitlement && Account?.Entitlement is null;

    /// <summary>
    /// The local flag covers calls made from this page, and the account flag covers billing work
    /// the runtime is doing.
    /// </summary>
    public bool IsBillingBusy => billingBusy || (Account?.IsBillingBusy ?? false);

    public bool CanStartCheckout => Account?.CanOpenCheckout ?? false;

    public bool CanManageBilling => Account?.CanOpenPortal ?? false;

    /// <summary>
    /// Shown only to signed-in users on a PC whose snapshot reports hosting unsupported, and not
    /// for operator grants. A missing snapshot does not trigger it, because null == false is false.
    /// </summary>
    public string? CheckoutUnavailableText =>
        IsSignedIn
        && snapshot?.HostingSupported == false
        && Account?.Entitlement?.Source != RcPhoneAccessSource.Operator
            ? "Starting a subscription from this PC needs Windows 10 version 2004 or later."
            : null;

    public string BillingHandoffText => Account?.BillingHandoff == RcBillingHandoff.Portal
        ? "Manage your subscription in the browser, then return here."
        : "Finish test checkout in the browser, then return here.";

    /// <summary>
    /// A local error wins over the runtime notice. A Wait notice without a value gives no text.
    /// </summary>
    public string? BillingNoticeText
    {
        get
        {
            if (billingError is not null)
            {
                return billingError;
            }

            if (Account?.BillingNotice is not { } notice)
            {
                return null;
            }

            return notice.Kind switch
            {
                RcBillingNoticeKind.Wait => notice.Value is { } waitSeconds
                    ? $"Wait {waitSeconds} seconds before trying billing again."
                    : null,
                RcBillingNoticeKind.NotEligible => "This account can't start checkout right now.",
                RcBillingNoticeKind.CheckoutPending => "A checkout is already in progress.",
                RcBillingNoticeKind.SubscriptionExists => "This account already has a subscription.",
                RcBillingNoticeKind.Busy => "Billing is busy. Try again shortly.",
                RcBillingNoticeKind.NoBillingAccount => "There is no billing account to manage yet.",
                RcBillingNoticeKind.Unavailable => "Billing is unavailable right now. Try again shortly.",
                RcBillingNoticeKind.Offline => "This PC couldn't reach billing. Check your connection.",
                RcBillingNoticeKind.SessionRejected => "Confirm your account again before opening billing.",
                RcBillingNoticeKind.Unexpected => "This PC couldn't finish the billing request. Try again.",
                RcBillingNoticeKind.CouldNotOpen => "This PC couldn't open the billing page in your browser.",
                _ => null,
            };
        }
    }

    public bool IsAccountCardAccessVisible => IsSignedIn;

    public string AccessLine => IsAccessGranted ? "iPhone features: On" : "iPhone access: Off";

    /// <summary>
    /// All three conditions must hold: the account holds a grant, its deadline still has at least a
    /// rounded-up second left, and the runtime gives no live-gate refusal for DeclareChampion.
    /// Because the deadline passes with time, the clock tick raises this property while a grant
    /// exists.
    /// </summary>
    public bool IsAccessGranted =>
        Account?.PhoneAccess is RcPhoneAccess.Granted grant
        && SecondsUntil(grant.DeadlineMs) > 0
        && runtime?.LiveGateRefusal(CommandKind.DeclareChampion) is null;

    /// <summary>
    /// Signed out shows the account's own explanation. Granted shows the operator line when there
    /// is one. A lock shows its explanation. Otherwise the live-gate refusal message or a generic
    /// line is shown.
    /// </summary>
    public string AccessDetail
    {
        get
        {
            if (!IsSignedIn)
            {
                return Account?.PhoneAccess.Explanation ?? "Sign in to use the iPhone companion.";
            }

            if (IsAccessGranted)
            {
                var grantLine = OperatorGrantLine;
                return grantLine is null
                    ? "Your iPhone features are available on this PC."
                    : grantLine + ". Your iPhone features are available on this PC.";
            }

            if (Account?.PhoneAccess is RcPhoneAccess.Locked locked)
            {
                return locked.Explanation;
            }

            return runtime?.LiveGateRefusal(CommandKind.DeclareChampion)?.Message
                ?? "iPhone access isn't confirmed right now.";
        }
    }

    /// <summary>
    /// Refuses while either the local or the account billing flag is set. The error is kept only
    /// when the same runtime is still attached, and the flag is always cleared afterwards.
    /// </summary>
    private async Task RunBillingAsync(Func<PhoneRuntime, Task<PhoneRuntimeError?>> execute)
    {
        var owner = runtime;
        if (owner is null || IsBillingBusy)
        {
            return;
        }

        billingBusy = true;
        billingError = null;
        RefreshBindings();
        try
        {
            var error = await execute(owner);
            if (owner == runtime)
            {
                billingError = error?.Text;
            }
        }
        finally
        {
            billingBusy = false;
            Refresh(owner);
        }
    }

    /// <summary>
    /// The runtime's answer becomes the billing error, and null clears it.
    /// </summary>
    private void StopWaiting()
    {
        billingError = runtime?.StopWaitingForBilling()?.Text;
        Refresh(runtime);
    }

    // Runtime attachment

    public void AttachRuntime(PhoneRuntime? value)
    {
        // Swapping runtimes tears down everything tied to the old one: the event subscription, the
        // preset page, open dialogs, the snapshot and the dismissed error. Refresh runs even when
        // the same runtime is attached again, so this also re-reads its snapshot. Passing null
        // detaches.
        dispatcher.VerifyAccess();
        if (disposed)
        {
            return;
        }

        if (runtime != value)
        {
            if (runtime is not null)
            {
                runtime.Changed -= OnRuntimeChanged;
            }
            presets?.Dispose();
            presets = null;
            PresetPage = null;
            ResetModalState();
            runtime = value;
            snapshot = null;
            dismissedRuntimeError = null;
            if (value is not null)
            {
                value.Changed += OnRuntimeChanged;
            }
        }
        Refresh(value);
    }

    /// <summary>
    /// On the UI thread the snapshot carried by the event is used, with its revision checked. From
    /// other threads a Refresh is queued without that snapshot and reads source.Snapshot when it
    /// runs, so it sees the state at that later moment. Nothing is queued once dispatcher shutdown
    /// has started.
    /// </summary>
    private void OnRuntimeChanged(object? sender, PhoneRuntimeSnapshot snapshotUpdate)
    {
        if (sender is not PhoneRuntime source)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            Refresh(source, snapshotUpdate);
            return;
        }

        if (!dispatcher.HasShutdownStarted)
        {
            dispatcher.BeginInvoke(new Action(() => Refresh(source)));
        }
    }

    /// <summary>
    /// Ignored for a runtime that is no longer attached. Without an explicit update the runtime's
    /// current snapshot is read and the revision check is skipped.
    /// </summary>
    private void Refresh(PhoneRuntime? source, PhoneRuntimeSnapshot? update = null)
    {
        if (disposed || source != runtime)
        {
            return;
        }
        if (update is not null && snapshot is not null && update.Revision < snapshot.Revision)
        {
            return;
        }

        snapshot = update ?? source?.Snapshot;
        // Any session state other than SignedOut ends the sign-in dialog. This is how a successful
        // sign-in closes it.
        if (signInOpen && Account?.Session.Kind != RcSessionKind.SignedOut)
        {
            ClearSignIn();
        }
        ResolvePendingSignIn();
        // The order matters: pairing reads the new snapshot first, ProjectHost then rebuilds
        // Devices, and EnsurePresetPage reads SyncPresentation, which is built from those Devices.
        ProjectPairing();
        ProjectHost();
        // Preparation is fire-and-forget and happens once per created page. PreparePresetsAsync
        // catches its own failures.
        if (EnsurePresetPage())
        {
            _ = PreparePresetsAsync();
        }
        RefreshBindings();
    }

    /// <summary>
    /// An empty property name tells WPF bindings that every property changed, and the requery makes
    /// every command re-evaluate CanExecute. The timer follows the same conditions OnClockTick
    /// reacts to.
    /// </summary>
    private void RefreshBindings()
    {
        if (disposed)
        {
            return;
        }

        if (IsPairingShowing || IsSignInCodeStep || Account?.PhoneAccess is RcPhoneAccess.Granted)
        {
            clockTimer.Start();
        }
        else
        {
            clockTimer.Stop();
        }
        OnPropertyChanged(string.Empty);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Closes every dialog. ClearSignIn and ClearPairing also bump their generations, so operations
    /// still in flight drop their results.
    /// </summary>
    private void ResetModalState()
    {
        ClearSignIn();
        ClearPairing();
        confirmingSignOut = false;
        removingDevice = null;
        recovery = null;
    }

    /// <summary>
    /// Safe to call twice. Setting disposed first makes pending async continuations and queued
    /// refreshes return early. The timer handler is removed so the timer no longer refers to this
    /// instance.
    /// </summary>
    public void Dispose()
    {
        dispatcher.VerifyAccess();
        if (disposed)
        {
            return;
        }

        disposed = true;
        signInAfterSetup = false;
        if (runtime is not null)
        {
            runtime.Changed -= OnRuntimeChanged;
        }
        clockTimer.Stop();
        clockTimer.Tick -= OnClockTick;
        presets?.Dispose();
        presets = null;
        PresetPage = null;
        ResetModalState();
        runtime = null;
        snapshot = null;
    }

    /// <summary>
    /// Adds the disposed check to CanExecute and routes execution through ExecuteAsync, so
    /// exceptions are caught and canExecute is checked again.
    /// </summary>
    private RelayCommand Command(Func<Task> execute, Func<bool> canExecute)
    {
        return new RelayCommand(
            () => ExecuteAsync(execute, canExecute),
            () => !disposed && canExecute());
    }

    /// <summary>
    /// Null parameters are ignored on execute. The parameter is captured so canExecute is checked
    /// again for the same value.
    /// </summary>
    private RelayCommand<T> Command<T>(Func<T, Task> execute, Func<T, bool> canExecute)
        where T : class
    {
        return new RelayCommand<T>(
            value =>
            {
                if (value is not null)
                {
                    ExecuteAsync(() => execute(value), () => canExecute(value));
                }
            },
            value => !disposed && canExecute(value));
    }

    /// <summary>
    /// Async void, so exceptions cannot reach the caller and are caught here. After disposal they
    /// are swallowed; otherwise any failure shows the generic command message. Checking canExecute
    /// again blocks invocations that bypassed CanExecute or arrived with stale state.
    /// </summary>
    private async void ExecuteAsync(Func<Task> execute, Func<bool> canExecute)
    {
        if (disposed || !canExecute())
        {
            return;
        }

        try
        {
            await execute();
        }
        catch (Exception)
        {
            if (disposed)
            {
                return;
            }
            adminError = CommandFailure;
            Refresh(runtime);
        }
    }

    /// <summary>
    /// Success is judged by IsSetupOpened after attaching, not by the returned runtime. For
    /// example, a runtime whose snapshot is not opted in still produces the setup error. The busy
    /// flag is cleared in finally, even after disposal.
    /// </summary>
    private async Task SetupAsync()
    {
        setupBusy = true;
        setupError = null;
        RefreshBindings();
        try
        {
            var attached = await ensureOptIn();
            if (disposed)
            {
                return;
            }
            if (attached is not null)
            {
                AttachRuntime(attached);
            }
            if (!IsSetupOpened)
            {
                setupError = "This PC couldn't set up the iPhone companion. Try again.";
            }
        }
        catch (Exception)
        {
            if (!disposed)
            {
                setupError = "This PC couldn't set up the iPhone companion. Try again.";
            }
        }
        finally
        {
            setupBusy = false;
            RefreshBindings();
        }
    }

    // Sections

    private static bool IsSection(string? name) => name is "Devices" or "Presets" or "Actions";

    /// <summary>
    /// Only the presets section needs work: it builds the preset page if needed, shows the section,
    /// then awaits preparation.
    /// </summary>
    private async Task SelectSectionAsync(string name)
    {
        if (!IsSection(name) || disposed)
        {
            return;
        }

        section = name;
        if (name != "Presets")
        {
            RefreshBindings();
            return;
        }

        EnsurePresetPage();
        RefreshBindings();
        await PreparePresetsAsync();
    }

    /// <summary>
    /// One preparation at a time. The captured library is compared afterwards, so a failure from a
    /// page that was replaced or disposed is not reported.
    /// </summary>
    private async Task PreparePresetsAsync()
    {
        if (presets is null || presetBusy)
        {
            return;
        }

        var active = presets;
        presetBusy = true;
        try
        {
            await active.PrepareAsync();
        }
        catch (Exception)
        {
            if (active == presets)
            {
                adminError = "This PC couldn't open its preset library. Try again.";
            }
        }
        finally
        {
            presetBusy = false;
            RefreshBindings();
        }
    }

    /// <summary>
    /// The page is built lazily, only while the presets section is selected and the runtime exposes
    /// a preset port. It returns true only on creation so Refresh prepares it once. Each call
    /// pushes the current sync presentation to an existing page.
    /// </summary>
    private bool EnsurePresetPage()
    {
        var created = false;
        if (presets is null && IsPresetsSection && runtime is { } owner && owner.Presets is { } port)
        {
            presets = new PresetLibraryViewModel(
                port,
                owner.PublishPresetLibrary,
                async id => (await owner.RetryPresetSyncAsync(id))?.Text);
            PresetPage = new PresetLibraryView { DataContext = presets };
            created = true;
        }
        presets?.UpdateSync(SyncPresentation);
        return created;
    }

    /// <summary>
    /// Launches the network-status settings page through the shell. The using statement disposes
    /// the returned Process handle.
    /// </summary>
    private static void OpenWindowsNetworkSettings()
    {
        using var process = Process.Start(new ProcessStartInfo("ms-settings:network-status")
        {
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Turns any exception from a local launch action into the admin error line.
    /// </summary>
    private void InvokeLocalAction(Action action)
    {
        try
        {
            action();
        }
        catch (Exception)
        {
            adminError = "Windows couldn't open the requested page.";
            RefreshBindings();
        }
    }

    /// <summary>
    /// Closing pairing first also cancels an offer that is still live before the live view opens.
    /// </summary>
    private void OpenLive()
    {
        if (IsPairingOpen)
        {
            ClosePairing();
        }
        InvokeLocalAction(openLive);
    }

    // Host state

    private HostStatus? Host => snapshot?.Host;

    /// <summary>
    /// Hosting needs a signed-in session, platform support, an Availability equal to its default
    /// value, and neither remote disable nor suspension.
    /// </summary>
    private bool SignedInHostAllowed =>
        IsSignedIn
        && snapshot is { } current
        && current.HostingSupported
        && current.Availability == default
        && !current.PhoneDisabledRemotely
        && !current.Suspended;

    public bool IsSetupOpened => snapshot?.OptedIn ?? false;

    public string? SetupErrorText => setupError;

    /// <summary>
    /// With no snapshot yet, the static platform check decides instead.
    /// </summary>
    public string? HostingUnsupportedText =>
        (snapshot?.HostingSupported ?? PhoneHostingSupport.IsSupported)
            ? null
            : "Hosting the iPhone companion needs Windows 10 version 2004 or later. Your account and subscription still work here.";

    public string Section => section;

    public bool IsDevicesSection => Section == "Devices";

    public bool IsPresetsSection => Section == "Presets";

    public bool IsActionsSection => Section == "Actions";

    public bool IsDestinationVisible => IsSetupOpened;

    public bool CanOpenPresets => runtime?.Presets is not null;

    public object? PresetPage { get; private set; }

    /// <summary>
    /// The runtime's preset problem wins. Otherwise text appears only while the runtime has no
    /// preset port, preferring the service-failure text.
    /// </summary>
    public string? PresetUnavailableText =>
        snapshot?.PresetLibraryProblem
        ?? (CanOpenPresets ? null : AccountServiceFailureText ?? "This PC's preset library is starting.");

    /// <summary>
    /// Five dialogs share one flag, and the commands that open dialogs check it so only one can be
    /// open at a time.
    /// </summary>
    public bool IsModalOpen =>
        IsSignInOpen || IsPairingOpen || IsConfirmingSignOut || RemovingDevice is not null || IsConfirmingRecovery;

    /// <summary>
    /// Requires both the Hosting phase and a listening transport, so a failed listener is not
    /// reported as running.
    /// </summary>
    public bool IsHostRunning => snapshot?.Phase == PhoneRuntimePhase.Hosting && snapshot.Transport.Listening;

    /// <summary>The listener failed, or the last start found the network unusable or blocked.</summary>
    public bool HasListenerProblem => snapshot?.Transport.ListenerFailed == true
        || snapshot?.TransportProblem is PhoneTransportProblem.NetworkUnavailable or PhoneTransportProblem.ListenerBlocked;

    /// <summary>A checkout or portal page was opened in the browser and this PC is waiting for it.</summary>
    public bool HasBillingHandoff => Account?.BillingHandoff is not null;

    /// <summary>
    /// Pairing needs a running host, a signed-in host that is allowed, and no listener or network
    /// problem.
    /// </summary>
    public bool CanPair => IsHostRunning && SignedInHostAllowed && !HasListenerProblem;

    public string PairTooltip => CanPair ? "Show a one-time pairing code." : HostStateText;

    public string PairButtonText => HasDevices ? "Pair Another iPhone" : "Pair iPhone";

    public string HostStateTitle => snapshot?.Phase switch
    {
        PhoneRuntimePhase.OwnerBusy => "iPhone companion is open elsewhere",
        PhoneRuntimePhase.StoreUnavailable => "iPhone companion storage is unavailable",
        PhoneRuntimePhase.Initializing or PhoneRuntimePhase.Transitioning => "Starting iPhone companion",
        PhoneRuntimePhase.StopIncomplete => "iPhone host hasn't stopped yet",
        _ => "iPhone host unavailable",
    };

    /// <summary>
    /// Checked in order: runtime phase, idle reason, transport problem, unready host load, then
    /// running status. The first match wins.
    /// </summary>
    public string HostStateText
    {
        get
        {
            switch (snapshot?.Phase)
            {
                case PhoneRuntimePhase.Initializing or PhoneRuntimePhase.Transitioning:
                    return "This PC is preparing the iPhone companion.";
                case PhoneRuntimePhase.OwnerBusy:
                    return PhoneRuntimeError.OwnerBusy.Text;
                case PhoneRuntimePhase.StoreUnavailable:
                    return PhoneRuntimeError.StoreUnavailable.Text;
                case PhoneRuntimePhase.StopIncomplete:
                    return "This PC is still releasing the previous host. Try restarting the host.";
                case PhoneRuntimePhase.ShutDown:
                    return PhoneRuntimeError.ShutDown.Text;
            }

            switch (snapshot?.IdleReason)
            {
                case PhoneIdleReason.HostingUnsupported:
                    return "Hosting the iPhone companion needs Windows 10 version 2004 or later. Your account and subscription still work here.";
                case PhoneIdleReason.AppDisabled:
                    return "LorleNia's iPhone companion is turned off right now; nothing was sent.";
                case PhoneIdleReason.UpdateRequired:
                    return "Update LorleNia on this PC to keep using the iPhone companion; nothing was sent.";
                case PhoneIdleReason.PhoneDisabledRemotely:
                    return "The iPhone companion is paused for this version of LorleNia; nothing was sent.";
                case PhoneIdleReason.SignedOut:
                    return IsAccountChecking || IsAccountUnconfirmed
                        ? "Confirm your LorleNia account to start hosting."
                        : "Sign in to start hosting the iPhone companion.";
                case PhoneIdleReason.StoppedByUser:
                    return "The iPhone host is stopped on this PC.";
            }

            if (snapshot?.TransportProblem is { } problem)
            {
                return PhoneRuntimeText.Transport(problem);
            }

            var load = snapshot?.HostLoad;
            if (load is not null && !load.Ready)
            {
                return "This PC couldn't load the iPhone host's saved data.";
            }

            return IsHostRunning ? LocalNetworkDetail : "This PC isn't ready to accept iPhone connections yet.";
        }
    }

    public string? HostStateDetail => snapshot?.HostLoad?.IdentityProblem ?? Host?.StoreProblem;

    /// <summary>
    /// Store or ownership problems can always be retried. Idle or incompletely stopped hosts can be
    /// retried only when a signed-in host is allowed.
    /// </summary>
    public bool CanTryAgain =>
        snapshot?.Phase is PhoneRuntimePhase.OwnerBusy or PhoneRuntimePhase.StoreUnavailable
        || (SignedInHostAllowed && snapshot?.Phase is PhoneRuntimePhase.Idle or PhoneRuntimePhase.StopIncomplete);

    /// <summary>
    /// A local command error wins, then the setup error, then the runtime's last error unless it
    /// was dismissed. Runtime errors of the four listed kinds are not shown here.
    /// </summary>
    public string? AdminErrorText
    {
        get
        {
            if (adminError is not null)
            {
                return adminError;
            }
            if (setupError is not null)
            {
                return setupError;
            }

            var error = snapshot?.LastError;
            if (error is null || ReferenceEquals(error, dismissedRuntimeError))
            {
                return null;
            }

            return error.Kind is PhoneRuntimeErrorKind.TransportUnavailable
                or PhoneRuntimeErrorKind.OwnerBusy
                or PhoneRuntimeErrorKind.StoreUnavailable
                or PhoneRuntimeErrorKind.ShutDown
                ? null
                : error.Text;
        }
    }

    public string? LegacyHelperText => null;

    public bool HasDevices => Devices.Count != 0;

    public string DevicesHeaderTitle => HasDevices ? "Paired iPhones" : "Pair your iPhone";

    public string DevicesHeaderSubtitle => HasDevices
        ? "A phone stays trusted until you remove it."
        : "Open LorleNia on iPhone, tap “Scan pairing code” and scan the code shown here.";

    public string NetworkCardTitle => !IsHostRunning || HasDevices ? "Status" : "Before you pair";

    /// <summary>
    /// While running, recovery help is shown for a listener problem, or when phones are paired but
    /// none is connected; for example, two paired phones that are both offline give true. While not
    /// running, only a failed listener or a network problem counts.
    /// </summary>
    public bool ShowNetworkRecovery
    {
        get
        {
            if (IsHostRunning)
            {
                return HasListenerProblem || (HasDevices && Devices.All(device => !device.Connected));
            }

            return (snapshot?.Transport.ListenerFailed ?? false)
                || snapshot?.TransportProblem is PhoneTransportProblem.NetworkUnavailable or PhoneTransportProblem.ListenerBlocked;
        }
    }

    public PhoneDeviceRow? RemovingDevice => removingDevice;

    public string RemovingTitle => RemovingDevice is { } device ? "Remove “" + device.Name + "”?" : "";

    /// <summary>
    /// Counts the phone being removed, so with a single paired phone the text says it can be paired
    /// again.
    /// </summary>
    public string RemovingSubtitle => Devices.Count <= 1
        ? "You can pair this iPhone again later."
        : "Your other iPhones stay paired.";

    public string LocalNetworkPillText => HasListenerProblem ? "Unavailable" : IsHostRunning ? "Listening" : "Offline";

    public string LocalNetworkTone => HasListenerProblem ? "warn" : IsHostRunning ? "ok" : "off";

    /// <summary>
    /// Transport problems come first, then a failed listener, then a discovery or public-network
    /// caveat while listening.
    /// </summary>
    public string LocalNetworkDetail
    {
        get
        {
            if (snapshot?.TransportProblem is { } problem)
            {
                return PhoneRuntimeText.Transport(problem);
            }
            if (HasListenerProblem)
            {
                return "This PC's iPhone listener stopped unexpectedly.";
            }

            var transport = snapshot?.Transport;
            if (transport is { Listening: true, Discovery: PhoneDiscoveryState.Unavailable })
            {
                return "This PC is listening. Automatic discovery is unavailable. A new pairing code can still connect.";
            }
            if (transport is { Listening: true, NetworkHint: PhoneNetworkHint.Public })
            {
                return "This PC is listening on a public network profile. Check Windows Firewall if the iPhone can't connect.";
            }

            return IsHostRunning
                ? "This PC is accepting connections on the local network."
                : "This PC isn't listening for iPhone connections.";
        }
    }

    /// <summary>
    /// Matches the host summary exactly against a fixed set of texts, and also treats a missing
    /// summary as waiting. Summary text outside this set counts as not waiting.
    /// </summary>
    public bool IsWaitingForLeague =>
        IsHostRunning
        && Host?.Summary is null
            or "Starting…"
            or "League isn't running on this PC."
            or "League is running; no account signed in.";

    public bool ShowWaitingForLeague => HasDevices && IsWaitingForLeague;

    public string LeagueClientSummary => Host?.Summary ?? "League status is unavailable.";

    public string LeagueRowTitle => "League client";

    /// <summary>
    /// Before any phone is paired, the waiting summary gets an extra line saying this status is
    /// optional for pairing.
    /// </summary>
    public string LeagueRowDetail => HasDevices || !IsWaitingForLeague
        ? LeagueClientSummary
        : "Optional for pairing. Sign in to League to see champion select on your iPhone. " + LeagueClientSummary;

    public string LeagueRowPillText => IsWaitingForLeague ? "Waiting" : IsHostRunning ? "Status" : "Unavailable";

    public string LeagueRowTone => IsWaitingForLeague ? "progress" : IsHostRunning ? "info" : "off";

    // Actions

    public bool ActionsAvailable => IsHostRunning && SignedInHostAllowed;

    public string ActionsUnavailableReason => HostStateText;

    public string? ActionsPreferenceError => preferenceError ?? snapshot?.PreferencesProblem;

    public string ActionsSummaryTitle => $"{ActionRows.Count(row => row.IsOn)} of {ActionRows.Count} on";

    /// <summary>
    /// The first problem wins: journal, then ledger, then unresolved markers, then missing access.
    /// The access text is used only when actions would otherwise be available.
    /// </summary>
    private string? SharedWriteBlock =>
        snapshot?.HostLoad?.JournalProblem
        ?? snapshot?.HostLoad?.LedgerProblem
        ?? (Host?.UnresolvedMarkerIDs.Count > 0
            ? "An earlier iPhone action on this PC isn't confirmed yet. Review it on this PC; nothing was sent."
            : null)
        ?? (ActionsAvailable && !IsAccessGranted ? AccessDetail : null);

    /// <summary>
    /// Adds the rune check on top of the shared block. Only the rune row gets the rune-specific
    /// text, in ProjectHost.
    /// </summary>
    public string? LiveWriteBlock =>
        SharedWriteBlock
        ?? ((Host?.HasUnconfirmedRuneChange ?? false)
            ? "An unconfirmed rune change needs review on this PC."
            : null);

    public bool ShowActionsBlock => HasDevices && LiveWriteBlock is not null;

    public string? LiveWriteBlockText => LiveWriteBlock;

    /// <summary>
    /// Editing also stops while the runtime reports a preferences problem.
    /// </summary>
    private bool CanEditPreferences => ActionsAvailable && snapshot?.PreferencesProblem is null;

    /// <summary>
    /// Async void callback from a row toggle. When the change is refused, restoring the row's
    /// displayed value is queued on the dispatcher, so it runs after the current handler finishes.
    /// After the save, Refresh projects the stored value and the row's displayed value is restored
    /// from it.
    /// </summary>
    private async void ChangePreference(PhoneActionRow row, bool value)
    {
        var owner = runtime;
        if (disposed || owner is null || !row.CanEdit)
        {
            dispatcher.BeginInvoke(new Action(row.RestoreDisplayedValue));
            return;
        }

        row.SetBusy(true, CanEditPreferences);
        preferenceError = null;
        RefreshBindings();
        try
        {
            // The save error is kept only while the same runtime is attached. An exception gets a
            // generic save message instead.
            var error = await owner.SetPreferenceAsync(row.Kind, value);
            if (owner == runtime)
            {
                preferenceError = error?.Text;
            }
        }
        catch (Exception)
        {
            if (owner == runtime)
            {
                preferenceError = "This PC couldn't save the iPhone action setting.";
            }
        }
        finally
        {
            row.SetBusy(false, CanEditPreferences);
            Refresh(owner);
            if (!disposed)
            {
                row.RestoreDisplayedValue();
            }
        }
    }

    /// <summary>
    /// Sends the reload's error to the preferences line rather than the admin error line.
    /// </summary>
    private async Task ReloadPreferencesAsync()
    {
        preferenceError = null;
        await RunAdminAsync(r => r.ReloadAsync(), error => preferenceError = error);
    }

    /// <summary>
    /// A host that stopped incompletely or was stopped by the user is restarted; other states get a
    /// plain retry.
    /// </summary>
    private Task RetryHostAsync()
    {
        if (snapshot?.Phase == PhoneRuntimePhase.StopIncomplete
            || snapshot?.IdleReason == PhoneIdleReason.StoppedByUser)
        {
            return RunAdminAsync(r => r.RestartHostAsync());
        }
        return RunAdminAsync(r => r.RetryAsync());
    }

    /// <summary>
    /// Clears the local errors and remembers the runtime's current error object, so it stays hidden
    /// until the runtime reports a different one.
    /// </summary>
    private void DismissAdminError()
    {
        adminError = null;
        setupError = null;
        dismissedRuntimeError = snapshot?.LastError;
        RefreshBindings();
    }

    /// <summary>
    /// Captures the device and closes the confirmation before the call, so the dialog does not stay
    /// up during removal.
    /// </summary>
    private async Task RemoveAsync()
    {
        var device = RemovingDevice;
        if (device is null)
        {
            return;
        }
        removingDevice = null;
        await RunAdminAsync(r => r.RemoveDeviceAsync(device.Id));
    }

    /// <summary>
    /// Captures the runtime and refuses while another admin call runs. An optional showError sends
    /// the error text elsewhere, as ReloadPreferencesAsync does. Results are kept only for the same
    /// runtime, and the flag is always cleared. Exceptions reach ExecuteAsync.
    /// </summary>
    private async Task RunAdminAsync(Func<PhoneRuntime, Task<PhoneRuntimeError?>> execute, Action<string?>? showError = null)
    {
        var owner = runtime;
        if (owner is null || adminBusy)
        {
            return;
        }

        adminBusy = true;
        adminError = null;
        RefreshBindings();
        try
        {
            var error = await execute(owner);
            if (owner == runtime)
            {
                if (showError is null)
                {
                    adminError = error?.Text;
                }
                else
                {
                    showError(error?.Text);
                }
            }
        }
        finally
        {
            adminBusy = false;
            Refresh(owner);
        }
    }

    /// <summary>
    /// Without saved preferences the defaults decide which rows are on. Only enabled rows carry a
    /// block message, and the ApplyRunes row shows the rune-specific one.
    /// </summary>
    private void ProjectHost()
    {
        foreach (var row in ActionRows)
        {
            var enabled = (snapshot?.Preferences ?? LiveActionPreferences.DefaultOn).IsEnabled(row.Kind);
            var block = row.Kind == CommandKind.ApplyRunes && (Host?.HasUnconfirmedRuneChange ?? false)
                ? "Review the unconfirmed rune change on this PC."
                : SharedWriteBlock;
            row.Project(enabled, enabled ? block : null, CanEditPreferences);
        }

        var sync = Host?.PresetSync;
        var rows = (Host?.Devices ?? Array.Empty<DeviceStatus>())
            .Select(device => ProjectDevice(device, sync))
            .ToArray();
        if (!Devices.SequenceEqual(rows))
        {
            Devices = rows;
        }
        BuildRecoveryRows();
    }

    /// <summary>
    /// A Synced device is shown as Unavailable when the library has no current triple, or the
    /// triple the device acknowledged differs from it. For example, a phone that acknowledged an
    /// older triple reads "Unavailable".
    /// </summary>
    private static PhoneDeviceRow ProjectDevice(DeviceStatus device, PresetSyncStatus? sync)
    {
        var deviceSync = sync?.Devices.FirstOrDefault(candidate => candidate.DeviceID == device.DeviceID);
        var state = deviceSync?.State;
        var currentTriple = sync?.CurrentTriple;
        if (state == PresetDeviceSyncState.Synced
            && (currentTriple is null || deviceSync?.AckedTriple != currentTriple))
        {
            state = PresetDeviceSyncState.Unavailable;
        }

        var (label, tone) = state switch
        {
            PresetDeviceSyncState.NotConnected => ("Not connected", "off"),
            PresetDeviceSyncState.UpdateRequired => ("Update iPhone", "warn"),
            PresetDeviceSyncState.Unavailable => ("Unavailable", "off"),
            PresetDeviceSyncState.Sending => ("Sending", "progress"),
            PresetDeviceSyncState.Synced => ("Up to date", "ok"),
            PresetDeviceSyncState.Rejected => ("Refused", "warn"),
            PresetDeviceSyncState.PhoneStorageFailed => ("Couldn't save", "warn"),
            PresetDeviceSyncState.TimedOut => ("No receipt", "warn"),
            PresetDeviceSyncState.ReceiptNotSaved => ("Receipt unsaved", "warn"),
            _ => ("", "off"),
        };

        // The device's own text is used only when its state was not changed above; otherwise the
        // host text for the shown state is used.
        var detail = deviceSync is not null && deviceSync.State == state
            ? deviceSync.Text
            : state is { } shown
                ? PresetSyncHostText.Text(shown)
                : "";

        // Retry is offered for the four failure states, never for a device waiting on removal.
        var canRetry = !device.RemovalPending
            && state is PresetDeviceSyncState.Rejected
                or PresetDeviceSyncState.PhoneStorageFailed
                or PresetDeviceSyncState.TimedOut
                or PresetDeviceSyncState.ReceiptNotSaved;

        var connectionText = device.RemovalPending
            ? "Blocked until removal is saved on this PC."
            : device.Connected
                ? "Connected to this PC."
                : "Open LorleNia on your iPhone on the same Wi‑Fi as this PC. Nothing to re-approve.";

        // Sync status is hidden for devices with no sync entry or with removal pending. The
        // pairing date uses the local short date format.
        return new PhoneDeviceRow(
            device.DeviceID,
            device.Name,
            $"Paired {device.PairedAt.ToLocalTime():d}",
            device.Connected,
            device.RemovalPending,
            connectionText,
            deviceSync is not null && !device.RemovalPending,
            label,
            tone,
            detail,
            canRetry);
    }

    /// <summary>
    /// Turns device rows into lines for the preset page, mapping the row tone strings to
    /// PresetSyncTone. Unknown tones become Neutral.
    /// </summary>
    private PresetSyncPresentation SyncPresentation
    {
        get
        {
            var sync = Host?.PresetSync;
            var lines = Devices
                .Where(device => device.HasSync)
                .Select(device => new PresetSyncDeviceLine(
                    device.Id,
                    device.Name,
                    device.SyncLabel,
                    device.SyncDetail,
                    device.SyncTone switch
                    {
                        "ok" => PresetSyncTone.Success,
                        "warn" => PresetSyncTone.Attention,
                        "progress" => PresetSyncTone.Progress,
                        "info" => PresetSyncTone.Info,
                        _ => PresetSyncTone.Neutral,
                    },
                    device.CanRetrySync))
                .ToArray();

            // Library and receipt-store problems come first. The library's sync problem counts
            // only while the host runs. Then the text depends on whether a current triple exists
            // and whether any phone is paired.
            var summary = snapshot?.PresetLibraryProblem
                ?? sync?.ReceiptStoreProblem
                ?? (IsHostRunning ? sync?.LibraryProblem : null)
                ?? (sync?.CurrentTriple is null
                    ? "Presets are saved on this PC."
                    : HasDevices
                        ? "iPhone sync status for the current library."
                        : "Pair an iPhone to sync your preset library.");

            return new PresetSyncPresentation(summary, lines, lines.Any(line => line.CanRetry), sync?.CurrentTriple);
        }
    }

    // Pairing

    public bool IsPairingOpen => pairStage != PairStage.Closed;

    public bool IsPairingRequesting => pairStage == PairStage.Requesting;

    public bool IsPairingFailed => pairStage == PairStage.Failed;

    public bool IsPairingShowing => pairStage == PairStage.Showing;

    public bool IsPairingExpired => pairStage == PairStage.Expired;

    public bool IsPairingPaired => pairStage == PairStage.Paired;

    public ImageSource? QrImage { get; private set; }

    public string PairingTitle => pairStage switch
    {
        PairStage.Paired => "iPhone paired",
        PairStage.Failed => "Couldn't show a pairing code",
        PairStage.Expired => "Pairing code expired",
        _ => "Pair your iPhone",
    };

    public string PairingDetail => pairStage switch
    {
        PairStage.Requesting => "Creating a one-time code for this PC…",
        PairStage.Failed => pairingError ?? "This PC couldn't create a pairing code. Try again.",
        PairStage.Expired => "For safety, pairing codes last 2 minutes and work once.",
        PairStage.Paired => "Your iPhone stays trusted until you remove it.",
        _ => pairingFeedback ?? "In LorleNia on iPhone, tap “Scan pairing code.” If you already paired a computer, go to Settings → Pair another computer.",
    };

    public string PairingConnectionHelp =>
        "If your iPhone can't connect, make sure both devices are on the same local network and the iPhone host is turned on in LorleNia on this PC. If a compatibility message asks you to update LorleNia on this PC or your iPhone, follow that instruction.";

    /// <summary>
    /// The device recorded when pairing succeeded. It can be missing once the device leaves
    /// Devices, which gives the offline status.
    /// </summary>
    private PhoneDeviceRow? PairedDevice => Devices.FirstOrDefault(device => device.Id == pairedDeviceId);

    public string PairedStatusText => PairedDevice?.StatusText ?? "Offline";

    public string PairedStatusTone => PairedDevice?.StatusTone ?? "off";

    private long RemainingMs => pairOffer is { } offer ? MillisecondsUntil(offer.ExpiresAtMs) : 0;

    /// <summary>
    /// Rounds up, so 61,500 ms shows as "1:02" and 0 ms shows as "0:00".
    /// </summary>
    public string PairingCountdownText
    {
        get
        {
            var seconds = RoundUpSeconds(RemainingMs);
            return $"{seconds / 60}:{seconds % 60:00}";
        }
    }

    /// <summary>
    /// Remembers the current device IDs, enters Requesting and asks the runtime for an offer.
    /// Afterwards the dialog moves to Failed, Paired, Expired or Showing based on the runtime's
    /// latest snapshot.
    /// </summary>
    private async Task BeginPairingAsync()
    {
        var owner = runtime;
        if (owner is null || !CanPair || pairStartPending)
        {
            return;
        }

        var generation = ++pairGeneration;
        // Device IDs are compared ordinally. With no host yet the baseline is empty, so any device
        // seen later counts as new.
        var baseline = snapshot?.Host?.Devices
                .Select(device => device.DeviceID)
                .ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>(StringComparer.Ordinal);
        devicesBeforePairing = baseline;
        pairStartPending = true;
        pairStage = PairStage.Requesting;
        pairOffer = null;
        QrImage = null;
        pairingError = null;
        pairingFeedback = null;
        RefreshBindings();

        PhonePairingResult result;
        try
        {
            result = await owner.BeginPairingAsync();
        }
        catch (Exception)
        {
            result = new PhonePairingResult(null, PhoneRuntimeError.Unexpected);
        }

        // A stale request whose offer was created cancels that offer on its runtime, because
        // nothing will show it.
        pairStartPending = false;
        if (disposed || owner != runtime || generation != pairGeneration)
        {
            if (!disposed && result.Offer is not null)
            {
                owner.CancelPairing();
            }
            RefreshBindings();
            return;
        }

        // Reads the runtime's current snapshot rather than waiting for an event, so the checks
        // below see the state right after the offer was made.
        snapshot = owner.Snapshot;
        var offer = result.Offer;
        if (offer is null)
        {
            pairingError = result.Error?.Text ?? CommandFailure;
            pairStage = PairStage.Failed;
        }
        else
        {
            // A device that appeared while the request ran means a phone already paired, so the
            // code is skipped and the dialog goes straight to Paired.
            var paired = snapshot.Host?.Devices.FirstOrDefault(
                device => !device.RemovalPending && !baseline.Contains(device.DeviceID));
            if (paired is not null)
            {
                pairedDeviceId = paired.DeviceID;
                pairStage = PairStage.Paired;
            }
            else if (snapshot.Host?.Pairing?.PairingID != offer.PairingID)
            {
                pairStage = MillisecondsUntil(offer.ExpiresAtMs) == 0 ? PairStage.Expired : PairStage.Failed;
                pairingError = "This PC ended the pairing code. Try again.";
            }
            else
            {
                try
                {
                    // If the QR image cannot be drawn, the offer is cancelled on the runtime so it
                    // cannot be used unseen.
                    QrImage = PhoneQrImage.Create(offer.Payload);
                    pairOffer = offer;
                    pairStage = PairStage.Showing;
                }
                catch (Exception)
                {
                    owner.CancelPairing();
                    pairingError = "This PC couldn't draw the pairing code. Try again.";
                    pairStage = PairStage.Failed;
                }
            }
        }
        Refresh(owner);
    }

    /// <summary>
    /// Runs on every Refresh while a code is showing. A new device is looked for only after the
    /// host has dropped the offer. Then expiry is checked, and a live offer stays open while
    /// pairing is still allowed.
    /// </summary>
    private void ProjectPairing()
    {
        if (!IsPairingShowing || pairOffer is not { } offer)
        {
            return;
        }

        var host = snapshot?.Host;
        var offerLive = host?.Pairing?.PairingID == offer.PairingID;
        if (!offerLive && devicesBeforePairing is { } previous)
        {
            var paired = host?.Devices.FirstOrDefault(
                device => !device.RemovalPending && !previous.Contains(device.DeviceID));
            if (paired is not null)
            {
                pairedDeviceId = paired.DeviceID;
                EndOffer(PairStage.Paired);
                return;
            }
        }

        if (RemainingMs == 0)
        {
            EndOffer(PairStage.Expired);
            return;
        }

        if (offerLive && CanPair)
        {
            return;
        }

        // Reads the runtime's current snapshot again, not the stored one, before cancelling, so an
        // offer the runtime has already replaced is left alone.
        if (offerLive && runtime is { } owner && owner.Snapshot.Host?.Pairing?.PairingID == offer.PairingID)
        {
            owner.CancelPairing();
        }
        pairingError = "This PC ended the pairing code. Try again.";
        EndOffer(PairStage.Failed);
    }

    /// <summary>
    /// Keeps pairedDeviceId and pairingError, which the end stages display.
    /// </summary>
    private void EndOffer(PairStage stage)
    {
        pairStage = stage;
        pairOffer = null;
        QrImage = null;
        devicesBeforePairing = null;
        pairingFeedback = null;
    }

    /// <summary>
    /// The generation bump makes a request still in flight cancel its own offer when it returns.
    /// </summary>
    private void ClearPairing()
    {
        pairGeneration++;
        pairedDeviceId = null;
        pairingError = null;
        EndOffer(PairStage.Closed);
    }

    /// <summary>
    /// The runtime is asked to cancel only while a request is running or a code is showing, since
    /// end stages hold no live offer.
    /// </summary>
    private void ClosePairing()
    {
        if (!IsPairingOpen)
        {
            return;
        }

        var offerActive = IsPairingShowing || IsPairingRequesting;
        ClearPairing();
        if (offerActive)
        {
            runtime?.CancelPairing();
        }
        Refresh(runtime);
    }

    /// <summary>
    /// Copies the raw offer payload, the same content the QR image encodes. Clipboard failures
    /// suggest scanning instead.
    /// </summary>
    private void CopyCode()
    {
        if (!IsPairingShowing || pairOffer is not { } offer || RemainingMs == 0)
        {
            return;
        }

        try
        {
            Clipboard.SetText(offer.Payload);
            pairingFeedback = "Pairing code copied.";
        }
        catch (Exception)
        {
            pairingFeedback = "This PC couldn't copy the pairing code. Scan the image from your iPhone.";
        }
        RefreshBindings();
    }

    /// <summary>
    /// Closes the dialog first, because SelectSectionCommand refuses while a dialog is open.
    /// </summary>
    private async Task OpenPairedSectionAsync(string name)
    {
        ClosePairing();
        await SelectSectionAsync(name);
    }

    /// <summary>
    /// When a shown offer runs out, a full Refresh lets ProjectPairing move the dialog to Expired.
    /// Otherwise only the time-dependent properties are raised, which avoids rebuilding the rows
    /// four times a second.
    /// </summary>
    private void OnClockTick(object? sender, EventArgs args)
    {
        if (IsPairingShowing && RemainingMs == 0)
        {
            Refresh(runtime);
        }
        if (IsPairingShowing)
        {
            OnPropertyChanged(nameof(PairingCountdownText));
        }
        if (IsSignInCodeStep)
        {
            OnPropertyChanged(nameof(ResendLabel));
            OnPropertyChanged(nameof(CanResend));
            OnPropertyChanged(nameof(SignInNoticeText));
            CommandManager.InvalidateRequerySuggested();
        }
        if (Account?.PhoneAccess is RcPhoneAccess.Granted)
        {
            OnPropertyChanged(nameof(IsAccessGranted));
            OnPropertyChanged(nameof(AccessLine));
            OnPropertyChanged(nameof(AccessDetail));
            OnPropertyChanged(nameof(OperatorGrantLine));
            OnPropertyChanged(nameof(EntitlementLine));
        }
    }

    /// <summary>
    /// Clamps to zero once the deadline has passed. If the clock throws, 0 is returned, so every
    /// deadline counts as passed: codes expire and access shows as not granted.
    /// </summary>
    private static long MillisecondsUntil(long deadline)
    {
        try
        {
            var now = WindowsContinuousClock.NowMilliseconds();
            return deadline > now ? deadline - now : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Partial seconds count as whole ones: 1 ms gives 1, 1,000 ms gives 1, 1,001 ms gives 2, and 0
    /// gives 0.
    /// </summary>
    private static long RoundUpSeconds(long ms) => ms / 1000 + (ms % 1000 != 0 ? 1 : 0);

    private static long SecondsUntil(long deadline) => RoundUpSeconds(MillisecondsUntil(deadline));

    // Recovery

    public bool HasRecoveryIssues => RecoveryIssues.Count != 0;

    public bool IsConfirmingRecovery => recovery != null;

    public string RecoveryTitle => recovery?.Title ?? "";

    public string RecoveryDetail => recovery?.Confirmation ?? "";

    public string RecoveryConfirmLabel => recovery?.ConfirmLabel ?? "";

    /// <summary>
    /// Rows come in a fixed order: unconfirmed intents, unresolved markers numbered from 1, rune
    /// latches, unreadable-record rows, then the certificate reset. A latch for the current account
    /// gets a keep row before its release row.
    /// </summary>
    private void BuildRecoveryRows()
    {
        var host = Host;
        var load = snapshot?.HostLoad;
        var rows = new List<PhoneRecoveryRow>();

        if (host is not null)
        {
            foreach (var intent in host.Intents)
            {
                rows.Add(new PhoneRecoveryRow(
                    ("intent", intent.Id),
                    intent.Title,
                    intent.Note,
                    "I Checked League",
                    "Check the change in League first. Your confirmation clears this iPhone action on this PC. Nothing is sent to League.",
                    r => r.ResolveUnconfirmedActionAsync(intent.Id, DateTimeOffset.UtcNow)));
            }

            var number = 0;
            foreach (var operation in host.UnresolvedMarkerIDs)
            {
                number++;
                rows.Add(new PhoneRecoveryRow(
                    ("marker", operation),
                    $"Unconfirmed League write {number}",
                    "This PC did not receive a definitive result.",
                    "I Checked League",
                    "Check League first. Your confirmation clears this unresolved write on this PC. Nothing is sent to League.",
                    r => r.AcknowledgeUnknownMarkerAsync(operation, DateTimeOffset.UtcNow)));
            }

            foreach (var latch in host.Latches)
            {
                if (latch.IsCurrentAccount)
                {
                    rows.Add(NewRuneRecovery(latch, true));
                }
                rows.Add(NewRuneRecovery(latch, false));
            }
        }

        if (load?.LedgerProblem is { } ledgerProblem)
        {
            rows.Add(PreserveRow(PhoneRuntimeRecord.Ledger, "Action history", ledgerProblem));
        }

        // A journal problem with this exact text does not produce a recovery row, although
        // SharedWriteBlock still shows it.
        if (load?.JournalProblem is { } journalProblem
            && journalProblem != "This PC hasn't opened its shared safety record yet; nothing was sent.")
        {
            rows.Add(PreserveRow(PhoneRuntimeRecord.Journal, "Shared safety record", journalProblem));
        }

        if (snapshot?.PreferencesProblem is { } preferencesProblem)
        {
            rows.Add(PreserveRow(PhoneRuntimeRecord.Preferences, "Phone action settings", preferencesProblem));
        }

        // The host's receipt-store problem is preferred over the load-time acknowledgement
        // problem.
        if ((host?.PresetSync.ReceiptStoreProblem ?? load?.PresetAckProblem) is { } receiptProblem)
        {
            rows.Add(PreserveRow(PhoneRuntimeRecord.PresetAcks, "Preset receipts", receiptProblem));
        }

        // Only certificate and TLS transport problems offer the identity reset. Its confirmation
        // text warns that every phone must pair again.
        if (snapshot?.TransportProblem is { } transportProblem
            && transportProblem is PhoneTransportProblem.Certificate or PhoneTransportProblem.Tls)
        {
            rows.Add(new PhoneRecoveryRow(
                ("reset", ""),
                "Reset iPhone connection certificate",
                PhoneRuntimeText.Transport(transportProblem),
                "Reset Certificate",
                "Every iPhone will need to pair again. Reset this PC's iPhone connection certificate?",
                r => r.ResetHostIdentityAsync()));
        }

        // Compares the displayed content only, since the Apply delegates are new on every build.
        // This keeps the list instance, and the row selected for confirmation, stable while the
        // content is unchanged.
        if (!RecoveryIssues.Select(RecoveryContent).SequenceEqual(rows.Select(RecoveryContent)))
        {
            RecoveryIssues = rows;
        }
    }

    private static ((string, string) Key, string Title, string Note, string ConfirmLabel, string Confirmation) RecoveryContent(PhoneRecoveryRow row)
    {
        return (row.Key, row.Title, row.Note, row.ConfirmLabel, row.Confirmation);
    }

    /// <summary>
    /// Ledger and journal rows ask the user to check the client first and get a matching button
    /// text. Their key names the record kind, so each record has one row.
    /// </summary>
    private static PhoneRecoveryRow PreserveRow(PhoneRuntimeRecord kind, string label, string problem)
    {
        var checkLeague = kind is PhoneRuntimeRecord.Ledger or PhoneRuntimeRecord.Journal;
        var confirmation = checkLeague
            ? "Check the relevant changes in League first. This PC keeps a backup of the unreadable record and starts a fresh record. Nothing is sent to League."
            : "This PC keeps a backup of the unreadable record and starts a fresh record.";
        return new PhoneRecoveryRow(
            ("preserve", kind.ToString()),
            "Recover " + label.ToLowerInvariant(),
            problem,
            checkLeague ? "I Checked League — Continue" : "Keep Backup and Recover",
            confirmation,
            r => r.PreserveUnreadableRecordAsync(kind));
    }

    /// <summary>
    /// Both rows share the latch's reason but use different keys. Keep rebaselines ownership from
    /// the current page; release gives it up.
    /// </summary>
    private static PhoneRecoveryRow NewRuneRecovery(RuneLatchStatus latch, bool keep)
    {
        if (keep)
        {
            return new PhoneRecoveryRow(
                ("keep", latch.AccountKey),
                "Keep current runes",
                latch.Reason,
                "I Checked League — Keep Runes",
                "Review this rune page in League. This PC reads the current page and uses it as the starting point for future iPhone actions.",
                r => r.RebaselineRuneOwnershipAsync(latch.AccountKey));
        }

        return new PhoneRecoveryRow(
            ("release", latch.AccountKey),
            "Stop using this rune page",
            latch.Reason,
            "Stop Using This Page",
            "This PC releases ownership of the iPhone rune page. The page stays in League.",
            r => r.ReleaseRuneOwnershipAsync(latch.AccountKey));
    }

    /// <summary>
    /// Looks the row up by key in the current list, so a stale parameter is replaced by the current
    /// row. If the key is gone, recovery stays null and no dialog opens.
    /// </summary>
    private void OpenRecovery(PhoneRecoveryRow row)
    {
        if (row == null || IsModalOpen || adminBusy)
        {
            return;
        }
        recovery = RecoveryIssues.FirstOrDefault(issue => issue.Key == row.Key);
        RefreshBindings();
    }

    /// <summary>
    /// Closes the confirmation, then checks that the key is still listed. If it is not, the user is
    /// asked to review the list instead of applying an action that is out of date.
    /// </summary>
    private async Task ApplyRecoveryAsync()
    {
        var selected = recovery;
        if (selected == null)
        {
            return;
        }

        recovery = null;
        if (!RecoveryIssues.Any(issue => issue.Key == selected.Key))
        {
            adminError = "That recovery item has changed. Review the current list.";
            RefreshBindings();
            return;
        }
        await RunAdminAsync(selected.Apply);
    }
}
