namespace SelroTro.Domain.Account;

/// <summary>
/// The result of reading the session file.
/// </summary>
public enum RcSessionLoadKind
{
    /// <summary>Nothing is stored.</summary>
    Empty,

    /// <summary>A session for the current environment is available.</summary>
    Session,

    /// <summary>
    /// Something was stored but nothing of it can be used here, whether it was from another
    /// environment, incomplete, or unreadable. The file has already been cleared, as far as
    /// possible, when this is returned.
    /// </summary>
    Discarded,

    /// <summary>
    /// The file could not be read this run but may be intact. The file is left in place because
    /// erasing it here would destroy something that may be salvageable.
    /// </summary>
    Unreadable,
}

/// <summary>
/// What came back from reading the session file.
/// </summary>
public readonly record struct RcSessionLoad(RcSessionLoadKind Kind, RcStoredSession? Session = null);
