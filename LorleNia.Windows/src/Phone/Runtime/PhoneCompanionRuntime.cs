/*
 * Defines the values the phone companion runtime hands to its callers. Errors pair a kind with
 * text shown to the user: fixed cases are shared static instances, and transport, device and
 * recovery failures are built per call from their source. Pairing attempts yield an offer or an
 * error. A snapshot bundles the full runtime state with a revision number and derives simple
 * capability flags from it.
 */
using SelroTro.Domain.Account;
using SelroTro.Domain.Phone.Host;

namespace LorleNia.Windows.Phone.Runtime;

public enum PhoneRuntimeErrorKind
{
    NotInitialized,
    OwnerBusy,
    StoreUnavailable,
    HostNotReady,
    HostingUnsupported,
    TransportUnavailable,
    Device,
    Recovery,
    ShutDown,
    Unexpected,
    PreferencesUnavailable,
    PreferenceSaveFailed,
    IdentityResetNotAllowed,
    IdentityResetFailed
}

/// <summary>
/// Being a record, two errors compare equal when both Kind and Text match, so a factory-built error
/// equals another built from the same input.
/// </summary>
public sealed record PhoneRuntimeError(PhoneRuntimeErrorKind Kind, string Text)
{
    /// <summary>
    /// Each static property is created once and then reused, so every caller receiving
    /// NotInitialized gets the same instance.
    /// </summary>
    public static PhoneRuntimeError NotInitialized { get; } =
        new(PhoneRuntimeErrorKind.NotInitialized, "Turn on iPhone companion on this PC first.");

    public static PhoneRuntimeError OwnerBusy { get; } =
        new(PhoneRuntimeErrorKind.OwnerBusy, "Another LorleNia window on this PC is already hosting the iPhone companion.");

    public static PhoneRuntimeError StoreUnavailable { get; } =
        new(PhoneRuntimeErrorKind.StoreUnavailable, "This PC's private iPhone companion data couldn't be opened safely. Nothing was changed.");

    public static PhoneRuntimeError HostNotReady { get; } =
        new(PhoneRuntimeErrorKind.HostNotReady, PairingStartErrorText.Description(PairingStartError.HostNotReady));

    public static PhoneRuntimeError HostingUnsupported { get; } =
        new(PhoneRuntimeErrorKind.HostingUnsupported, "Hosting the iPhone companion needs Windows 10 version 2004 or later. Your account and subscription still work here.");

    public static PhoneRuntimeError ShutDown { get; } =
        new(PhoneRuntimeErrorKind.ShutDown, "LorleNia is closing.");

    public static PhoneRuntimeError Unexpected { get; } =
        new(PhoneRuntimeErrorKind.Unexpected, "Something went wrong on this PC. Nothing was sent to League.");

    /// <summary>
    /// Unlike the static cases, each call allocates a new error, and its text depends on the
    /// problem passed in.
    /// </summary>
    public static PhoneRuntimeError Transport(PhoneTransportProblem problem) =>
        new(PhoneRuntimeErrorKind.TransportUnavailable, PhoneRuntimeText.Transport(problem));

    public static PhoneRuntimeError Device(DeviceAdministrationError error) =>
        new(PhoneRuntimeErrorKind.Device, error.Description);

    public static PhoneRuntimeError Recovery(RecoveryAdministrationError error) =>
        new(PhoneRuntimeErrorKind.Recovery, error.Description);

    /// <summary>
    /// Replaces the record's generated member listing, so logs show only "Kind: Text", for example
    /// "ShutDown: LorleNia is closing."
    /// </summary>
    public override string ToString() => $"{Kind}: {Text}";
}

public sealed record PhonePairingOffer(
    string PairingID,
    string Payload,
    long ExpiresAtMs,
    long RemainingMs);

/// <summary>
/// Neither field is required by the record, so callers must check which of Offer or Error is set.
/// </summary>
public sealed record PhonePairingResult(
    PhonePairingOffer? Offer,
    PhoneRuntimeError? Error);

public sealed record PhoneRuntimeSnapshot(
    PhoneRuntimePhase Phase,
    PhoneIdleReason IdleReason,
    bool OptedIn,
    bool HostingSupported,
    PhoneAppAvailability Availability,
    bool PhoneDisabledRemotely,
    bool Suspended,
    RcAccountSnapshot? Account,
    HostStatus? Host,
    HostInitializeResult? HostLoad,
    PhoneTransportStatus Transport,
    PhoneTransportProblem? TransportProblem,
    LiveActionPreferences? Preferences,
    string? PreferencesProblem,
    string? PresetLibraryProblem,
    PhoneCallbackScheme CallbackScheme,
    PhoneRuntimeError? LastError,
    long Revision)
{
    /// <summary>
    /// Both conditions are needed: opted in with no loaded account still gives false.
    /// </summary>
    public bool CanUseAccount => OptedIn && Account is not null;
    public bool CanHost => HostingSupported;
    /// <summary>
    /// A null Host makes the comparison null == true, which is false, so a missing host reads as no
    /// pending change.
    /// </summary>
    public bool HasUnconfirmedRuneChange => Host?.HasUnconfirmedRuneChange == true;
}
