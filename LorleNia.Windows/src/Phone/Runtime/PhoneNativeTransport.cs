/*
 * Connects a TLS phone listener to the BridgeHost. Each accepted connection gets a Route, which
 * the host uses as its session sink; incoming frames are decoded and passed to the host under that
 * route's session ID, and a close ends the session. A single lock guards the server, advertiser,
 * identity and hint fields, so Status and shutdown both read a consistent snapshot. Connection,
 * authentication, close and listener-failure events call the changed callback so observers can
 * re-read Status. Shutdown is memoised into one shared task that stops the advertiser, then the
 * server, and disposes the identity only after the server reports it stopped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using LorleNia.Windows.Phone.Platform;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.Runtime;

[SupportedOSPlatform("windows")]
internal sealed partial class PhoneNativeTransport : IPhoneTransportRun, IPhoneTlsServerHandler
{
    private static readonly TimeSpan ProfileHintTimeout = TimeSpan.FromSeconds(2);

    private readonly BridgeHost _host;
    private readonly string _hostID;
    private readonly Action _changed;
    private readonly PhonePrivateStoreOptions _storeOptions;
    /// <summary>
    /// Keyed by the connection id's numeric value; an entry is added on open and removed when the
    /// session can't be opened or the connection closes.
    /// </summary>
    private readonly ConcurrentDictionary<long, Route> _routes = new();
    private readonly object _gate = new();
    private PhoneHostIdentity? _identity;
    private volatile PhoneTlsServer? _server;
    private PhoneServiceAdvertiser? _advertiser;
    private PhoneNetworkHint _hint;
    /// <summary>
    /// Set from the listener callback without taking the lock and read by Status outside it, hence
    /// volatile.
    /// </summary>
    private volatile bool _listenerFailed;
    private bool _started;
    private Task<bool>? _stop;

    public PhoneNativeTransport(BridgeHost host, string hostID, Action changed, PhonePrivateStoreOptions storeOptions)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _hostID = hostID ?? throw new ArgumentNullException(nameof(hostID));
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
        _storeOptions = storeOptions ?? throw new ArgumentNullException(nameof(storeOptions));
    }

    /// <summary>
    /// Listening is reported only when a port is bound and the listener hasn't failed; with port
    /// 5000 and a failure, the status shows not listening, port 5000 and the failure flag.
    /// </summary>
    public PhoneTransportStatus Status
    {
        get
        {
            PhoneTlsServer? server;
            PhoneServiceAdvertiser? advertiser;
            PhoneNetworkHint hint;
            lock (_gate)
            {
                server = _server;
                advertiser = _advertiser;
                hint = _hint;
            }

            var discovery = advertiser is null ? PhoneDiscoveryState.NotStarted : Map(advertiser.State);
            var port = server?.Port ?? 0;
            return new PhoneTransportStatus(port > 0 && !_listenerFailed, (ushort)port,
                discovery, hint, server?.ConnectionCount ?? 0, _listenerFailed);
        }
    }

    /// <summary>
    /// Keeps at most PairingPayload.MaxAddresses addresses, in the order the LAN lookup returns
    /// them.
    /// </summary>
    public IReadOnlyList<string> PairingAddresses() => PhoneLanInfo.GetUsableAddresses(false)
        .Select(a => a.Address.ToString()).Take(PairingPayload.MaxAddresses).ToArray();

    public Task<bool> StopAsync(TimeSpan timeout)
    {
        Task<bool> task;
        // The first caller's timeout decides the stop; every later call gets the same task back,
        // even after it has completed.
        lock (_gate) task = _stop ??= StopCoreAsync(timeout);
        return task;
    }

    private async Task<bool> StopCoreAsync(TimeSpan timeout)
    {
        PhoneServiceAdvertiser? advertiser;
        PhoneTlsServer? server;
        PhoneHostIdentity? identity;
        lock (_gate)
        {
            advertiser = _advertiser;
            server = _server;
            identity = _identity;
        }
        var advertiserReleased = true;
        if (advertiser is not null) advertiserReleased = await advertiser.StopAsync(timeout).ConfigureAwait(false);
        var serverStopped = server is null || await server.StopAsync(timeout).ConfigureAwait(false);
        // If the server didn't confirm it stopped, the identity is left undisposed and stays in
        // the field.
        if (serverStopped && identity is not null)
        {
            identity.Dispose();
            lock (_gate) _identity = null;
        }
        // Observers are notified whether or not both parts stopped; the result is true only when
        // both did.
        _changed();
        return advertiserReleased && serverStopped;
    }

    public void OnOpened(PhoneConnectionId id, IPEndPoint? remote)
    {
        var server = _server;
        if (server is null) return;
        var route = new Route(this, id);
        // The route is registered before the session exists, and frames that arrive before
        // SessionID is set are dropped in OnFrame.
        _routes[id.Value] = route;
        string? sessionID;
        // A throwing OpenSession is handled like a refusal: the route is removed and the
        // connection is closed.
        try { sessionID = _host.OpenSession(route); }
        catch (Exception) { sessionID = null; }
        if (sessionID is null)
        {
            _routes.TryRemove(id.Value, out _);
            server.Close(id);
            return;
        }
        route.SessionID = sessionID;
        _changed();
    }

    public void OnFrame(PhoneConnectionId id, byte[] payload)
    {
        // Frames from unknown connections, or from connections whose session isn't open yet, are
        // ignored.
        if (!_routes.TryGetValue(id.Value, out var route) || route.SessionID is not { } sessionID) return;
        ClientMessage message;
        try { message = WireCodec.DecodeClientMessage(payload); }
        catch (Exception) { route.Send(new HostMessage.ClosingMessage(new Closing("This iPhone sent a message this PC doesn't accept."))); route.Close("This iPhone sent a message this PC doesn't accept."); return; }
        _host.Receive(sessionID, message);
        // Authentication is checked after every delivered message, but the flag and the server
        // mark are set only once per route.
        if (!route.Authenticated && _host.IsAuthenticatedSession(sessionID))
        {
            route.Authenticated = true;
            _server?.MarkAuthenticated(id);
            _changed();
        }
    }

    public void OnClosed(PhoneConnectionId id, PhoneCloseReason reason)
    {
        // TryRemove makes sure the host session is closed at most once per connection, even if
        // close is reported twice.
        if (!_routes.TryRemove(id.Value, out var route)) return;
        if (route.SessionID is { } sessionID) _host.CloseSession(sessionID);
        _changed();
    }

    public void OnListenerFailed()
    {
        _listenerFailed = true;
        _changed();
    }

    /// <summary>
    /// Any advertiser state not listed falls back to NotStarted.
    /// </summary>
    private static PhoneDiscoveryState Map(PhoneAdvertiserState state) => state switch
    {
        PhoneAdvertiserState.Registering => PhoneDiscoveryState.Registering,
        PhoneAdvertiserState.Advertising => PhoneDiscoveryState.Advertising,
        PhoneAdvertiserState.Unavailable => PhoneDiscoveryState.Unavailable,
        PhoneAdvertiserState.Stopping => PhoneDiscoveryState.Stopping,
        PhoneAdvertiserState.Stopped => PhoneDiscoveryState.Stopped,
        PhoneAdvertiserState.StoppedIncomplete => PhoneDiscoveryState.StoppedIncomplete,
        _ => PhoneDiscoveryState.NotStarted
    };

    private static PhoneNetworkHint Map(PhoneNetworkProfileHint hint) => hint switch
    {
        PhoneNetworkProfileHint.Private => PhoneNetworkHint.Private,
        PhoneNetworkProfileHint.Public => PhoneNetworkHint.Public,
        PhoneNetworkProfileHint.Domain => PhoneNetworkHint.Domain,
        _ => PhoneNetworkHint.Unknown
    };

    private void OnStateChanged(LorleNia.Windows.Phone.Platform.PhoneAdvertiserState state)
        => _changed();

    /// <summary>
    /// Per-connection sink handed to the host. It always looks up the transport's current server,
    /// so after the server is cleared, sends and closes do nothing.
    /// </summary>
    private sealed class Route : IHostSessionSink
    {
        private readonly PhoneNativeTransport _owner;
        private readonly PhoneConnectionId _id;
        public volatile string? SessionID;
        public volatile bool Authenticated;

        public Route(PhoneNativeTransport owner, PhoneConnectionId id) { _owner = owner; _id = id; }

        public void Send(HostMessage message)
        {
            var server = _owner._server;
            if (server is null) return;
            byte[] payload;
            try { payload = WireCodec.Encode(message); }
            catch (Exception) { server.Close(_id); return; }
            server.Send(_id, payload);
        }

        /// <summary>
        /// Only the connection id reaches the server; the reason text isn't passed on.
        /// </summary>
        public void Close(string reason) => _owner._server?.Close(_id);
        public override string ToString() => "Route(" + _id.Value.ToString(CultureInfo.InvariantCulture) + ")";
    }
}
