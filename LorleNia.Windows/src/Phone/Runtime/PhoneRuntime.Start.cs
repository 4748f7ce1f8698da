using System;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Account;
using SelroTro.Domain.Phone.Host;

namespace LorleNia.Windows.Phone.Runtime;

public sealed partial class PhoneRuntime
{
    /// <summary>The host start path: opens the host, creates and starts the transport through
    /// the ports, starts the League client and the poll loop. A run retired while starting is
    /// stopped; a failed start holds the host off until Retry or Restart.</summary>
    private async Task StartRunCoreAsync(HostRun run)
    {
        if (!StartStillEligible(run))
        {
            return;
        }
        SetPhase(PhoneRuntimePhase.Transitioning);
        // From here the run is spent: every retirement goes through the full stop.
        run.Started = true;

        string hostID;
        try
        {
            hostID = await Task.Run(() => _ports.Persistence.LoadHostInfo().HostID).ConfigureAwait(false);
        }
        catch (Exception)
        {
            await FailStartAsync(run, null).ConfigureAwait(false);
            return;
        }
        if (!StartStillEligible(run))
        {
            await RetireInterruptedStartAsync(run).ConfigureAwait(false);
            return;
        }
        // The host opens for sessions before the listener can hand it any.
        if (!run.Host.Start())
        {
            await FailStartAsync(run, null).ConfigureAwait(false);
            return;
        }

        PhoneTransportStart start;
        try
        {
            var transport = _ports.CreateTransport(run.Host, hostID, PostChanged);
            run.Transport = transport;
            start = await transport.StartAsync(run.StartCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (run.StartCts.IsCancellationRequested)
        {
            await RetireInterruptedStartAsync(run).ConfigureAwait(false);
            return;
        }
        catch (Exception)
        {
            start = PhoneTransportStart.Failed(PhoneTransportProblem.ListenerBlocked);
        }
        if (!StartStillEligible(run))
        {
            await RetireInterruptedStartAsync(run).ConfigureAwait(false);
            return;
        }
        if (!start.Listening || start.CertificateSha256 is null)
        {
            await FailStartAsync(run, start.Problem ?? PhoneTransportProblem.ListenerBlocked).ConfigureAwait(false);
            return;
        }

        run.Port = start.Port;
        run.Pin = start.CertificateSha256;
        _transportProblemBox = null;
        try
        {
            run.League.Start();
        }
        catch (Exception)
        {
            RecordError(PhoneRuntimeError.Unexpected);
        }
        var poll = new CancellationTokenSource();
        run.Poll = poll;
        run.PollTask = Task.Run(() => PollLoopAsync(run, poll.Token));
        _hostStatus = run.Host.Status();
        PostChanged();
    }

    /// <summary>Records why a start failed, holds the host off and stops what did start.</summary>
    private async Task FailStartAsync(HostRun run, PhoneTransportProblem? problem)
    {
        _startFailed = true;
        _transportProblemBox = problem;
        RecordError(problem is { } p ? PhoneRuntimeError.Transport(p) : PhoneRuntimeError.HostNotReady);
        await StopRunCoreAsync(run, "The iPhone host on this PC stopped; nothing was sent.").ConfigureAwait(false);
    }

    /// <summary>One access relay pass, under <c>_access</c>: reads the account, publishes its
    /// session and grant into the gate, and hands the current host a fresh-generation access
    /// decision. A change of the host verdict wakes reconcile.</summary>
    private void RelayOnceLocked()
    {
        var account = _account;
        RcAccountSnapshot? snapshot = null;
        RcPhoneAccess access = new RcPhoneAccess.Locked(RcPhoneLockReason.SignedOut);
        var fence = RcPhoneAccessFence.Closed;
        if (account is not null)
        {
            try
            {
                snapshot = account.Snapshot;
                access = snapshot.PhoneAccess;
                fence = account.PhoneAccessFence;
            }
            catch (Exception)
            {
                snapshot = _accountSnapshot;
                access = new RcPhoneAccess.Locked(RcPhoneLockReason.Checking);
                fence = RcPhoneAccessFence.Closed;
            }
        }
        _accountSnapshot = snapshot;
        var hasSession = snapshot?.IsVerified == true;
        var (previous, next) = _gate.Update(s =>
        {
            // A grant is admitted only while nothing else holds the gate shut; the transitions
            // that close it drop the grant and relay again.
            var open = !s.Closed && s.Availability == PhoneAppAvailability.Available && !s.PhoneDisabledRemotely
                && !s.Suspended && !s.SigningOut && hasSession;
            var granted = open && access is RcPhoneAccess.Granted;
            return s with
            {
                HasSession = hasSession,
                GrantDeadlineMs = granted ? fence.GrantDeadlineMs : null,
                GrantSerial = granted ? fence.Serial : null,
            };
        });
        var decision = PhoneRuntimeGate.Decide(Interlocked.Increment(ref _accessGeneration), next, access);
        try
        {
            _current?.Host.SetHostAccess(decision);
        }
        catch (Exception)
        {
            RecordError(PhoneRuntimeError.Unexpected);
        }
        if (previous.HostAllowed != next.HostAllowed)
        {
            RequestReconcile();
        }
        PostChanged();
    }
}
