/*
 * Builds a PhoneLcuLeagueClient from factory delegates. Discovery and handler creation are
 * deferred until the client invokes them. Wall-clock time, and a 32-character hex id built from 16
 * random bytes, are supplied as functions alongside the caller's monotonic clock.
 */
using System.Net.Http;
using LorleNia.Windows.Integration;
using SelroTro.Domain.Phone.Host;

namespace LorleNia.Windows.Phone.League;

/// <summary>
/// Assembles the production League client. No background polling is constructed here.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class PhoneLcuRuntimeFactory
{
    internal static PhoneLcuLeagueClient Create(
        LiveWriteAuthority authority,
        System.Func<long> monotonicMs,
        System.Action<string> logError)
    {
        System.ArgumentNullException.ThrowIfNull(authority);
        System.ArgumentNullException.ThrowIfNull(monotonicMs);
        return new PhoneLcuLeagueClient(
            () => LcuDiscovery.Discover(logError),
            () => CreateHandler(logError),
            authority,
            monotonicMs,
            () => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            () => System.Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)),
            PhoneLcuTimeouts.Default);
    }

    private static System.Net.Http.HttpMessageHandler CreateHandler(System.Action<string> logError)
    {
        // Redirects, proxies, cookies and credentials are all switched off, so each request goes
        // directly to its address without stored or ambient authentication.
        RiotPinnedHandler handler = new RiotPinnedHandler(logError);
        handler.AllowAutoRedirect = false;
        handler.UseProxy = false;
        handler.Proxy = null;
        handler.UseCookies = false;
        handler.UseDefaultCredentials = false;
        handler.Credentials = null;
        handler.PreAuthenticate = false;
        return handler;
    }
}
