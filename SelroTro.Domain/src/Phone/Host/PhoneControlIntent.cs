using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// The marker written to the live-write journal alongside the real LCU mutation.
/// </summary>
public sealed record LiveWriteMarker(string OperationID, string IntentID, IntendedEffect Effect)
{
    /// <summary>The command kind of the recorded effect.</summary>
    public CommandKind Kind => Effect.Kind;
}

public sealed class LiveWriteJournalException : Exception
{
    /// <summary>
    /// Detail keeps the same text as Message, so callers can match on Kind and Detail without the
    /// exception's formatting.
    /// </summary>
    public LiveWriteJournalException(LiveWriteJournalErrorKind kind, string detail) : base(detail)
    {
        Kind = kind;
        Detail = detail;
    }

    public LiveWriteJournalException(LiveWriteJournalErrorKind kind, string detail, Exception inner)
        : base(detail, inner)
    {
        Kind = kind;
        Detail = detail;
    }

    public LiveWriteJournalErrorKind Kind { get; }
    public string Detail { get; }
}

/// <summary>
/// Host-owned live-action preferences — which command kinds the sweep may impersonate hands-free.
/// All four live kinds ship default-ON.
/// </summary>
public sealed class LiveActionPreferences : IEquatable<LiveActionPreferences>
{
    /// <summary>The command kinds that can ever carry live authority.</summary>
    public static IReadOnlyList<CommandKind> SupportedKinds { get; } =
    [
        CommandKind.CommitAction, CommandKind.SetSpells, CommandKind.ApplyRunes, CommandKind.AcceptReadyCheck
    ];

    private readonly HashSet<CommandKind> _disabled;

    public LiveActionPreferences(IEnumerable<CommandKind>? disabled = null)
    {
        // Unsupported kinds are dropped here, so Disabled only ever holds supported kinds and
        // Equals compares just those. Null and empty both mean every supported kind is enabled.
        _disabled = new HashSet<CommandKind>((disabled ?? []).Where(IsSupported));
    }

    public IReadOnlySet<CommandKind> Disabled => _disabled;

    public static bool IsSupported(CommandKind kind) => SupportedKinds.Contains(kind);

    public bool IsEnabled(CommandKind kind) => IsSupported(kind) && !_disabled.Contains(kind);

    public LiveActionPreferences With(CommandKind kind, bool enabled)
    {
        // An unsupported kind can never be enabled, so toggling it returns this same instance
        // rather than a copy.
        if (!IsSupported(kind))
        {
            return this;
        }
        // The set is copied so earlier instances stay unchanged. DefaultOn and AllOff are shared
        // statics and must never change.
        var disabled = new HashSet<CommandKind>(_disabled);
        if (enabled)
        {
            disabled.Remove(kind);
        }
        else
        {
            disabled.Add(kind);
        }
        return new LiveActionPreferences(disabled);
    }

    public static LiveActionPreferences DefaultOn { get; } = new();

    /// <summary>
    /// Disabling every supported kind makes IsEnabled false for all of them. DefaultOn disables
    /// nothing.
    /// </summary>
    public static LiveActionPreferences AllOff { get; } = new(SupportedKinds);

    /// <summary>Human title for a live kind.</summary>
    public static string Title(CommandKind kind) => kind switch
    {
        CommandKind.CommitAction => "Lock-in and ban",
        CommandKind.SetSpells => "Summoner spells",
        CommandKind.ApplyRunes => "The app-owned rune page",
        CommandKind.AcceptReadyCheck => "Accept match",
        _ => "Hover",
    };

    /// <summary>
    /// Equality is by disabled set only. Two instances built from different inputs that drop to the
    /// same supported kinds are equal.
    /// </summary>
    public bool Equals(LiveActionPreferences? other) =>
        other is not null && _disabled.SetEquals(other._disabled);

    public override bool Equals(object? obj) => Equals(obj as LiveActionPreferences);

    public override int GetHashCode()
    {
        var hash = 0;
        foreach (var kind in _disabled)
        {
            // Each kind sets one bit, so equal sets always hash alike, as Equals requires. Kinds
            // whose value is 32 or more wrap onto low bits, which only adds collisions.
            hash |= 1 << (int)kind;
        }
        return hash;
    }
}

/// <summary>
/// Result of <see cref="LiveWritePermit.Begin{T}"/> — either never started (carrying the refusal) or
/// started with its request task.
/// </summary>
public abstract record LiveWriteStart<T>
{
    /// <summary>Authorization ended before the write could begin.</summary>
    public sealed record NotStarted(RefusalCode Code, string Message) : LiveWriteStart<T>;

    /// <summary>The mutation was started; <paramref name="Request"/> is its request task.</summary>
    public sealed record Started(Task<T> Request) : LiveWriteStart<T>;
}

public sealed class LiveWritePermit
{
    /// <summary>The fixed reason reported once authorization has expired.</summary>
    public const string ExpiredReason = "Authorization expired before sending; nothing was sent.";

    /// <summary>The fallback revocation note when no specific reason applies — authorization just ended.</summary>
    public const string NotBegunFallback = "Authorization ended; nothing was sent.";

    private readonly LiveWriteAuthority _authority;

    /// <summary>Read/write only under the authority's lock.</summary>
    internal LiveWritePermitState StateUnderLock;

    /// <summary>Why the permit is closed, or <c>null</c> while it is still open.</summary>
    internal string? ClosedReasonUnderLock;

    internal LiveWritePermit(
        LiveWriteAuthority authority,
        string operationID,
        CommandKind kind,
        HostLease? lease,
        string clientGeneration,
        long epoch,
        Func<LiveWriteRefusal?> operationCheck)
    {
        _authority = authority;
        OperationID = operationID;
        Kind = kind;
        Lease = lease;
        ClientGeneration = clientGeneration;
        Epoch = epoch;
        OperationCheck = operationCheck;
        // Every permit starts Open. After this, the state changes only under the authority's lock.
        StateUnderLock = LiveWritePermitState.Open;
    }

    public string OperationID { get; }
    public CommandKind Kind { get; }
    public HostLease? Lease { get; }
    public string ClientGeneration { get; }
    internal long Epoch { get; }
    internal Func<LiveWriteRefusal?> OperationCheck { get; }

    /// <summary>
    /// Both state and reason are read through the authority, so they see its lock and not the raw
    /// fields. Each property takes its own snapshot, so reading State and then ClosedReason can see
    /// two different moments.
    /// </summary>
    public LiveWritePermitState State => _authority.PermitState(this).State;
    public string? ClosedReason => _authority.PermitState(this).Reason;

    /// <summary>The refusal code to report when this permit's start never happened — tokenExpired if authorization lapsed, revokedBeforeSubmission otherwise.</summary>
    public RefusalCode NotBegunCode => State == LiveWritePermitState.Expired ? RefusalCode.TokenExpired : RefusalCode.RevokedBeforeSubmission;

    /// <summary>Whether this permit was minted by <paramref name="authority"/>.</summary>
    public bool BelongsTo(LiveWriteAuthority authority) => authority is not null && ReferenceEquals(_authority, authority);

    /// <summary>
    /// Asks the authority that minted this permit to start its live write, with an optional
    /// <paramref name="adapterCheck"/>.
    /// </summary>
    public LiveWriteStart<T> Begin<T>(Func<Task<T>> start, Func<LiveWriteRefusal?>? adapterCheck = null)
    {
        ArgumentNullException.ThrowIfNull(start);
        // Null start is rejected before the authority is reached. Whether the write runs or a
        // NotStarted refusal comes back is decided by the minting authority.
        return _authority.BeginPermit(this, start, adapterCheck);
    }

    /// <summary>Revokes the permit with the given reason through the authority that minted it.</summary>
    public bool Close(string reason)
    {
        // A null reason would leave the permit closed with no reason, which is the same thing
        // ClosedReasonUnderLock uses to mean still open. So it is rejected here.
        ArgumentNullException.ThrowIfNull(reason);
        return _authority.ClosePermit(this, reason);
    }
}
