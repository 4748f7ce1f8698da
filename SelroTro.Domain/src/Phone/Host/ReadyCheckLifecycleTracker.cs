using System;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

// Decides which ready-check samples belong to one lifecycle. `ReadyCheckRead.ElapsedMs` on
// its own says nothing about which match a sample came from, so a lifecycle is identified by
// its account, generation and origin (the sample start minus the reported elapsed time).
//
// - only a reading taken within MaxGapMs after a recorded outside reset, for the same account
//   and generation, with the client still in its initial state and response, can start a
//   lifecycle; any other reading while idle is blocked as not seen from the start;
// - a reading taken before the latest reset while idle is unverifiable;
// - a sample with the same start may update state and response only when they are
//   compatible with what the lifecycle already holds;
// - a strictly older sample is unverifiable and leaves the lifecycle untouched;
// - a lifecycle is reported as the same lifecycle once it has StableSamples advancing
//   samples and more than JitterMs of elapsed time.
public sealed class ReadyCheckLifecycleTracker
{
    /// <summary>
    /// Poll interval for an active ready check; not read by the checks shown here.
    /// </summary>
    public const long ActivePollMs = 300;
    /// <summary>
    /// A read whose end is more than this many milliseconds after its start cannot be trusted for
    /// timing and blocks the tracker.
    /// </summary>
    public const long MaxReadMs = 250;
    /// <summary>
    /// Longest gap allowed between a reset and the first sample, or between two advancing samples,
    /// before continuity is lost.
    /// </summary>
    public const long MaxGapMs = 850;
    /// <summary>
    /// Tolerance for origin drift between samples; elapsed time must also exceed it before a
    /// lifecycle counts as the same one.
    /// </summary>
    public const long JitterMs = 800;
    public const int StableSamples = 2;
    /// <summary>
    /// Elapsed readings above 30 seconds are treated as not belonging to a tracked ready check.
    /// </summary>
    public const long MaxElapsedMs = 30_000;

    public const string NotSeenFromStart =
        "This PC didn't see this match being found, so it can't tell it apart from another one.";
    public const string LostTrack =
        "This PC lost track of this match, so it can't safely accept it.";
    public const string LateRead =
        "This PC got an older reading of this match after a newer one, so it can't use it.";

    private PhaseKind _phase = PhaseKind.Idle;
    private Lifecycle? _lifecycle;
    private string? _blockedReason;
    private (string AccountID, string Generation, long ResetAt)? _lastOutside;
    private long? _lastReadyCheckSampleAt;

    // Record an outside-facts reset at `at` for the given account and generation. It is
    // ignored when it is not newer than the newest sample; otherwise the tracker returns to
    // idle and the reset becomes the baseline a new lifecycle must follow.
    public void NoteOutside(string accountID, string generation, long at)
    {
        ArgumentNullException.ThrowIfNull(accountID);
        ArgumentNullException.ThrowIfNull(generation);

        // A reset that is not newer than the newest sample would let an older fact override newer
        // readings, so it is dropped.
        if (_lastReadyCheckSampleAt is { } newest && at <= newest) return;
        SetIdle();
        _lastOutside = (accountID, generation, at);
    }

    // Record that an observation failed. The reset baseline is dropped and a lifecycle in
    // progress is blocked; the failure time still advances the newest-sample mark.
    public void NoteFailure(long at)
    {
        _lastOutside = null;
        if (_phase is not PhaseKind.Idle) SetBlocked(LostTrack);

        if (_lastReadyCheckSampleAt is { } newest && at <= newest) return;
        _lastReadyCheckSampleAt = at;
    }

    // Judges one read. Whatever the outcome, the read's start advances the newest-sample mark.
    public ReadyCheckState Observe(
        ReadyCheckRead read, string accountID, string generation,
        long readStartedAt, long readEndedAt, Func<string> makeID)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(accountID);
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(makeID);

        try
        {
            return ObserveCore(
                read, accountID, generation, readStartedAt, readEndedAt, makeID);
        }
        finally
        {
            // Only ever moves forward, so a late read cannot pull the mark back; runs in finally
            // so blocked and unverifiable outcomes also advance it.
            if (_lastReadyCheckSampleAt is { } newest)
            {
                if (readStartedAt > newest) _lastReadyCheckSampleAt = readStartedAt;
            }
            else _lastReadyCheckSampleAt = readStartedAt;
        }
    }

    private ReadyCheckState ObserveCore(
        ReadyCheckRead read, string accountID, string generation,
        long start, long end, Func<string> makeID)
    {
        ReadyCheckState Blocked(string reason)
        {
            SetBlocked(reason);
            // The reset baseline is single use; a blocked tracker needs a new one.
            _lastOutside = null;
            return new ReadyCheckState(
                read, null, ReadyCheckContinuity.Unverifiable, reason, null);
        }

        var unverifiable = new ReadyCheckState(
            read, null, ReadyCheckContinuity.Unverifiable, null, null);

        // A sample taken before the latest reset is not evidence of a new lifecycle.
        if (_phase is PhaseKind.Idle
            && _lastOutside is { } outside && start < outside.ResetAt)
            return unverifiable;

        // A missing, negative or over-limit elapsed time cannot place the sample on a timeline.
        if (read.ElapsedMs is not { } elapsed || elapsed < 0 || elapsed > MaxElapsedMs)
            return Blocked(LostTrack);

        // Since returns null on overflow, which InRange rejects, so wrapped subtraction never
        // passes as a small gap.
        if (!InRange(Since(end, start), 0, MaxReadMs)) return Blocked(LostTrack);

        // The sample start minus the elapsed time the read reports.
        var observation = start - elapsed;

        switch (_phase)
        {
            case PhaseKind.Idle:
            {
                // Only a sample that follows a reset for the same account and generation,
                // with the client still in its initial state and response, may begin a
                // lifecycle.
                if (_lastOutside is not { } evidence
                    || !string.Equals(evidence.AccountID, accountID, StringComparison.Ordinal)
                    || !string.Equals(evidence.Generation, generation, StringComparison.Ordinal)
                    || !InRange(Since(start, evidence.ResetAt), 0, MaxGapMs)
                    || Since(observation, evidence.ResetAt) is not { } sinceOutside
                    || sinceOutside < -ReadyCheckLifecycleTracker.JitterMs
                    || read.State != ReadyCheckClientState.InProgress
                    || read.PlayerResponse != ReadyCheckResponse.None)
                {
                    return Blocked(NotSeenFromStart);
                }

                // The reset has now been used to start a lifecycle.
                _lastOutside = null;
                var lifecycle = new Lifecycle
                {
                    Id = makeID(),
                    AccountID = accountID,
                    Generation = generation,
                    Origin = observation,
                    LastSampleAt = start,
                    LastElapsedMs = elapsed,
                    StableCount = 0,
                    GameID = read.GameID,
                    State = read.State,
                    Response = read.PlayerResponse,
                };
                _phase = PhaseKind.Tracking;
                _lifecycle = lifecycle;
                _blockedReason = null;
                return StateOf(lifecycle, read);
            }

            case PhaseKind.Blocked:
                // Blocked stays blocked until NoteOutside returns the tracker to idle; the stored
                // reason is repeated on every read.
                return new ReadyCheckState(read, null, ReadyCheckContinuity.Unverifiable, _blockedReason, null);
        }

        // Past the switch the phase is Tracking, which always has a lifecycle set.
        var lc = _lifecycle!;

        // A different account, generation, origin or game id is a different match.
        if (!string.Equals(lc.AccountID, accountID, StringComparison.Ordinal)
            || !string.Equals(lc.Generation, generation, StringComparison.Ordinal)
            || Since(observation, lc.Origin) is not { } drift
            || Math.Abs(drift) > JitterMs
            || !Consistent(read.GameID, lc.GameID))
        {
            return Blocked(LostTrack);
        }

        if (start < lc.LastSampleAt)
        {
            // An older sample leaves the newest sample and the lifecycle untouched.
            return unverifiable;
        }

        if (start == lc.LastSampleAt)
        {
            // A sample with the same start may update state and response, but does not count
            // as a further stable sample.
            if (!Allowed(lc.State, read.State) || !Allowed(lc.Response, read.PlayerResponse))
                return unverifiable;
            lc.State = read.State;
            lc.Response = read.PlayerResponse;
            return StateOf(lc, read);
        }

        // Lower bound is open because older starts were already turned away above; only the upper
        // gap limit matters here.
        if (!InRange(Since(start, lc.LastSampleAt), long.MinValue, MaxGapMs)
            || elapsed < lc.LastElapsedMs
            || !Allowed(lc.State, read.State)
            || !Allowed(lc.Response, read.PlayerResponse))
        {
            return Blocked(LostTrack);
        }

        lc.LastSampleAt = start;
        lc.LastElapsedMs = elapsed;
        lc.StableCount++;
        // A game id learned later is kept, but a known one is never replaced; Consistent already
        // rejected conflicts.
        lc.GameID ??= read.GameID;
        lc.State = read.State;
        lc.Response = read.PlayerResponse;
        return StateOf(lc, read);
    }

    private void SetIdle()
    {
        _phase = PhaseKind.Idle;
        _lifecycle = null;
        _blockedReason = null;
    }

    private void SetBlocked(string reason)
    {
        _phase = PhaseKind.Blocked;
        _lifecycle = null;
        _blockedReason = reason;
    }

    // Stable (the same lifecycle) once enough samples advanced and the elapsed time exceeds the
    // jitter allowance; Verifying (a restart may still overlap) before that.
    private static ReadyCheckState StateOf(Lifecycle lifecycle, ReadyCheckRead read)
    {
        // Example: after two advancing samples with last elapsed 900 the result is Stable;
        // with elapsed 700 it is still Verifying.
        var restartOverlap = lifecycle.StableCount < StableSamples
            || lifecycle.LastElapsedMs <= JitterMs;
        return new ReadyCheckState(
            read, lifecycle.Id,
            restartOverlap ? ReadyCheckContinuity.Verifying : ReadyCheckContinuity.Stable,
            null, lifecycle.GameID);
    }

    /// <summary>
    /// Null on overflow, so extreme timestamps fail range checks instead of wrapping.
    /// </summary>
    private static long? Since(long a, long b)
    {
        try
        {
            return checked(a - b);
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    private static bool InRange(long? value, long min, long max) =>
        value is { } actual && actual >= min && actual <= max;

    // Game ids are compared only when both are known.
    private static bool Consistent(long? gameID, long? recorded) =>
        gameID is not { } a || recorded is not { } b || a == b;

    // State and response may only move away from their initial value, never change again.
    private static bool Allowed(ReadyCheckClientState old, ReadyCheckClientState @new) =>
        old == ReadyCheckClientState.InProgress || old == @new;

    private static bool Allowed(ReadyCheckResponse old, ReadyCheckResponse @new) =>
        old == ReadyCheckResponse.None || old == @new;

    // One lifecycle: its identity, the latest sample, and the run of advancing samples.
    private sealed class Lifecycle
    {
        public required string Id;
        public required string AccountID;
        public required string Generation;
        // Sample start minus reported elapsed time when the lifecycle began.
        public required long Origin;
        public long LastSampleAt;
        public long LastElapsedMs;
        public int StableCount;
        public long? GameID;
        public ReadyCheckClientState State;
        public ReadyCheckResponse Response;
    }

    private enum PhaseKind { Idle, Tracking, Blocked }
}
