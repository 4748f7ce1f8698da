namespace SelroTro.Domain.Account;

/// <summary>
/// A notice the account service attaches to a signed-in session.
/// </summary>
public readonly record struct RcSignInNotice(RcSignInNoticeKind Kind, int? Value = null);
