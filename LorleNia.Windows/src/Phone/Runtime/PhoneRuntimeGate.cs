namespace LorleNia.Windows.Phone.Runtime;

using System;
using System.Threading;
using SelroTro.Domain.Account;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Protocol;

// The Phone runtime's single serial point [ARCH-8.1+5.4]. The control
// writer asks it whether a device write may proceed. State changes from
// several threads, but every change is compare-and-swapped onto one
// atomically-published immutable State [NFR-3.1].
public sealed class PhoneRuntimeGate
{
    private readonly Func<long> _clock;
    private State _state;
    private Func<RcPhoneAccessFence>? _fence;

    public PhoneRuntimeGate(Func<long> continuousMilliseconds, bool hostingSupported)
    {
        _clock = continuousMilliseconds ?? throw new ArgumentNullException(
            nameof(continuousMilliseconds));
        // HostingSupported is fixed only at construction; afterwards it can change only through
        // Update.
        _state = State.Initial(hostingSupported);
    }

    /// <summary>
    /// Reads the latest published instance; a State is never mutated, so the snapshot stays
    /// self-consistent.
    /// </summary>
    public State Current => Volatile.Read(ref _state);

    // Installed once the account service is available; until then the
    // grant deadline alone decides.
    public void AttachAccountFence(Func<RcPhoneAccessFence> fence)
    {
        ArgumentNullException.ThrowIfNull(fence);
        // Volatile publication lets Check on another thread see the fence without a lock; a later
        // call replaces the earlier fence.
        Volatile.Write(ref _fence, fence);
    }

    // Apply one state transition atomically; returns (previous, next). The
    // change function may run more than once under contention, so it must be
    // a pure function of the state it receives.
    public (State Previous, State Next) Update(Func<State, State> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        State previous, next;
        do
        {
            // Re-read each pass so change always sees the latest published state; if another
            // thread swapped in between, the loop retries with that state.
            previous = Volatile.Read(ref _state);
            next = change(previous);
        }
        // Reference equality is the right test here: a transition that
        // produces an equal but new State must still publish.
        while (!ReferenceEquals(Interlocked.CompareExchange(ref _state, next, previous),
            previous));
        // Previous is the exact instance that was replaced, so callers can compare edges without a
        // second read racing another update.
        return (previous, next);
    }

    // The write-time check run before an iPhone-initiated write
    // [ARCH-8.1+5.4]. Null means the write may proceed.
    public LiveWriteRefusal? Check(CommandKind kind)
    {
        // One snapshot feeds every check below, so the refusal reflects a single consistent state
        // even if Update runs concurrently.
        var state = Volatile.Read(ref _state);
        if (state.Closed)
        {
            return new LiveWriteRefusal(RefusalCode.Busy,
                "LorleNia is closing; nothing was sent.");
        }

        // Availability is checked before session absence so it never reads
        // as a signed-out Windows PC (US-128, US-129).
        switch (state.Availability)
        {
            case PhoneAppAvailability.UpdateRequired:
                return new LiveWriteRefusal(RefusalCode.Busy,
                    "Update LorleNia on this PC to keep using the " +
                    "iPhone companion; nothing was sent.");
            case PhoneAppAvailability.Disabled:
                return new LiveWriteRefusal(RefusalCode.Busy,
                    "LorleNia's iPhone companion is turned off right " +
                    "now; nothing was sent.");
        }

        // The remote pause holds from in-memory state alone
        // [ARCH-10.12, US-135 AC-8].
        if (state.PhoneDisabledRemotely)
        {
            return new LiveWriteRefusal(RefusalCode.Busy,
                "The iPhone companion is paused for this version of Rift " +
                "Companion; nothing was sent.");
        }

        // Not-supported outlives account state: the pairing-unavailable
        // message itself leaks nothing an iPhone could not already provoke.
        if (!state.HostingSupported)
        {
            return new LiveWriteRefusal(RefusalCode.Busy,
                "Hosting the iPhone companion needs Windows 10 version 2004 " +
                "or later. Your account and subscription still work here.");
        }

        // Suspended and session absence win over anything decided below.
        if (state.Suspended)
        {
            return new LiveWriteRefusal(RefusalCode.AuthorizationRevoked,
                "This PC is asleep or locked; nothing was sent.");
        }

        // SigningOut refuses the same as no session, so a write cannot slip in while sign-out is
        // still in progress.
        if (!state.HasSession || state.SigningOut)
        {
            return new LiveWriteRefusal(RefusalCode.AuthorizationRevoked,
                "You signed out on this PC; nothing was sent.");
        }

        // A session with no recorded deadline is treated as unconfirmed, not as unlimited access.
        if (state.GrantDeadlineMs is not { } deadline)
        {
            return new LiveWriteRefusal(RefusalCode.AuthorizationRevoked,
                "iPhone access on this PC isn't confirmed right now; " +
                "nothing was sent.");
        }

        long now;
        try
        {
            // A throwing clock refuses the write instead of propagating, so Check never throws for
            // this reason.
            now = _clock();
        }
        catch (Exception)
        {
            return new LiveWriteRefusal(RefusalCode.AuthorizationRevoked,
                "iPhone access on this PC isn't confirmed right now; " +
                "nothing was sent.");
        }
        // The clock is monotonic milliseconds; reaching the deadline exactly already counts as
        // expired, so a deadline of 5000 refuses at now = 5000.
        if (now >= deadline)
        {
            return new LiveWriteRefusal(RefusalCode.AuthorizationRevoked,
                "iPhone access on this PC isn't confirmed right now; " +
                "nothing was sent.");
        }

        // Once attached, the account fence must confirm the same grant
        // generation and a deadline still ahead of now.
        var fence = Volatile.Read(ref _fence);
        // Without an attached fence the local deadline checked above is the whole verdict.
        if (fence is null)
        {
            return null;
        }

        RcPhoneAccessFence? authority;
        try
        {
            authority = fence();
        }
        catch (Exception)
        {
            authority = null;
        }

        // All three must hold: the fence reports a deadline, its serial matches the one captured
        // in the published state, and now is still before that deadline. A fence that throws or
        // returns null refuses, as does a grant from an earlier sign-in whose serial differs.
        return authority?.GrantDeadlineMs is { } remaining
            && state.GrantSerial == authority.Serial
            && now < remaining
            ? null
            : new LiveWriteRefusal(RefusalCode.AuthorizationRevoked,
                "iPhone access on this PC isn't confirmed right now; " +
                "nothing was sent.");
    }

    // Pure decision over a captured state snapshot and a confirmed access
    // value. Availability, the remote pause, lifecycle and session gates
    // dominate the account verdict; a late evaluation for an old generation
    // is the caller's to skip, so building one is always allowed.
    // [ARCH-8.1+5.4, US-136]
    public static HostAccessDecision Decide(
        long generation, State gate, RcPhoneAccess access)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(access);

        // Closed folds into Unavailable here, unlike Check, which gives closing its own message.
        if (gate.Availability is not PhoneAppAvailability.Available
            || gate.Closed)
        {
            return new HostAccessDecision.Denied(generation,
                HostAccessReason.Unavailable);
        }

        // Availability outranks the remote pause.
        if (gate.PhoneDisabledRemotely || !gate.HostingSupported)
        {
            return new HostAccessDecision.Denied(generation,
                HostAccessReason.Unavailable);
        }

        if (!gate.HasSession || gate.SigningOut)
        {
            return new HostAccessDecision.Denied(generation,
                HostAccessReason.SignedOut);
        }

        // Unlike Check, signed-out outranks suspended here, so a locked PC without a session
        // reports SignedOut.
        if (gate.Suspended)
        {
            return new HostAccessDecision.Denied(generation,
                HostAccessReason.Unavailable);
        }

        // Granted carries the account's own deadline forward; a Locked reason is translated by
        // Map.
        return access switch
        {
            RcPhoneAccess.Granted g => new HostAccessDecision.Granted(
                generation, g.DeadlineMs),
            RcPhoneAccess.Locked l => new HostAccessDecision.Denied(
                generation, Map(l.Reason)),
            // A closed failure union the switch must be total over.
            _ => new HostAccessDecision.Denied(generation,
                HostAccessReason.Unavailable),
        };
    }

    /// <summary>
    /// Any lock reason not listed falls back to Unavailable rather than throwing.
    /// </summary>
    public static HostAccessReason Map(RcPhoneLockReason reason) => reason switch
    {
        RcPhoneLockReason.SignedOut => HostAccessReason.SignedOut,
        RcPhoneLockReason.Checking => HostAccessReason.Checking,
        RcPhoneLockReason.NotSubscribed => HostAccessReason.NotSubscribed,
        RcPhoneLockReason.Expired => HostAccessReason.Expired,
        _ => HostAccessReason.Unavailable,
    };

    // The state captured at one edge of a transition, published whole so no
    // observer can combine two states or read a half-written one
    // [ARCH-5.4].
    public sealed record State(
        bool Closed,
        PhoneAppAvailability Availability,
        bool PhoneDisabledRemotely,
        bool Suspended,
        bool HasSession,
        bool SigningOut,
        bool HostingSupported,
        long? GrantDeadlineMs)
    {
        /// <summary>
        /// A fresh gate has no session and no deadline, so Check refuses with a sign-in or
        /// unconfirmed message until the state is updated.
        /// </summary>
        public static State Initial(bool hostingSupported) => new(
            Closed: false,
            Availability: PhoneAppAvailability.Available,
            PhoneDisabledRemotely: false,
            Suspended: false,
            HasSession: false,
            SigningOut: false,
            HostingSupported: hostingSupported,
            GrantDeadlineMs: null);

        // The confirmed account generation behind the deadline, so a new
        // sign-in can never reuse an old grant's clock edge [ARCH-5.4].
        public long? GrantSerial { get; init; }

        // The whole-gate verdict before any account grant is consulted
        // [ARCH-6.7, US-132 AC-2].
        public bool HostAllowed =>
            !Closed
            && HostingSupported
            && Availability is PhoneAppAvailability.Available
            && !PhoneDisabledRemotely
            && HasSession
            && !SigningOut
            && !Suspended;

        // Why the iPhone app is idle, or null when none of these reasons
        // applies [ARCH-6.7]. Closed and Suspended are not reported here.
        public PhoneIdleReason? BlockReason =>
            !HostingSupported
                ? PhoneIdleReason.HostingUnsupported
                : Availability is PhoneAppAvailability.Disabled
                        ? PhoneIdleReason.AppDisabled
                        : Availability is PhoneAppAvailability.UpdateRequired
                                ? PhoneIdleReason.UpdateRequired
                                : PhoneDisabledRemotely
                                        ? PhoneIdleReason.PhoneDisabledRemotely
                                        : HasSession && !SigningOut
                                                ? null
                                                : PhoneIdleReason.SignedOut;
    }
}

// Listener outcome from a transport start attempt.
public sealed record PhoneTransportStart(
    bool Listening,
    PhoneTransportProblem? Problem,
    ushort Port,
    byte[]? CertificateSha256)
{
    /// <summary>
    /// Port 0 and a null certificate hash mark that no listener is up.
    /// </summary>
    public static PhoneTransportStart Failed(PhoneTransportProblem problem) =>
        new(false, problem, 0, null);
}

// This PC's current transport status toward the phone:
// listener state and port, discovery readiness, a best-effort network hint,
// the count of open connections and whether the listener failed.
// None is the status before anything has started.
public sealed record PhoneTransportStatus(
    bool Listening,
    ushort Port,
    PhoneDiscoveryState Discovery,
    PhoneNetworkHint NetworkHint,
    int OpenConnections,
    bool ListenerFailed)
{
    /// <summary>
    /// One shared instance, safe to share because the record is immutable.
    /// </summary>
    public static PhoneTransportStatus None { get; } =
        new(false, 0, PhoneDiscoveryState.NotStarted, PhoneNetworkHint.Unknown,
            0, false);
}
