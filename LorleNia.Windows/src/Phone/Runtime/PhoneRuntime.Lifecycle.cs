using System;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Account;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.Runtime;

public sealed partial class PhoneRuntime
{
    private sealed class HostRun
    {
        public HostRun(BridgeHost host, IPhoneLeagueRun league, HostInitializeResult load)
        {
            Host = host;
            League = league;
            Load = load;
            StartCts = new CancellationTokenSource();
        }

        public BridgeHost Host { get; }
        public IPhoneLeagueRun League { get; }
        public HostInitializeResult Load { get; set; }
        /// <summary>
        /// Written from the reconcile path and read by relays and off-lock callers, hence volatile.
        /// </summary>
        public volatile bool Started;

        /// <summary>Retirement requested: every later reconcile/start must treat
        /// this run as gone even before its cancelled start has observed the
        /// close.</summary>
        public volatile bool AuthorityClosed;
        public IPhoneTransportRun? Transport;
        public ushort Port;
        public byte[]? Pin;
        public CancellationTokenSource? Poll;
        public Task? PollTask;

        /// <summary>Cancelled when this run is retired, so a pending transport
        /// start cannot outlive the run's authority.</summary>
        public readonly CancellationTokenSource StartCts;

        public void CancelStart()
        {
            // Cancel can throw an AggregateException from registered callbacks; retirement must
            // continue regardless.
            try { StartCts.Cancel(); } catch (AggregateException) { }
        }

        // The member stop tasks, not bare flags, record each stop so it starts
        // at most once and can be awaited again by a later drain.
        public Task<bool>? TransportStop;
        public Task? HostStop;
        public bool LeagueStopCalled;
        public Task? LeagueDispose;

        /// <summary>Spent runs cannot become idle again: shutdown may already own
        /// their one-shot member stops.</summary>
        public bool Spent => Started || AuthorityClosed || HostStop is not null;

        /// <summary>
        /// Released requires a successful transport stop reporting true, a successful host stop, a
        /// finished poll loop and a completed league dispose; a faulted stop never counts.
        /// </summary>
        public bool Released =>
            (Transport is null || (TransportStop?.IsCompletedSuccessfully == true && TransportStop.Result)) &&
            HostStop?.IsCompletedSuccessfully == true &&
            (PollTask is null || PollTask.IsCompleted) &&
            LeagueDispose?.IsCompletedSuccessfully == true;

        /// <summary>
        /// Quiet means host stopped and poll loop ended, the condition before the league may be
        /// disposed.
        /// </summary>
        public bool HostQuiet => HostStop?.IsCompletedSuccessfully == true &&
            (PollTask is null || PollTask.IsCompleted);
    }

    /// <summary>Lets the host's status hook name the host it was created for.</summary>
    private sealed class HostSlot
    {
        /// <summary>
        /// Volatile because the host's status hook may read it on another thread right after
        /// construction.
        /// </summary>
        public volatile BridgeHost? Host;
    }

    /// <summary>The host's catalog source: reads the current checked library;
    /// throws when none is loaded, which the host exposes as an empty
    /// catalog.</summary>
    private sealed class LibraryProvider : IPresetLibraryProvider
    {
        private readonly PhoneRuntime _owner;
        public LibraryProvider(PhoneRuntime owner) => _owner = owner;

        public PresetLibrarySnapshot CurrentLibrary() =>
            _owner._library ?? throw new InvalidOperationException("The preset library isn't loaded.");
    }
}
