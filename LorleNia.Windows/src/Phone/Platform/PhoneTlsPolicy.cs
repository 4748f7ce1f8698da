using System.Net.Security;
using System.Security.Authentication;

namespace LorleNia.Windows.Phone.Platform;

/// <summary>
/// Maps a physical Windows release to the TLS protocol the Phone listener serves.
///
/// Releases are compared as semantic version ranges. Windows 10 builds from the minimum hosting
/// build negotiate TLS 1.2; builds from the first Windows 11 release use only TLS 1.3.
/// Unsupported builds omit incoming hosting entirely.
/// </summary>
public static class PhoneTlsPolicy
{
	/// <summary>
	/// Compared as 10.0.19041; any earlier build gets no listener.
	/// </summary>
	public const int MinimumHostingBuild = 19041;
    /// <summary>
    /// From 10.0.22000 upward the listener serves TLS 1.3 and nothing else.
    /// </summary>
    public const int Tls13OnlyBuild = 22000;

    public static bool IsHostingSupported(Version osVersion)
    {
        ArgumentNullException.ThrowIfNull(osVersion);
        return Normalize(osVersion) >= MinimumHostingVersion;
    }

    /// <summary>
    /// Returns null when hosting is unsupported, e.g. 10.0.18363 gives null, 10.0.19045 gives Tls12
    /// and 10.0.22631 gives Tls13.
    /// </summary>
    public static SslProtocols? ServerProtocol(Version osVersion)
    {
        ArgumentNullException.ThrowIfNull(osVersion);

        var version = Normalize(osVersion);
        if (version >= Tls13OnlyVersion) return SslProtocols.Tls13;
        if (version >= MinimumHostingVersion) return SslProtocols.Tls12;
        return null;
    }

    public static bool IsAcceptable(
        SslProtocols expected,
        SslProtocols negotiated,
        TlsCipherSuite suite)
    {
        // A connection that negotiated any protocol other than the one this release serves is
        // rejected, even if that protocol is otherwise allowed.
        if (negotiated != expected) return false;

        return negotiated switch
        {
            SslProtocols.Tls12 => IsAcceptableTls12Suite(suite),
            SslProtocols.Tls13 => IsAcceptableTls13Suite(suite),
            _ => false,
        };
    }

    private static bool IsAcceptableTls13Suite(TlsCipherSuite suite) => suite switch
    {
        TlsCipherSuite.TLS_AES_128_GCM_SHA256 => true,
        TlsCipherSuite.TLS_AES_256_GCM_SHA384 => true,
        TlsCipherSuite.TLS_CHACHA20_POLY1305_SHA256 => true,
        _ => false,
    };

    /// <summary>
    /// Only ECDHE with ECDSA and AES-GCM; suites for any other key type fall to false.
    /// </summary>
    private static bool IsAcceptableTls12Suite(TlsCipherSuite suite) => suite switch
    {
        TlsCipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 => true,
        TlsCipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 => true,
        _ => false,
    };

    /// <summary>
    /// Version reports unset Minor or Build as -1, so 10.0 becomes 10.0.0 and sorts below every
    /// build. Revision is dropped so it cannot affect the comparison.
    /// </summary>
    private static Version Normalize(Version osVersion) =>
        new(osVersion.Major, Math.Max(osVersion.Minor, 0), Math.Max(osVersion.Build, 0));

    /// <summary>
    /// Declared after the public constants so they are set before these initializers run.
    /// </summary>
    private static readonly Version MinimumHostingVersion = new(10, 0, MinimumHostingBuild);
    private static readonly Version Tls13OnlyVersion = new(10, 0, Tls13OnlyBuild);
}
