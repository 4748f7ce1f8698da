/*
 * Declares the account feature's enums: failure kinds for sign-in and billing, session,
 * subscription and phone-lock states, user notices, and refresh triggers. No member has an
 * explicit value, so each is numbered by its position from zero, and inserting or reordering
 * members renumbers the ones after them.
 */
namespace SelroTro.Domain.Account;

public enum RcAuthFailureKind
{
    InvalidCode,
    ExpiredCode,
    TooManyAttempts,
    InvalidGrant,
    RateLimited,
    InvalidRequest,
    Unavailable,
    NotSent,
    Network,
    MalformedResponse,
    UnexpectedStatus,
}

public enum RcBillingFailureKind
{
    Unauthorized,
    NotReady,
    CheckoutPending,
    SubscriptionExists,
    Busy,
    NoBillingAccount,
    RateLimited,
    Unavailable,
    Network,
    MalformedResponse,
    UnexpectedStatus,
    InvalidRequest,
}

public enum RcBillingHandoff
{
    Checkout,
    Portal,
}

public enum RcBillingNoticeKind
{
    NotEligible,
    CheckoutPending,
    SubscriptionExists,
    Busy,
    NoBillingAccount,
    Wait,
    Unavailable,
    Offline,
    SessionRejected,
    Unexpected,
    CouldNotOpen,
}

public enum RcDelivery
{
    NotSent,
    Unknown,
}

public enum RcHttpMethod
{
    Get,
    Post,
}

public enum RcPhoneAccessSource
{
    None,
    Subscription,
    Operator,
}

public enum RcPhoneLockReason
{
    SignedOut,
    Checking,
    NotSubscribed,
    Unavailable,
    Expired,
}

public enum RcRefreshTrigger
{
    Explicit,
    Callback,
    Activation,
    View,
    Lease,
}

/// <summary>How a session removal ended.</summary>
public enum RcSessionClearResult
{
    /// <summary>
    /// RcSessionStore.Clear returns Removed when the storage Delete reports true. If Delete returns
    /// false or throws and the tombstone write then succeeds, it returns Tombstoned. If that write
    /// also throws, it returns Failed, and the old session bytes may still be stored.
    /// </summary>
    Removed,
    Tombstoned,
    Failed,
}

public enum RcSessionKind
{
    SignedOut,
    Checking,
    Unconfirmed,
    SignedIn,
}

public enum RcSessionNotice
{
    SessionEnded,
    CouldNotConfirm,
}

public enum RcSignInNoticeKind
{
    InvalidEmail,
    InvalidCodeFormat,
    WrongCode,
    ExpiredCode,
    TooManyAttempts,
    FlowRejected,
    Wait,
    Offline,
    ServiceUnavailable,
    Unexpected,
    LinkNotForThisMac,
    SaveFailed,
}

public enum RcStorageProblem
{
    Unreadable,
    SaveFailed,
    ClearFailed,
}

public enum RcSubscriptionStatus
{
    None,
    Active,
    ActiveEnding,
    PastDue,
    Unpaid,
    Canceled,
    Incomplete,
    IncompleteExpired,
    Paused,
    Trialing,
    NotEligible,
    Duplicate,
    Unknown,
}
