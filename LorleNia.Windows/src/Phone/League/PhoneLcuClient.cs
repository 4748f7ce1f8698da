using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using SelroTro.Domain.League;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.League;

/// <summary>How a local League HTTPS request could begin.</summary>
internal abstract record PhoneLcuStart
{
    /// <summary>No request was sent and no decision was recorded.</summary>
    public sealed record NotStarted(RefusalCode Code, string Message) : PhoneLcuStart;

    /// <summary>Exactly one request started; it cannot be posted a second time.</summary>
    public sealed record Started(Task<PhoneLcuResponse> Response) : PhoneLcuStart;
}

/// <summary>Small JSON request bodies; no loose JSON reaches the client.</summary>
internal static class PhoneLcuBodies
{
    private static byte[] Write(Action<Utf8JsonWriter> write)
    {
        using MemoryStream stream = new();
        // The writer is disposed in its own block so it flushes into the stream before ToArray
        // copies the bytes.
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>The fixed commit body accepted by this client: champion and completed=true.</summary>
    public static byte[] Commit(long championID) =>
        Write(w =>
        {
            w.WriteNumber("championId", championID);
            w.WriteBoolean("completed", true);
        });

    /// <summary>A summoner-spell body — two fixed fields.</summary>
    public static byte[] Spells(long spell1ID, long spell2ID) =>
        Write(w =>
        {
            w.WriteNumber("spell1Id", spell1ID);
            w.WriteNumber("spell2Id", spell2ID);
        });

    /// <summary>A rune-page body for create (no id) or update (with the page's id).</summary>
    public static byte[] RunePage(long? id, string name, RunePageSpec content) =>
        Write(w =>
        {
            // Update bodies carry the page id; create bodies omit it entirely rather than writing
            // null.
            if (id is { } pageID)
            {
                w.WriteNumber("id", pageID);
            }
            w.WriteString("name", name);
            w.WriteNumber("primaryStyleId", content.PrimaryStyleID);
            w.WriteNumber("subStyleId", content.SubStyleID);
            w.WriteStartArray("selectedPerkIds");
            foreach (long perkID in content.PerkIDs)
            {
                w.WriteNumberValue(perkID);
            }
            w.WriteEndArray();
            // Every page written is marked current, so creating or updating a page also selects
            // it.
            w.WriteBoolean("current", true);
        });
}

/// <summary>
/// The bounded local-League HTTPS client: one self-contained ephemeral request path.
/// </summary>
internal sealed class PhoneLcuHttp : IDisposable
{
    private const int ChunkBytes = 16 * 1024;
    private readonly HttpClient _client;
    private readonly int _port;
    private readonly string _authorization;
    private readonly PhoneLcuTimeouts _timeouts;
    private int _disposed;

    /// <summary>Creates the client for one set of League credentials over the given handler.</summary>
    public PhoneLcuHttp(ClientCredentials credentials, HttpMessageHandler handler,
                        PhoneLcuTimeouts timeouts)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(timeouts);
        // Construction refuses credentials that IsUsable rejects, so every request built later has
        // a valid port, https and a non-empty password.
        if (!IsUsable(credentials))
        {
            throw new ArgumentException("Unusable League credentials.", nameof(credentials));
        }

        _port = credentials.Port;
        // Basic authentication uses the fixed user name "riot" with the credentials' password,
        // encoded once here for every request.
        _authorization = Convert.ToBase64String(
            Encoding.UTF8.GetBytes("riot:" + credentials.Password));
        _timeouts = timeouts;

        // The overall Timeout is off; each request gets its own deadlines.
        _client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>There is something in credentials to talk to and to authenticate with.</summary>
    public static bool IsUsable(ClientCredentials credentials) =>
        credentials.Port is > 0 and <= 65535 &&
        string.Equals(credentials.Scheme, "https", StringComparison.Ordinal) &&
        !string.IsNullOrEmpty(credentials.Password);

    /// <summary>True once this client has been disposed.</summary>
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Stops the client: in-flight requests end and later ones fail. Idempotent.
    /// </summary>
    public void Dispose()
    {
        // The exchange makes Dispose idempotent and safe to call from several threads; disposing
        // the HttpClient aborts in-flight sends, which then surface through CompleteAsync.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _client.Dispose();
    }

    private HttpRequestMessage Build(PhoneLcuMethod method, PhoneLcuEndpoint endpoint,
                                     byte[]? body)
    {
        // Requests always go to the loopback address on the credentials' port; the endpoint
        // contributes only the path.
        Uri uri = new(
            "https://127.0.0.1:" + _port.ToString(CultureInfo.InvariantCulture) +
            endpoint.Path,
            UriKind.Absolute);
        HttpRequestMessage request = new(PhoneLcuEndpoint.HttpMethodOf(method), uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", _authorization);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json");
        }

        return request;
    }

    /// <summary>Performs one bounded GET; no request body can ever be sent.</summary>
    public async Task<PhoneLcuResponse> GetAsync(PhoneLcuEndpoint endpoint,
                                                 CancellationToken cancellationToken)
    {
        if (!PhoneLcuEndpoint.IsAllowed(PhoneLcuMethod.Get, endpoint))
        {
            return new PhoneLcuResponse.Failed("endpoint not allowed");
        }
        // A disposed client returns a failure instead of throwing, so callers see the same outcome
        // vocabulary after shutdown.
        if (IsDisposed)
        {
            return new PhoneLcuResponse.Failed("connection closed");
        }

        cancellationToken.ThrowIfCancellationRequested();
        HttpRequestMessage request = Build(PhoneLcuMethod.Get, endpoint, null);
        RequestTimers timers = new(_timeouts, cancellationToken);
        Task<HttpResponseMessage> sending;
        try
        {
            timers.Arm();
            sending = _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                timers.Token);
        }
        catch (Exception synchronousFault)
        {
            sending = Task.FromException<HttpResponseMessage>(synchronousFault);
        }

        // The send task is passed on even when SendAsync threw synchronously, so CompleteAsync is
        // the single place that classifies the fault and disposes the request and timers.
        return await CompleteAsync(sending, request, timers, endpoint.MaxResponseBytes,
            isGet: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Issues one live attempt: the permit is checked and consumed immediately before the
    /// request begins. After `Started`, the request owns its own deadline (from the issuer's
    /// timeouts) and cannot be cancelled; disposing the client still ends it.
    /// </summary>
    public PhoneLcuStart StartGated(LiveWritePermit permit, PhoneLcuMethod method,
                                    PhoneLcuEndpoint endpoint, byte[]? body,
                                    Func<LiveWriteRefusal?> adapterCheck)
    {
        ArgumentNullException.ThrowIfNull(permit);
        ArgumentNullException.ThrowIfNull(adapterCheck);
        // Unknown methods and endpoints outside the allow-list are refused before a request is
        // built or the permit is touched.
        if (method == PhoneLcuMethod.Unknown ||
            !PhoneLcuEndpoint.IsAllowed(method, endpoint))
        {
            return new PhoneLcuStart.NotStarted(RefusalCode.CapabilityUnavailable,
                "This League request isn't allowed; nothing was sent.");
        }

        HttpRequestMessage request = Build(method, endpoint, body);
        // Writes take no caller token: once started, only the resource and idle deadlines or
        // disposing the client can end the request.
        RequestTimers timers = new(_timeouts, CancellationToken.None);
        int cap = endpoint.MaxResponseBytes;
        // The send runs inside the permit's delegate, so the permit is consumed only when the
        // request actually begins; a refusal leaves nothing sent and nothing to undo.
        LiveWriteStart<PhoneLcuResponse> start = permit.Begin(
            () =>
            {
                Task<HttpResponseMessage> sending;
                try
                {
                    timers.Arm();
                    sending = _client.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead, timers.Token);
                }
                catch (Exception synchronousFault)
                {
                    sending = Task.FromException<HttpResponseMessage>(synchronousFault);
                }

                return CompleteAsync(sending, request, timers, cap,
                    isGet: false, caller: CancellationToken.None);
            },
            adapterCheck);
        switch (start)
        {
            case LiveWriteStart<PhoneLcuResponse>.Started started:
                // Any late throw from an evidence notifier is retained by the owner task
                // and consumed right here — never surfaced as an unobserved task exception.
                return new PhoneLcuStart.Started(Guard(started.Request));
            case LiveWriteStart<PhoneLcuResponse>.NotStarted notStarted:
                // On either refusal path the delegate never ran, so the request and timers built
                // above are still owned here and must be disposed here.
                request.Dispose();
                timers.Dispose();
                return new PhoneLcuStart.NotStarted(notStarted.Code, notStarted.Message);
            default:
                request.Dispose();
                timers.Dispose();
                return new PhoneLcuStart.NotStarted(RefusalCode.RevokedBeforeSubmission,
                    "Authorization ended; nothing was sent.");
        }
    }

    /// <summary>Consumes a completion faulted by a late notifier exception (never rethrows).</summary>
    private static async Task<PhoneLcuResponse> Guard(Task<PhoneLcuResponse> task)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (Exception)
        {
            return new PhoneLcuResponse.Failed("network error");
        }
    }

    /// <summary>
    /// Reads one response within its size cap and deadlines, then disposes the request and
    /// its timers.
    /// </summary>
    private static async Task<PhoneLcuResponse> CompleteAsync(Task<HttpResponseMessage> sending,
                                                              HttpRequestMessage request,
                                                              RequestTimers timers,
                                                              int maximumResponseBytes,
                                                              bool isGet,
                                                              CancellationToken caller)
    {
        try
        {
            using HttpResponseMessage response = await sending.ConfigureAwait(false);
            // Headers arriving counts as progress, so the idle deadline restarts before the body
            // is read.
            timers.Touch();
            int status = (int)response.StatusCode;
            long? declaredLength = response.Content.Headers.ContentLength;
            // A declared length over the cap fails before any body is read; a body exactly at the
            // cap is accepted.
            if (declaredLength is { } length && length > maximumResponseBytes)
            {
                return new PhoneLcuResponse.Failed("response too large");
            }

            Stream stream = await response.Content.ReadAsStreamAsync(timers.Token)
                .ConfigureAwait(false);
            await using ConfiguredAsyncDisposable discardStream =
                stream.ConfigureAwait(false);
            using MemoryStream body = new();
            byte[] chunk = new byte[ChunkBytes];
            while (true)
            {
                int read = await stream.ReadAsync(chunk.AsMemory(), timers.Token)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                timers.Touch();
                // The cap is enforced on the running total because ContentLength may be absent or
                // understated; with a 16 KiB chunk and a 20,000-byte cap, the second chunk of
                // 16,384 bytes makes 32,768 and fails before it is buffered.
                if (body.Length + read > maximumResponseBytes)
                {
                    return new PhoneLcuResponse.Failed("response too large");
                }

                body.Write(chunk, 0, read);
            }
            return new PhoneLcuResponse.Status(status, body.ToArray());
        }
        catch (Exception) when (caller.IsCancellationRequested)
        {
            throw new OperationCanceledException(caller);
        }
        catch (Exception) when (timers.TimedOut)
        {
            return new PhoneLcuResponse.TimedOut();
        }
        catch (Exception error)
        {
            return Classify(error, isGet);
        }
        finally
        {
            request.Dispose();
            timers.Dispose();
        }
    }

    /// <summary>
    /// Maps a transport exception onto the bounded outcome vocabulary.
    /// </summary>
    internal static PhoneLcuResponse Classify(Exception error, bool isGet)
    {
        // TLS authentication failures are matched anywhere in the inner-exception chain first, so
        // they become TrustFailed even when wrapped inside a connection error.
        if (HasInner<AuthenticationException>(error))
        {
            return new PhoneLcuResponse.TrustFailed();
        }

        if (error is HttpRequestException http)
        {
            switch (http.HttpRequestError)
            {
                case HttpRequestError.ConnectionError:
                case HttpRequestError.NameResolutionError:
                    return new PhoneLcuResponse.ConnectionRefused();
                // A GET that ends mid-response is reported like a refused connection, but a write
                // that ends mid-response becomes "connection lost", since the write may already
                // have taken effect.
                case HttpRequestError.ResponseEnded when isGet:
                    return new PhoneLcuResponse.ConnectionRefused();
                case HttpRequestError.ResponseEnded:
                    return new PhoneLcuResponse.Failed("connection lost");
                case HttpRequestError.SecureConnectionError:
                    return new PhoneLcuResponse.TrustFailed();
            }
        }

        SocketException? socket = FindInner<SocketException>(error);
        if (socket is not null)
        {
            switch (socket.SocketErrorCode)
            {
                case SocketError.HostUnreachable:
                case SocketError.NetworkUnreachable:
                case SocketError.ConnectionRefused:
                    return new PhoneLcuResponse.ConnectionRefused();
                // Other socket errors follow the same split: reads look like an unreachable
                // client, writes report a lost connection because the outcome is unknown.
                default:
                    return isGet
                        ? new PhoneLcuResponse.ConnectionRefused()
                        : new PhoneLcuResponse.Failed("connection lost");
            }
        }

        if (error is OperationCanceledException)
        {
            return new PhoneLcuResponse.Failed("request cancelled");
        }

        return new PhoneLcuResponse.Failed("network error");
    }

    private static bool HasInner<T>(Exception error) where T : Exception =>
        FindInner<T>(error) is not null;

    private static T? FindInner<T>(Exception error) where T : Exception
    {
        // The walk stops after 8 levels, so an exception nested deeper is not found and falls
        // through to the later checks.
        for (int depth = 0; error is not null && depth < 8;
             depth++, error = error.InnerException!)
        {
            if (error is T typed)
            {
                return typed;
            }
        }
        return null;
    }

    /// <summary>
    /// Bounds one request three ways: a resource deadline armed when the request is issued,
    /// an idle deadline re-armed on each response progress, and the caller's token. Whichever
    /// fires cancels the shared token.
    /// </summary>
    private sealed class RequestTimers : IDisposable
    {
        private readonly PhoneLcuTimeouts _timeouts;
        private readonly CancellationTokenSource _linked;
        private readonly CancellationTokenSource _resource = new();
        private readonly CancellationTokenSource _idle = new();
        private int _disposed;

        public RequestTimers(PhoneLcuTimeouts timeouts, CancellationToken caller)
        {
            _timeouts = timeouts;
            // The linked source observes both deadlines and the caller, so one token passed to
            // SendAsync and every read covers all three bounds.
            _linked = CancellationTokenSource.CreateLinkedTokenSource(
                _resource.Token, _idle.Token, caller);
        }

        /// <summary>Fires when the overall deadline or an idle gap elapses, or the caller cancels.</summary>
        public CancellationToken Token => _linked.Token;

        /// <summary>
        /// True when a deadline (overall or idle) fired rather than the caller cancelling —
        /// how a timeout surfaces as its own outcome.
        /// </summary>
        public bool TimedOut =>
            _resource.IsCancellationRequested || _idle.IsCancellationRequested;

        /// <summary>
        /// Starts both deadlines when the request is first issued — before the connection is
        /// even resolved. The overall deadline is fixed from here; the idle one is only
        /// re-armed by <see cref="Touch"/>.
        /// </summary>
        public void Arm()
        {
            // Both deadlines start at Arm, not at construction, so time spent before the permit
            // runs the delegate is not charged to the request.
            _resource.CancelAfter(_timeouts.Resource);
            _idle.CancelAfter(_timeouts.Idle);
        }

        /// <summary>Re-arms the idle deadline after each response progress chunk.</summary>
        public void Touch()
        {
            // A late progress callback only ever extends the bounded idle deadline; once
            // either deadline has fired the stream is being torn down anyway.
            if (Volatile.Read(ref _disposed) != 0 || _idle.IsCancellationRequested)
            {
                return;
            }

            try
            {
                _idle.CancelAfter(_timeouts.Idle);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            // Dispose runs once; the finally in CompleteAsync and the refusal paths each dispose
            // at most one set of timers.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _linked.Dispose();
            _resource.Dispose();
            _idle.Dispose();
        }
    }
}
