/*
 * Defines the two error records that host administration actions return, one for removing a paired
 * device and one for resolving account recovery changes. Each record pairs a kind with an optional
 * detail. Detail-free kinds are exposed as shared static instances, and persistence failures come
 * from a factory that takes the detail. Description maps the kind to a user-facing message, and
 * ToString returns that message.
 */
namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// Errors from removing a paired device; Detail is filled in only through the PersistenceFailed
/// factory.
/// </summary>
public sealed record DeviceAdministrationError(DeviceAdministrationErrorKind Kind, string? Detail = null)
{
    /// <summary>
    /// Created once and reused, so every UnknownDevice or RemovalPending result is the same
    /// instance and compares equal by value.
    /// </summary>
    public static DeviceAdministrationError UnknownDevice { get; } =
        new(DeviceAdministrationErrorKind.UnknownDevice);
    public static DeviceAdministrationError RemovalPending { get; } =
        new(DeviceAdministrationErrorKind.RemovalPending);
    public static DeviceAdministrationError PersistenceFailed(string detail) =>
        new(DeviceAdministrationErrorKind.PersistenceFailed, detail);

    /// <summary>
    /// The fallback arm covers RemovalPending and any kind not named here, so a new kind without
    /// its own arm shows the removal-not-saved text.
    /// </summary>
    public string Description => Kind switch
    {
        DeviceAdministrationErrorKind.UnknownDevice => "That iPhone is no longer paired.",
        DeviceAdministrationErrorKind.PersistenceFailed =>
            $"This PC couldn't save the removal ({Detail}). The iPhone is blocked until this helper quits, " +
            "but its saved pairing may work again after a restart. Try Remove again.",
        _ => "Removing this iPhone hasn't been saved yet. Try Remove again."
    };

    /// <summary>
    /// Returning Description makes logs and string interpolation show the user message instead of
    /// the record's generated member listing.
    /// </summary>
    public override string ToString() => Description;
}

public sealed record RecoveryAdministrationError(
    RecoveryAdministrationErrorKind Kind, string? Detail = null)
{
    public static RecoveryAdministrationError AlreadyResolved { get; } =
        new(RecoveryAdministrationErrorKind.AlreadyResolved);
    public static RecoveryAdministrationError NotCurrentAccount { get; } =
        new(RecoveryAdministrationErrorKind.NotCurrentAccount);
    public static RecoveryAdministrationError ChangePending { get; } =
        new(RecoveryAdministrationErrorKind.ChangePending);
    public static RecoveryAdministrationError ChangedMeanwhile { get; } =
        new(RecoveryAdministrationErrorKind.ChangedMeanwhile);
    public static RecoveryAdministrationError ReadFailed { get; } =
        new(RecoveryAdministrationErrorKind.ReadFailed);
    public static RecoveryAdministrationError PersistenceFailed(string detail) =>
        new(RecoveryAdministrationErrorKind.PersistenceFailed, detail);

    /// <summary>
    /// Only the fallback arm, reached for PersistenceFailed or any unnamed kind, interpolates
    /// Detail; every other message ignores it.
    /// </summary>
    public string Description => Kind switch
    {
        RecoveryAdministrationErrorKind.AlreadyResolved => "That change was already resolved.",
        RecoveryAdministrationErrorKind.NotCurrentAccount =>
            "Sign in to that League account on this PC first. Nothing was changed.",
        RecoveryAdministrationErrorKind.ChangePending =>
            "Resolve the unconfirmed rune change for this account first. Nothing was changed.",
        RecoveryAdministrationErrorKind.ChangedMeanwhile =>
            "The mobile rune page changed while it was being read. Nothing was changed; try again.",
        RecoveryAdministrationErrorKind.ReadFailed =>
            "This PC couldn't read this account's rune pages. Nothing was changed.",
        _ => $"This PC couldn't save the change ({Detail}). Nothing was changed; it's still shown here."
    };

    public override string ToString() => Description;
}
