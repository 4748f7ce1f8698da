using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace SelroTro.Domain.Account;

// The transport the requester runs over. It is replaceable, so it can run end to end
// against an in-process handler instead of the network.
//
// Redirects are disabled: a 3xx is a response, not a place to go, so a service host
// cannot steer a POST to a different URL.
public sealed class RcHttpClientTransport : IRcHttpTransport, IDisposable
{
    // Two deadlines, because a network can stall in either place. `IdleTimeout` bounds
    // the wait for the response headers and each body read, and restarts after every
    // chunk that arrives. `ResourceTimeout` is an absolute ceiling, so a service that
    // keeps trickling bytes still cannot hold the request indefinitely.
    internal static readonly TimeSpan DefaultIdleTimeout = RcAccountHttp.IdleTimeout;
    internal static readonly TimeSpan DefaultResourceTimeout = RcAccountHttp.RequestTimeout;

    readonly HttpMessageHandler? _testHandler;
    readonly object _lock = new();
    HttpClient? _client;
    bool _disposed;

    // One client is created on first use and reused, so its handler's connections are
    // pooled. The live handler keeps no cookies (see `CreateLiveHandler`).
    public RcHttpClientTransport() : this(DefaultIdleTimeout, DefaultResourceTimeout, handler: null)
    {
    }

    internal RcHttpClientTransport(HttpMessageHandler handler, TimeSpan idleTimeout, TimeSpan resourceTimeout)
        : this(idleTimeout, resourceTimeout, handler ?? throw new ArgumentNullException(nameof(handler)))
    {
    }

    RcHttpClientTransport(TimeSpan idleTimeout, TimeSpan resourceTimeout, HttpMessageHandler? handler)
    {
        // Zero or negative timeouts would cancel at once, so both must be positive.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(idleTimeout, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(resourceTimeout, TimeSpan.Zero);
        _testHandler = handler;
        IdleTimeout = idleTimeout;
        ResourceTimeout = resourceTimeout;
    }

    internal TimeSpan IdleTimeout { get; }
    internal TimeSpan ResourceTimeout { get; }
    internal bool HasClient { get { lock (_lock) return _client is not null; } }

    public async Task<RcHttpResponse> SendAsync(RcHttpRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        HttpClient client = Client();

        using CancellationTokenSource resource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The overall limit starts before the request is built and covers headers and the whole
        // body read.
        resource.CancelAfter(ResourceTimeout);

        using HttpRequestMessage message = new(
            request.Method == RcHttpMethod.Post ? HttpMethod.Post : HttpMethod.Get, request.Url)
        {
            Version = HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrHigher,
        };
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(request.Accept));
        // Asks any cache along the path not to keep account replies.
        message.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        if (request.Authorization is { } authorization)
        {
            // Added without validation, so the value is sent exactly as given.
            message.Headers.TryAddWithoutValidation("Authorization", authorization);
        }
        if (request.EntitlementVersion is { } entitlementVersion)
        {
            message.Headers.TryAddWithoutValidation("X-Rift-Phone-Entitlement-Version", entitlementVersion);
        }
        if (request.Body is { } body)
        {
            // Copies the body so the message owns its bytes.
            ByteArrayContent content = new(body.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue(request.ContentType ?? "application/json");
            message.Content = content;
        }

        HttpResponseMessage response;
        using (CancellationTokenSource headersIdle = CancellationTokenSource.CreateLinkedTokenSource(resource.Token))
        {
            // The idle limit for headers is its own source, so the resource token still bounds the
            // body read after this one is disposed.
            headersIdle.CancelAfter(IdleTimeout);
            try
            {
                response = await client
                    .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, headersIdle.Token)
                    .ConfigureAwait(false);
            }
            // A request that definitely never left the device is the one case a caller
            // may safely replay: keep it narrow and never include cancellation or a
            // stall, which can both follow the bytes having been sent.
            catch (HttpRequestException failure) when (
                failure.HttpRequestError is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError)
            {
                throw new RcTransportException(RcDelivery.NotSent, failure);
            }
            catch (Exception failure) when (failure is not RcTransportException)
            {
                throw new RcTransportException(RcDelivery.Unknown, failure);
            }
        }

        using (response)
        {
            // Bounded while it streams, never `ReadAsByteArrayAsync` first: the bound
            // must hold even when the server advertises no length at all.
            try
            {
                // Reads up to 16385 bytes and returns what it has at that point without failing; a
                // result of 16385 means the body may have been longer, so a caller can treat that
                // as over the limit.
                byte[] responseBody = await ReadBoundedAsync(
                    response.Content, 16385, IdleTimeout, resource.Token)
                    .ConfigureAwait(false);
                string? contentType = response.Content.Headers.ContentType?.ToString();
                string? retryAfter = response.Headers.TryGetValues("Retry-After", out IEnumerable<string>? values)
                    ? values.FirstOrDefault()
                    : null;
                return new RcHttpResponse(request.Url, (int)response.StatusCode, contentType, retryAfter, responseBody);
            }
            catch (Exception failure)
            {
                // Once headers arrived the request was sent, so any read failure is Unknown, never
                // NotSent.
                throw new RcTransportException(RcDelivery.Unknown, failure);
            }
        }
    }

    static async Task<byte[]> ReadBoundedAsync(
        HttpContent content, int limit, TimeSpan idle, CancellationToken resourceToken)
    {
        using CancellationTokenSource idleBound = CancellationTokenSource.CreateLinkedTokenSource(resourceToken);
        idleBound.CancelAfter(idle);
        Stream stream = await content.ReadAsStreamAsync(idleBound.Token).ConfigureAwait(false);
        await using (stream)
        {
            byte[] buffer = new byte[limit];
            int total = 0;
            while (total < limit)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(total, limit - total), idleBound.Token)
                    .ConfigureAwait(false);
                if (read == 0) break;
                total += read;
                // Restarting the timer after each chunk makes the idle limit apply to the gap
                // between reads, not to the whole body.
                idleBound.CancelAfter(idle);
            }
            return buffer.AsSpan(0, total).ToArray();
        }
    }

    HttpClient Client()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Timeout is infinite because both deadlines come from the tokens in SendAsync.
            return _client ??= new HttpClient(_testHandler ?? CreateLiveHandler())
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
                MaxResponseContentBufferSize = 16385L,
            };
        }
    }

    internal static SocketsHttpHandler CreateLiveHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = RcAccountHttp.ConnectTimeout,
        PreAuthenticate = false,
        // System proxy, with no credentials sent to it.
        UseProxy = true,
        DefaultProxyCredentials = null,
        Credentials = null,
    };

    public void Dispose()
    {
        // Disposal shares the lock with Client, so no new client is created after Dispose; later
        // calls throw ObjectDisposedException.
        lock (_lock)
        {
            _disposed = true;
            _client?.Dispose();
            _client = null;
        }
    }
}
