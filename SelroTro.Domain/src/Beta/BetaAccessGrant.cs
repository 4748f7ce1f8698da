/*
 * Validates server-supplied beta timing in Unix seconds. Each TryCreate returns null rather than
 * throwing on inconsistent input, so any instance that exists has passed its ordering checks. A
 * BetaAccessTerm is an optional outer term, finite or permanent. A grant is a fixed seven-day
 * window that must contain the server's now and, when a term is given, end within that term.
 */
namespace SelroTro.Domain.Beta;

public sealed record BetaAccessTerm
{
    public long ActivatedAt { get; }
    public long? ExpiresAt { get; }
    public bool IsPermanent => ExpiresAt is null;

    private BetaAccessTerm(long activatedAt, long? expiresAt)
    {
        ActivatedAt = activatedAt;
        ExpiresAt = expiresAt;
    }

    public static BetaAccessTerm? TryCreate(long activatedAt, long? expiresAt)
    {
        // Rejects a non-positive start or an end that is not strictly after the start; a null end
        // stays valid and means permanent.
        if (activatedAt <= 0 || (expiresAt is not null && expiresAt <= activatedAt))
            return null;
        return new BetaAccessTerm(activatedAt, expiresAt);
    }
}

/// <summary>
/// The exact server-nominated beta window. Times are Unix epoch seconds from the
/// server. <see cref="ServerNow"/> lets the UI show "time left" accurately.
/// </summary>
public sealed record BetaAccessGrant
{
    /// <summary>
    /// 7 × 24 × 60 × 60 = 604,800 seconds, the only window length TryCreate accepts.
    /// </summary>
    public const long WindowSeconds = 7L * 24 * 60 * 60;

    public long ActivatedAt { get; }
    public long ExpiresAt { get; }
    public long ServerNow { get; }
    public BetaAccessTerm? Term { get; }

    public long RemainingSeconds => ExpiresAt - ServerNow;

    /// <summary>
    /// A finite term's end takes precedence over the window end; a permanent term yields null, so
    /// no end date is shown.
    /// </summary>
    public DateTimeOffset? DisplayedEnd =>
        Term is null
            ? DateTimeOffset.FromUnixTimeSeconds(ExpiresAt)
            : Term.ExpiresAt is { } finiteTermEnd
                ? DateTimeOffset.FromUnixTimeSeconds(finiteTermEnd)
                : null;

    private BetaAccessGrant(long activatedAt, long expiresAt, long serverNow, BetaAccessTerm? term)
    {
        ActivatedAt = activatedAt;
        ExpiresAt = expiresAt;
        ServerNow = serverNow;
        Term = term;
    }

    /// <summary>null unless the window is the exact <see cref="WindowSeconds"/>,
    /// activation has begun, and the server-now sits inside it.</summary>
    public static BetaAccessGrant? TryCreate(
        long activatedAt,
        long expiresAt,
        long serverNow,
        BetaAccessTerm? term = null)
    {
        if (activatedAt <= 0 ||
            expiresAt - activatedAt != WindowSeconds ||
            activatedAt > serverNow ||
            serverNow >= expiresAt)
        {
            return null;
        }

        if (term is not null)
        {
            if (term.ActivatedAt > serverNow)
                return null;

            // Example: a window ending at 1,604,800 under a term ending at 1,500,000 is rejected,
            // since the window would outlast the term.
            if (term.ExpiresAt is { } termEnd && (serverNow >= termEnd || expiresAt > termEnd))
                return null;
        }

        return new BetaAccessGrant(activatedAt, expiresAt, serverNow, term);
    }
}
