namespace SelroTro.Domain.Account;

/// <summary>
/// A notice billing attaches to the identity or phone surface.
/// </summary>
public readonly record struct RcBillingNotice(RcBillingNoticeKind Kind, int? Value = null);
