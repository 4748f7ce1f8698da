namespace SelroTro.Domain.PublicActions;

/// <summary>What a rune recommendation was based on.</summary>
public enum RecommendationBasis
{
    Popular,
    /// <summary>
    /// Used when a popular recommendation stands in for one that could not be produced; the name
    /// alone does not say for what.
    /// </summary>
    PopularFallback,
    Matchup,
}

/// <summary>
/// Create: the first client write for this account. Update: the path that
/// reuses the one owned mutable page.
/// </summary>
public enum RuneApplyIntent
{
    /// <summary>
    /// Create is the first client write for the account; Update reuses the single owned mutable
    /// page.
    /// </summary>
    Create,
    Update,
}

/// <summary>
/// Why an Apply was refused before any client write.
/// </summary>
public enum RuneRefusalReason
{
    AppDisabled,
    AvailabilityUnknown,
    ClientUnreachable,
    /// <summary>Cap full, this account's owned page absent from reads.</summary>
    CapFullNoOwnedPage,
    /// <summary>Cap full, account never consented in this installation.</summary>
    CustomPagesLocked,
    /// <summary>
    /// Refusals are decided before any client write, so none of these leaves a partial change on
    /// the client.
    /// </summary>
    AmbiguousOwnedPage,
    PageNotEditable,
    MalformedRecommendation,
    StyleIdUnresolved,
    DisabledPerkInRecommendation,
    AccountChanged,
    ConfirmationStale,
    DraftChanged,
    ModeUnconfirmed,
    PhoneRuneChangeUnconfirmed,
}

/// <summary>
/// The known-failure and post-mutation-failure kinds an attempt can end
/// with.
/// </summary>
public enum RuneFailureKind
{
    /// <summary>
    /// Generic client write failure.
    /// </summary>
    ClientMessage,
    /// <summary>
    /// Unlike a refusal, these kinds can follow a client write, so the page state may already have
    /// changed.
    /// </summary>
    CreationOutcomeUnknown,
    PageNameFinalizationFailed,
    PageReadBackMismatch,
    CurrentSelectionMismatch,
}
