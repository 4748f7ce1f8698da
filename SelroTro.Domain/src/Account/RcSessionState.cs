namespace SelroTro.Domain.Account;

/// <summary>
/// Where the account stands, as an algebra: exactly one state at a time.
/// <see cref="Unconfirmed"/> carries the identity; only <see cref="RcSessionKind.SignedOut"/>
/// has none.
/// </summary>
public sealed record RcSessionState
{
    /// <summary>
    /// Private so every state goes through a factory; Checking, Unconfirmed and SignedIn all pass
    /// the identity through Required, which makes Identity non-null for every kind but SignedOut.
    /// </summary>
    private RcSessionState(RcSessionKind kind, RcAccountIdentity? identity)
    {
        // Record equality compares Kind and Identity, so two states built from equal identities
        // compare equal.
        Kind = kind;
        Identity = identity;
    }

    /// <summary>Signed out: no usable session.</summary>
    public static RcSessionState SignedOut { get; } = new(RcSessionKind.SignedOut, null);

    /// <summary>A token is held and the service check is still inflight: no answer either way yet.</summary>
    public static RcSessionState Checking(RcAccountIdentity identity) => new(RcSessionKind.Checking, Required(identity));

    /// <summary>
    /// A token was refused. The identity is <i>unverified</i>, not wrong: it stays so the
    /// window can still name the account and offer sign-in or recovery.
    /// </summary>
    public static RcSessionState Unconfirmed(RcAccountIdentity identity) => new(RcSessionKind.Unconfirmed, Required(identity));

    /// <summary>Signed in: the account root.</summary>
    public static RcSessionState SignedIn(RcAccountIdentity identity) => new(RcSessionKind.SignedIn, Required(identity));

    /// <summary>
    /// Throws ArgumentNullException on a null identity, so a state that needs an account can never
    /// be built without one.
    /// </summary>
    private static RcAccountIdentity Required(RcAccountIdentity identity) => identity ?? throw new ArgumentNullException(nameof(identity));

    /// <summary>Which of the four an owner observes: the only branch point besides <see cref="Identity"/>.</summary>
    public RcSessionKind Kind { get; }

    /// <summary>The signed-in identity, or null for <see cref="RcSessionKind.SignedOut"/>.</summary>
    public RcAccountIdentity? Identity { get; }
}
