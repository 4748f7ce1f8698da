using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using SelroTro.Domain.League;
using SelroTro.Domain.PublicActions;
using SelroTro.Domain.Security;

namespace LorleNia.Windows.Integration;

/// <summary>
/// The Windows transport behind <see cref="IRuneLcuTransport"/> for the local League client's rune pages.
/// It discovers the client's credentials and sends only a closed set of rune-page reads and rune-page calls.
/// Requests outside that set are rejected before any request is issued. Requests go to the loopback host
/// over TLS, and <see cref="RiotPinnedHandler"/> validates the certificate against the bundled Riot root.
/// </summary>
public sealed class PublicRuneTransport : IRuneLcuTransport, IDisposable
{
    /// <summary>The loopback host the local client listens on.</summary>
    internal const string Host = "127.0.0.1";

    /// <summary>Per-request deadline, applied internally (<see cref="HttpClient.Timeout"/>), as a bound.</summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// The cancellation deadline for a whole rune request, kept distinct from <see cref="RequestTimeout"/>.
    /// Every <see cref="SendAsync"/> links its caller token with <c>CancelAfter(ResourceTimeout)</c>, so the
    /// deadline aborts the call even if the response never arrives.
    /// </summary>
    internal static readonly TimeSpan ResourceTimeout = TimeSpan.FromSeconds(6);

    // An exact, all-digit page id segment. No query, no dots, no slashes, no percent-encoding: a
    // traversal-shaped or non-digit id fails the match and is rejected before any request.
    private static readonly Regex PagePath = new("^/lol-perks/v1/pages/[0-9]{1,10}$", RegexOptions.CultureInvariant);

    // The seven closed read URIs. Anything outside these (and the three mutation shapes) is rejected
    // by IsAllowed before any request is issued.
    private static readonly HashSet<string> ReadPaths = new(StringComparer.Ordinal)
    {
        "/lol-summoner/v1/current-summoner",
        "/lol-perks/v1/pages",
        "/lol-perks/v1/currentpage",
        "/lol-perks/v1/perks",
        "/lol-perks/v1/styles",
        "/lol-perks/v1/perks/disabled",
        "/lol-perks/v1/inventory",
    };

    /// <summary>
    /// Produces the credentials used by DiscoverAsync; the public constructor runs
    /// LcuDiscovery.Discover on the thread pool so the caller does not block.
    /// </summary>
    private readonly Func<Task<ClientCredentials?>> _discover;
    private readonly Action<string>? _logError;
    /// <summary>
    /// Queried on every SendAsync, so a block raised after discovery still stops the next mutation.
    /// </summary>
    private readonly Func<bool> _mutationBlocked;
    private readonly Func<HttpMessageHandler>? _handler;
    private readonly object _sync = new();
    // Credentials are captured at Discover time and cached because DiscoverAsync returns a boolean.
    private ClientCredentials? _credentials;
    private HttpClient? _client;

    public PublicRuneTransport(Action<string>? logError = null, Func<bool>? mutationBlocked = null)
        : this(
            discover: () => Task.Run(() => LcuDiscovery.Discover(logError)),
            logError: logError,
            mutationBlocked: mutationBlocked)
    {
    }

    /// <param name="handler">Builds the handler for each discovered client; by default a
    /// <see cref="RiotPinnedHandler"/>.</param>
    internal PublicRuneTransport(
        Func<Task<ClientCredentials?>> discover,
        Action<string>? logError,
        Func<bool>? mutationBlocked = null,
        Func<HttpMessageHandler>? handler = null)
    {
        _discover = discover;
        _handler = handler;
        _logError = logError;
        // A null predicate means mutations are never blocked.
        _mutationBlocked = mutationBlocked ?? (() => false);
    }

    /// <summary>
    /// Whether a request with this method must be refused because mutations are currently blocked
    /// (<see cref="PhoneAppRuneGuard.MutationRefused"/>). Checked by <see cref="SendAsync"/> before any request leaves.
    /// </summary>
    internal static bool MutationRefused(string method, Func<bool> mutationBlocked) =>
        PhoneAppRuneGuard.MutationRefused(method, mutationBlocked);

    /// <summary>
    /// The closed-set guard, runnable without any network: the allowed reads plus three mutation shapes.
    /// Anything else — a cross-origin absolute URI, path traversal, a query string, percent-encoding, a
    /// non-digit page id — is rejected.
    /// </summary>
    internal static bool IsAllowed(string method, string path) =>
        method switch
        {
            "GET" => ReadPaths.Contains(path) || PagePath.IsMatch(path),
            "POST" => path == "/lol-perks/v1/pages",
            "PUT" => path == "/lol-perks/v1/currentpage" || PagePath.IsMatch(path),
            _ => false,
        };

    public async Task<bool> DiscoverAsync(CancellationToken ct)
    {
        // Cancellation is checked only after discovery finishes, because the discover delegate
        // takes no token; a cancelled call leaves the previous client and credentials untouched.
        var credentials = await _discover().ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        lock (_sync)
        {
            // Every rediscovery drops the old client first, so a failed discovery leaves no client
            // and SendAsync refuses until the next success.
            _client?.Dispose();
            _client = null;
            _credentials = credentials;
            // Null credentials are still stored, which keeps _credentials and _client cleared
            // together.
            if (credentials is null) return false;
            // Host guard + certificate pinning against the bundled Riot root (RiotPinnedHandler).
            var client = new HttpClient(_handler?.Invoke() ?? new RiotPinnedHandler(_logError)
            {
                AllowAutoRedirect = false,
                UseProxy = false,
            }, disposeHandler: true)
            {
                // This 4 second HttpClient bound sits inside the 6 second ResourceTimeout, so on a
                // hang the HttpClient deadline fires first.
                Timeout = RequestTimeout,
            };
            // The user name is fixed at "riot"; only the password comes from discovery.
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes("riot:" + credentials.Password));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basic);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _client = client;
            return true;
        }
    }

    public async Task<RuneLcuReply> SendAsync(RuneLcuRequest request, CancellationToken ct)
    {
        // The closed-set check runs before the lock and before the credential check, so a
        // disallowed path throws even when no client has been discovered.
        if (!IsAllowed(request.Method, request.Path))
            throw new InvalidOperationException("Request not allowed by the public rune transport.");
        HttpClient client;
        ClientCredentials credentials;
        lock (_sync)
        {
            // Client and credentials are read under one lock so both come from the same discovery,
            // even if DiscoverAsync replaces them concurrently.
            if (_client is null || _credentials is null)
                throw new InvalidOperationException("No League client discovered.");
            client = _client;
            credentials = _credentials;
        }
        // The path is already limited to fixed strings or digit ids, so it needs no escaping here.
        var uri = new UriBuilder("https", Host, credentials.Port, request.Path).Uri;
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), uri);
        // A body on a GET is dropped, never sent.
        if (request.JsonBody is { } body && request.Method != "GET")
            message.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // Link the caller token with a ResourceTimeout-cancelled source, so a hung request is aborted at the
        // deadline even when the response never arrives.
        using var resource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        resource.CancelAfter(ResourceTimeout);
        // Refuse a blocked mutation before any request leaves.
        if (MutationRefused(request.Method, _mutationBlocked))
            throw new RuneLcuMutationRefusedException(RuneRefusalReason.PhoneRuneChangeUnconfirmed);
        // ResponseContentRead buffers the whole body under resource.Token, so the 6 second
        // deadline also bounds the read.
        using var response = await client.SendAsync(
            message, HttpCompletionOption.ResponseContentRead, resource.Token).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(resource.Token).ConfigureAwait(false);
        // Any status is returned as it is, non-2xx included; only transport failures and
        // cancellation throw.
        return new RuneLcuReply((int)response.StatusCode, content);
    }

    public void Dispose()
    {
        // Disposal takes the same lock as DiscoverAsync, so it cannot dispose a client that is
        // being swapped in.
        lock (_sync)
        {
            _client?.Dispose();
            _client = null;
        }
    }
}

/// <summary>
/// Trust policy for the rune transport: certificates are validated against the bundled Riot root
/// (riotgames.pem) via <see cref="RiotCertificatePinning"/>, never by a blanket certificate-error bypass, and
/// only for requests to the loopback host.
/// </summary>
public sealed class RiotPinnedHandler : HttpClientHandler
{
    private readonly Action<string>? _logError;

    private static readonly TimeSpan RejectLogInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// This field is static, so the one-minute throttle is shared by every handler instance and
    /// every log callback.
    /// </summary>
    private static DateTime _lastRejectLogAt = DateTime.MinValue;

    public RiotPinnedHandler(Action<string>? logError = null)
    {
        _logError = logError;
        ServerCertificateCustomValidationCallback = ValidateServerCertificate;
    }

    private bool ValidateServerCertificate(
        HttpRequestMessage request,
        X509Certificate2? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        // Host guard first: this handler must never validate a certificate for a non-loopback host.
        if (!string.Equals(request.RequestUri?.Host, PublicRuneTransport.Host, StringComparison.Ordinal))
        {
            LogRejection($"RiotPinnedHandler: host guard rejected non-loopback request to '{request.RequestUri?.Host}'");
            return false;
        }

        // Every chain element after the leaf is handed to the pinning check.
        X509Certificate2Collection? intermediates = null;
        // Element 0 is the leaf, which is passed separately as certificate; a chain with one
        // element or none yields null intermediates.
        if (chain is not null && chain.ChainElements.Count > 1)
        {
            intermediates = new X509Certificate2Collection();
            for (var i = 1; i < chain.ChainElements.Count; i++)
                intermediates.Add(chain.ChainElements[i].Certificate);
        }

        // The platform's sslPolicyErrors are never consulted; the result depends only on
        // RiotCertificatePinning.Validate.
        var valid = RiotCertificatePinning.Validate(certificate, intermediates);
        if (!valid)
        {
            LogRejection(
                $"RiotPinnedHandler: PIN REJECTED certificate for {request.RequestUri?.Host}:{request.RequestUri?.Port} " +
                $"(subject='{certificate?.Subject}', issuer='{certificate?.Issuer}', chainExtras={intermediates?.Count ?? 0}) — " +
                "connection refused. A persistent rejection on the local Riot endpoints means the bundled riotgames.pem anchor does not validate the local client's real chain on this machine.");
        }
        return valid;
    }

    private void LogRejection(string message)
    {
        var now = DateTime.Now;
        // At most one rejection is logged per minute and the rest are dropped, so a rejecting
        // client polled every tick cannot flood the log.
        if (now - _lastRejectLogAt < RejectLogInterval)
            return;
        _lastRejectLogAt = now;
        _logError?.Invoke(message);
    }
}
