namespace SelroTro.Domain.Account;

/// <summary>
/// Whether the iPhone surface may be used. A closed set: <see cref="Granted"/> or
/// <see cref="Locked"/>, the only two cases, so a caller can branch on the kind
/// without re-reading strings.
/// </summary>
public abstract record RcPhoneAccess
{
    /// <summary>
    /// The shared vocabulary for this gate: "iPhone access". One spelling so it can't
    /// drift between the places that show it.
    /// </summary>
    public const string Title = "iPhone access";

    /// <summary>
    /// The private constructor keeps the hierarchy closed: only the nested Granted and Locked
    /// records can derive, so IsGranted and LockReason cover every case.
    /// </summary>
    private RcPhoneAccess()
    {
    }

    /// <summary>Whether the surface may be used: the one decision the UI branches on.</summary>
    public bool IsGranted => this is Granted;

    /// <summary>The refusal reason behind the decision, for storage and diagnostics. Absent when granted.</summary>
    public RcPhoneLockReason? LockReason => (this as Locked)?.Reason;

    /// <summary>The reason, in the same plain words the locked window and the status text show. Empty when granted.</summary>
    public string Explanation =>
        LockReason switch
        {
            null => "",
            RcPhoneLockReason.Checking => "Checking your iPhone access…",
            RcPhoneLockReason.SignedOut => "Sign in to your LorleNia account to use the iPhone companion.",
            RcPhoneLockReason.NotSubscribed => "iPhone features need an active iPhone subscription on this account.",
            RcPhoneLockReason.Expired => "Your iPhone subscription has ended, or this PC couldn't renew its check in time. It retries on its own.",
            RcPhoneLockReason.Unavailable or _ => "Couldn't confirm your iPhone subscription right now. It retries on its own.",
        };

    /// <summary>Granted: the surface's renewal deadline (epoch-milliseconds) and, when the backend reports one, a share's end.</summary>
    public sealed record Granted(long DeadlineMs, long? ValidUntil, RcPhoneAccessSource Source = RcPhoneAccessSource.Subscription) : RcPhoneAccess
    {
        /// <summary>Whether this grant is an operator support grant rather than organic access.</summary>
        public bool IsOperatorGrant => Source == RcPhoneAccessSource.Operator;
    }

    /// <summary>Locked, with the gate-level reason.</summary>
    public sealed record Locked(RcPhoneLockReason Reason) : RcPhoneAccess;
}
