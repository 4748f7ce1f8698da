using System.Globalization;
using Makaretu.Dns;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.Platform;

/// <summary>
/// Advertises this PC's phone listener over DNS-SD (mDNS) as <c>_riftdraft._tcp</c>, so a
/// paired iPhone on the same network can find the host again after its address changes. The
/// multicast work is done by Makaretu.Dns.Multicast. Discovery is best effort: a failure leaves
/// the state Unavailable and the listener keeps working with the addresses in a pairing code.
/// </summary>
public sealed class PhoneServiceAdvertiser
{
    private readonly string instanceName;
    private readonly ushort port;
    private readonly Action<PhoneAdvertiserState>? changed;
    private readonly object gate = new();
    private ServiceDiscovery? discovery;
    private ServiceProfile? profile;
    private PhoneAdvertiserState state = PhoneAdvertiserState.Registering;
    private Task<bool>? stopTask;

    /// <param name="instanceName">The service instance name: the host ID, which the phone matches against its pairing.</param>
    /// <param name="port">The listener's bound port.</param>
    /// <param name="changed">Called after every state change.</param>
    public PhoneServiceAdvertiser(string instanceName, ushort port, Action<PhoneAdvertiserState>? changed = null)
    {
        if (string.IsNullOrEmpty(instanceName)) throw new ArgumentException("An instance name is required.", nameof(instanceName));
        if (port == 0) throw new ArgumentOutOfRangeException(nameof(port));
        this.instanceName = instanceName;
        this.port = port;
        this.changed = changed;
    }

    public PhoneAdvertiserState State
    {
        get { lock (gate) return state; }
    }

    /// <summary>Registers the service once; a failure is reported as Unavailable, never thrown.</summary>
    public void Start()
    {
        lock (gate)
        {
            if (discovery is not null || stopTask is not null) return;
            try
            {
                var service = new ServiceProfile(instanceName, RiftProtocol.BonjourServiceType, port);
                service.AddProperty("protocol", RiftProtocol.Version.ToString(CultureInfo.InvariantCulture));
                var sd = new ServiceDiscovery();
                sd.Advertise(service);
                sd.Announce(service);
                discovery = sd;
                profile = service;
                state = PhoneAdvertiserState.Advertising;
            }
            catch (Exception)
            {
                state = PhoneAdvertiserState.Unavailable;
            }
        }
        Raise();
    }

    /// <summary>Withdraws the service (a goodbye packet) and releases the sockets; true when that finished in time.</summary>
    public Task<bool> StopAsync(TimeSpan timeout)
    {
        lock (gate)
        {
            if (stopTask is not null) return stopTask;
            if (discovery is null)
            {
                state = PhoneAdvertiserState.Stopped;
                stopTask = Task.FromResult(true);
                return stopTask;
            }
            state = PhoneAdvertiserState.Stopping;
            stopTask = StopCoreAsync(discovery, profile!, timeout);
        }
        Raise();
        return stopTask;
    }

    private async Task<bool> StopCoreAsync(ServiceDiscovery sd, ServiceProfile service, TimeSpan timeout)
    {
        var release = Task.Run(() =>
        {
            try { sd.Unadvertise(service); } catch (Exception) { }
            sd.Dispose();
        });
        bool complete;
        try
        {
            await release.WaitAsync(timeout).ConfigureAwait(false);
            complete = true;
        }
        catch (TimeoutException)
        {
            complete = false;
        }
        catch (Exception)
        {
            complete = true;
        }
        lock (gate)
        {
            discovery = null;
            state = complete ? PhoneAdvertiserState.Stopped : PhoneAdvertiserState.StoppedIncomplete;
        }
        Raise();
        return complete;
    }

    private void Raise()
    {
        var current = State;
        try { changed?.Invoke(current); } catch (Exception) { }
    }
}
