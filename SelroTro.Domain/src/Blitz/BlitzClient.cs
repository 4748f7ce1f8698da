/*
 * Performs one GET per call and reports the outcome as a value. Success carries the whole body,
 * and Failure carries a kind with an optional status and Retry-After. GetAsync combines the
 * caller's token with a per-request deadline and reads the headers first. It then copies the body
 * in 16 KiB chunks while enforcing the byte ceiling. Only the caller's own cancellation escapes as
 * an exception; a deadline expiry, network, IO or decompression error becomes a Failure.
 */
using System.Net;
using System.Net.Http.Headers;

namespace SelroTro.Domain.Blitz;

public abstract record BlitzTransportResult
{
    /// <summary>
    /// The private constructor limits derived types to the nested Success and Failure records.
    /// </summary>
    private BlitzTransportResult() { }

    public sealed record Success(byte[] Body) : BlitzTransportResult;

    public sealed record Failure(
        BlitzTransportFailureKind Kind,
        int? Status = null,
        TimeSpan? RetryAfter = null) : BlitzTransportResult;
}

/// <summary>
/// Thin Blitz transport: one bounded GET, streams the body with a hard byte ceiling,
/// classifies the outcome. It knows nothing about hashes, signatures, ports or parsing.
/// Non-2xx is returned as data, never thrown. No redirects, no cookies, no retries,
/// all body readers (gzip/br) on.
/// </summary>
public sealed class BlitzHttpTransport : IBlitzTransport, IDisposable
{
    public const int DefaultMaxBodyBytes = 1 << 20;

    /// <summary>Per-request backstop.</summary>
    public static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(3);

    private readonly HttpClient _http;
    private readonly string _userAgent;
    private readonly TimeSpan _deadline;
    private readonly int _maxBodyBytes;

    public BlitzHttpTransport(
        string userAgent,
        HttpMessageHandler? handler = null,
        TimeSpan? deadline = null,
        int maxBodyBytes = DefaultMaxBodyBytes)
    {
        _userAgent = userAgent;
        _deadline = deadline ?? BlitzHttpTransport.DefaultDeadline;
        _maxBodyBytes = maxBodyBytes;

        var effective = handler ?? new SocketsHttpHandler
        {
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
            AllowAutoRedirect = false,
            ConnectTimeout = _deadline,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        };

        // The infinite timeout leaves the linked-token deadline in GetAsync as the request's time
        // limit instead of HttpClient's own timeout.
        _http = new HttpClient(effective) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public async Task<BlitzTransportResult> GetAsync(Uri url, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers sending, the header wait and every chunk read together, not each
        // step separately.
        deadline.CancelAfter(_deadline);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var token = deadline.Token;

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed and
            // capped here rather than buffered whole by HttpClient.
            using var response = await BlitzBoundedAwait.Bounded(
                _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token), token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return new BlitzTransportResult.Failure(
                    BlitzTransportFailureKind.Http,
                    Status: (int)response.StatusCode,
                    RetryAfter: RetryAfter(response));

            await using var stream = await BlitzBoundedAwait.Bounded(
                response.Content.ReadAsStreamAsync(token), token).ConfigureAwait(false);

            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;

            while ((read = await BlitzBoundedAwait.Bounded(
                stream.ReadAsync(chunk, token), token).ConfigureAwait(false)) > 0)
            {
                // The check runs before writing, so the buffer never exceeds the ceiling. With the
                // default 1,048,576 bytes, a body of 1,048,577 bytes fails as TooLarge.
                if (buffer.Length + read > _maxBodyBytes)
                    return new BlitzTransportResult.Failure(BlitzTransportFailureKind.TooLarge);
                buffer.Write(chunk, 0, read);
            }

            return new BlitzTransportResult.Success(buffer.ToArray());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter separates the two cancellation sources: when the caller's token fired,
            // the exception propagates, and otherwise it came from the deadline.
            throw;
        }
        catch (OperationCanceledException)
        {
            return new BlitzTransportResult.Failure(BlitzTransportFailureKind.Timeout);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException)
        {
            return new BlitzTransportResult.Failure(BlitzTransportFailureKind.Network);
        }
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var h = response.Headers.RetryAfter;
        if (h is null) return null;
        if (h.Delta is { } delta) return delta;
        // An absolute date is turned into a delta from the local clock, which is negative if that
        // date has already passed.
        if (h.Date is { } date) return date - DateTimeOffset.UtcNow;
        return null;
    }

    public void Dispose() => _http.Dispose();
}
