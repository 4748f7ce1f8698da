/*
 * Turns Windows power and session events into suspend and resume calls on the phone coordinator.
 * Two flags record power suspension and session absence. Apply updates them under a lock and then
 * either suspends the coordinator or, once both are clear and the predicate agrees, resumes it.
 * Start subscribes to the events and Dispose unsubscribes; a handler that throws logs only the
 * exception type name.
 */
using Microsoft.Win32;

namespace LorleNia.Windows;

/// <summary>
/// Maps OS power and session changes onto the phone coordinator's suspend and resume intents.
/// Suspension applies immediately; resumption happens only when neither power suspension nor a
/// session away state remains and the resume predicate allows it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class PhoneAppLifecycle : IDisposable
{
    private readonly PhoneAppCoordinator _phone;
    private readonly Func<bool> _mayResume;
    private readonly object _gate = new();
    private bool _subscribed;
    private bool _powerSuspended;
    private bool _sessionAway;

    public PhoneAppLifecycle(PhoneAppCoordinator phone, Func<bool>? mayResume = null)
    {
        _phone = phone;
        // Without a predicate, resumption is always allowed.
        _mayResume = mayResume ?? (() => true);
    }

    /// <summary>
    /// A null argument leaves its flag unchanged. For example, locking during sleep and then waking
    /// keeps the session flag set, so the coordinator is suspended again rather than resumed until
    /// unlock. If the predicate refuses, both flags stay clear but the coordinator stays suspended
    /// until a later event resumes it.
    /// </summary>
    private void Apply(bool? power, bool? away)
    {
        lock (_gate)
        {
            if (power.HasValue)
                _powerSuspended = power.Value;
            if (away.HasValue)
                _sessionAway = away.Value;
            if (_powerSuspended || _sessionAway)
                _phone.Suspend();
            else if (_mayResume())
                _phone.Resume();
        }
    }

    /// <summary>
    /// The _subscribed check keeps repeated Start calls from adding the handlers twice.
    /// </summary>
    public void Start()
    {
        if (_subscribed)
            return;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        _subscribed = true;
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        try
        {
            if (e.Mode == PowerModes.Suspend)
                Apply(power: true, away: null);
            else if (e.Mode == PowerModes.Resume)
                Apply(power: false, away: null);
        }
        catch (Exception ex)
        {
            SelroTro.Domain.Diagnostics.FileLog.Write(
                "Phone: power lifecycle handling failed: " + ex.GetType().Name);
        }
    }

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        try
        {
            // Reasons not listed, such as connect or logon, leave both flags as they are; only an
            // unlock clears the away state.
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect:
                case SessionSwitchReason.SessionLogoff:
                    Apply(power: null, away: true);
                    break;
                case SessionSwitchReason.SessionUnlock:
                    Apply(power: null, away: false);
                    break;
            }
        }
        catch (Exception ex)
        {
            SelroTro.Domain.Diagnostics.FileLog.Write(
                "Phone: session lifecycle handling failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Unsubscribing does not resume the coordinator.
    /// </summary>
    public void Dispose()
    {
        if (!_subscribed)
            return;
        _subscribed = false;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }
}
