using System;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using LorleNia.Windows.Phone.Platform;

namespace LorleNia.Windows.Phone.Runtime;

internal sealed partial class PhoneNativeTransport
{
    /// <summary>
    /// Loads (or provisions) this PC's TLS identity from the private store, reads the network
    /// profile hint, then binds the listener and starts discovery.
    /// </summary>
    public async Task<PhoneTransportStart> StartAsync(CancellationToken cancellationToken)
    {
        var loaded = await Task.Run(() =>
        {
            try
            {
                var store = new PhonePrivateStore(_storeOptions);
                return store.Initialize() == PhoneStoreStatus.Ok
                    ? new PhoneHostIdentityStore(store).LoadOrProvision()
                    : new PhoneHostIdentityResult(PhoneHostIdentityStatus.StoreUnavailable, null);
            }
            catch (Exception)
            {
                // The key store or the sealed record failed in a way the identity store doesn't
                // classify; it is still an identity that can't be used.
                return new PhoneHostIdentityResult(PhoneHostIdentityStatus.KeyMissing, null);
            }
        }, CancellationToken.None).ConfigureAwait(false);
        if (!loaded.IsOk)
        {
            // A stored identity that can't be used and a failed provision both leave the reset
            // from recovery as the way out.
            return PhoneTransportStart.Failed(PhoneTransportProblem.Certificate);
        }
        var identity = loaded.Identity!;
        if (cancellationToken.IsCancellationRequested)
        {
            identity.Dispose();
            cancellationToken.ThrowIfCancellationRequested();
        }

        var hint = PhoneNetworkProfileHint.Unknown;
        var addresses = PhoneLanInfo.GetUsableAddresses(false);
        if (addresses.Count > 0)
        {
            hint = await PhoneLanInfo.GetProfileHintAsync(addresses[0].InterfaceIndex, ProfileHintTimeout, cancellationToken)
                .ConfigureAwait(false);
        }
        lock (_gate) _hint = Map(hint);
        return Start(identity, new PhoneTlsServerOptions(), advertise: true);
    }

    /// <summary>
    /// Binds the listener with the given identity (owned by this transport from here on) and,
    /// when asked, advertises it. Runs once.
    /// </summary>
    internal PhoneTransportStart Start(PhoneHostIdentity identity, PhoneTlsServerOptions options, bool advertise)
    {
        ArgumentNullException.ThrowIfNull(identity);
        PhoneTlsServer server;
        lock (_gate)
        {
            if (_started || _stop is not null)
            {
                identity.Dispose();
                throw new InvalidOperationException("A phone transport starts only once.");
            }
            _started = true;
            // Stored first, so a stop after a failed bind still disposes it.
            _identity = identity;
            server = new PhoneTlsServer(identity, this, options);
        }

        int port;
        try
        {
            port = server.Start();
        }
        catch (SocketException exception)
        {
            return PhoneTransportStart.Failed(exception.SocketErrorCode is SocketError.NetworkDown
                or SocketError.NetworkUnreachable or SocketError.AddressNotAvailable
                ? PhoneTransportProblem.NetworkUnavailable
                : PhoneTransportProblem.ListenerBlocked);
        }
        _server = server;

        if (advertise)
        {
            var advertiser = new PhoneServiceAdvertiser(_hostID, (ushort)port, OnStateChanged);
            lock (_gate) _advertiser = advertiser;
            advertiser.Start();
        }
        _changed();
        return new PhoneTransportStart(true, null, (ushort)port, Convert.FromHexString(identity.PinSha256Hex));
    }
}
