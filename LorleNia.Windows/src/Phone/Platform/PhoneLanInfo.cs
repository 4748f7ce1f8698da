using System.Globalization;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LorleNia.Windows.Phone.Platform;

/// <summary>One usable LAN address and the OS interface index that will carry it.</summary>
public readonly record struct PhoneLanAddress(IPAddress Address, int InterfaceIndex);

/// <summary>
/// Network interface discovery and profile classification.
/// </summary>
public static class PhoneLanInfo
{
    /// <summary>The maximum number of LAN addresses published per operative.</summary>
    public const int MaxAddresses = 4;

    /// <summary>
    /// Used only for the loopback entry; it is not looked up from the system.
    /// </summary>
    private const int LoopbackInterfaceIndex = 1;

    /// <summary>
    /// IPv4 addresses of up-and-running, non-loopback, IPv4-capable interfaces, with
    /// interfaces that carry an IPv4 default gateway first and enumeration order otherwise.
    /// Link-local (169.254.0.0/16) addresses are excluded; they are useless for reaching the
    /// phone directly.
    /// </summary>
    public static IReadOnlyList<PhoneLanAddress> GetUsableAddresses(bool includeLoopback = false)
    {
        var candidates = new List<PhoneLanAddress>(MaxAddresses);
        // Deduplication is by address; the same address on two interfaces keeps only its first
        // entry in priority order, and loopback counts when included.
        var seen = new HashSet<IPAddress>();
        if (includeLoopback)
        {
            candidates.Add(new PhoneLanAddress(IPAddress.Loopback, LoopbackInterfaceIndex));
            seen.Add(IPAddress.Loopback);
        }
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            // If enumeration fails the result is empty, or only loopback when requested.
            return candidates;
        }
        var discovered = new List<(bool Routed, int Order, PhoneLanAddress Address)>();
        var order = 0;
        foreach (var networkInterface in interfaces)
        {
            try
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up
                    || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || !networkInterface.Supports(NetworkInterfaceComponent.IPv4))
                {
                    continue;
                }
                var properties = networkInterface.GetIPProperties();
                // A missing IPv4 index becomes 0, and GetProfileHintAsync reports Unknown for that
                // index.
                var index = properties.GetIPv4Properties()?.Index ?? 0;
                var routed = properties.GatewayAddresses.Any(
                    gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork
                        && !gateway.Address.Equals(IPAddress.Any));
                foreach (var unicast in properties.UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork
                        || IPAddress.IsLoopback(address)
                        || IsLinkLocal(address))
                    {
                        continue;
                    }
                    discovered.Add((routed, order++, new PhoneLanAddress(address, index)));
                }
            }
            catch (NetworkInformationException)
            {
                // An interface that vanishes between enumeration and query is skipped.
            }
        }
        // Addresses on interfaces with an IPv4 gateway come first; enumeration order breaks ties.
        foreach (var candidate in discovered.OrderByDescending(c => c.Routed).ThenBy(c => c.Order))
        {
            // The cap of four includes the loopback entry when it was added.
            if (candidates.Count >= MaxAddresses)
            {
                break;
            }
            if (seen.Add(candidate.Address.Address))
            {
                candidates.Add(candidate.Address);
            }
        }
        return candidates;
    }

    /// <summary>
    /// Best-effort classification of the network profile behind an interface. The CIM query
    /// has no reliable timeout, so it runs on a thread-pool task capped by <paramref name="timeout"/>;
    /// on timeout, cancellation, or query failure the result is
    /// <see cref="PhoneNetworkProfileHint.Unknown"/>, never a guessed <c>Public</c>.
    /// </summary>
    public static async Task<PhoneNetworkProfileHint> GetProfileHintAsync(
        int interfaceIndex,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if (interfaceIndex <= 0)
        {
            return PhoneNetworkProfileHint.Unknown;
        }
        // CancellationToken.None plus WaitAsync means a timeout or cancellation abandons the query
        // task rather than stopping it; the WMI timeout limits how long it lingers.
        var query = Task.Run(() => QueryProfile(interfaceIndex, timeout), CancellationToken.None);
        try
        {
            return await query.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            return PhoneNetworkProfileHint.Unknown;
        }
    }

    private static PhoneNetworkProfileHint QueryProfile(int interfaceIndex, TimeSpan timeout)
    {
        try
        {
            var scope = new ManagementScope("\\\\.\\root\\StandardCimv2");
            var query = new ObjectQuery(
                "SELECT NetworkCategory FROM MSFT_NetConnectionProfile WHERE InterfaceIndex = "
                + interfaceIndex.ToString(CultureInfo.InvariantCulture));
            var options = new System.Management.EnumerationOptions
            {
                Timeout = timeout,
                ReturnImmediately = false,
                Rewindable = false,
            };
            using var searcher = new ManagementObjectSearcher(scope, query, options);
            using var results = searcher.Get();
            PhoneNetworkProfileHint? resolved = null;
            foreach (ManagementObject profile in results)
            {
                using (profile)
                {
                    // MSFT_NetConnectionProfile.NetworkCategory: 0=Public, 1=Private, 2=Domain.
                    var category = Convert.ToInt32(
                        profile["NetworkCategory"], CultureInfo.InvariantCulture);
                    var hint = category switch
                    {
                        0 => PhoneNetworkProfileHint.Public,
                        1 => PhoneNetworkProfileHint.Private,
                        2 => PhoneNetworkProfileHint.Domain,
                        _ => PhoneNetworkProfileHint.Unknown,
                    };
                    // Matching duplicates are allowed; only a disagreement turns the result into
                    // Unknown.
                    if (resolved is { } existing && existing != hint)
                    {
                        // Two profiles on one index contradict: report unknown.
                        return PhoneNetworkProfileHint.Unknown;
                    }
                    resolved = hint;
                }
            }
            // No matching profile yields Unknown.
            return resolved ?? PhoneNetworkProfileHint.Unknown;
        }
        catch (Exception)
        {
            return PhoneNetworkProfileHint.Unknown;
        }
    }

    private static bool IsLinkLocal(IPAddress address)
    {
        Span<byte> bytes = stackalloc byte[4];
        // Only IPv4 addresses are checked, since an IPv6 address writes 16 bytes and fails the
        // 4-byte span.
        return address.TryWriteBytes(bytes, out var written) && written == 4
            && bytes[0] == 169 && bytes[1] == 254;
    }
}
