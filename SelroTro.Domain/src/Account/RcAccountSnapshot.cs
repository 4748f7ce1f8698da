namespace SelroTro.Domain.Account;

/// <summary>
/// The account’s whole presentation-relevant truth at one moment.
///
/// Pages never reconstruct this from their own flags. They receive one
/// snapshot, and when it changes, they re-read it in full. That is how a
/// sign-in finishing while the page is open stays consistent without a
/// merge routine.
///
/// Immutable and disposed of by replacement; holds no resource.
/// </summary>
public sealed record RcAccountSnapshot(
    RcSessionState Session,
    RcPendingFlow? PendingFlow,
    bool IsSigningIn,
    RcSignInNotice? SignInNotice,
    RcSessionNotice? SessionNotice,
    RcStorageProblem? StorageProblem,
    RcPhoneSubscriptionAnswer? Entitlement,
    bool IsCheckingEntitlement,
    RcBillingHandoff? BillingHandoff,
    RcBillingNotice? BillingNotice,
    bool IsBillingBusy,
    RcPhoneAccess PhoneAccess,
    bool ClockFaulted,
    bool HostingSupported)
{
    /// <summary>
    /// Only a signed-in session counts; every other session kind leaves checkout and the portal
    /// closed, whatever the entitlement says.
    /// </summary>
    public bool IsVerified => Session.Kind == RcSessionKind.SignedIn;

    /// <summary>
    /// A new purchase needs a verified account, and an already-active
    /// subscription never sees the door regardless of the plan flags.
    /// Hosting must be supported as well, even when the account could
    /// otherwise buy.
    /// </summary>
    public bool CanOpenCheckout =>
        IsVerified
        && HostingSupported
        && Entitlement is { CanSubscribe: true, HasActiveSubscription: false };

    /// <summary>
    /// A missing entitlement answer, whether not yet fetched or still being checked, keeps the
    /// portal closed. Hosting support does not gate the portal the way it gates checkout.
    /// </summary>
    public bool CanOpenPortal => IsVerified && Entitlement is { CanManage: true };
}
