/*
 * Downloads one size-bounded payload from the catalog host over HTTPS. GetAsync checks the start
 * URL and builds a fresh handler and client for the call. It then loops: it sends the request,
 * follows redirects by hand after revalidating each target, rejects non-2xx answers and reads the
 * body in capped chunks. One linked token source limits the whole call and another restarts before
 * each send and read. Timeouts and transport errors become PresetItemCatalogException, while
 * cancellation by the caller propagates.
 */
using System.Net;
using System.Net.Http;

namespace LorleNia.Windows.Phone.Presets;

/// <summary>
/// Network I/O only (no file I/O). Temporary per-request HttpClient; redirects
/// disabled and followed manually so every hop is revalidated as official HTTPS.
/// A fresh HttpClient means no shared cookies/credentials/proxy state.
/// </summary>
public sealed class PresetItemCatalogHttpTransport : IPresetItemCatalogTransport
{
    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan DefaultResourceTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A new handler is taken from this factory on each GetAsync call and disposed with that call's
    /// client.
    /// </summary>
    private readonly Func<HttpMessageHandler>? handlerFactory; // null => production handler
    private readonly TimeSpan requestTimeout;
    private readonly TimeSpan resourceTimeout;

    public PresetItemCatalogHttpTransport()
        : this(handlerFactory: null, DefaultRequestTimeout, DefaultResourceTimeout)
    {
    }

    internal PresetItemCatalogHttpTransport(
        Func<HttpMessageHandler>? handlerFactory,
        TimeSpan requestTimeout,
        TimeSpan resourceTimeout)
    {
        this.handlerFactory = handlerFactory;
        this.requestTimeout = requestTimeout;
        this.resourceTimeout = resourceTimeout;
    }

    /// <summary>
    /// Automatic redirects are off, so 3xx responses reach GetAsync to be checked; the connect
    /// timeout equals the per-request timeout.
    /// </summary>
    internal static SocketsHttpHandler ProductionHandler(TimeSpan connectTimeout) => new()
    {
        UseCookies = false,
        UseProxy = false,
        AllowAutoRedirect = false,
        Credentials = null,
        DefaultProxyCredentials = null,
        PreAuthenticate = false,
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        ConnectTimeout = connectTimeout,
    };

    public async Task<byte[]> GetAsync(Uri url, int maxBytes, CancellationToken ct)
    {
        if (!PresetItemCatalogEndpoint.IsOfficial(url))
        {
            throw new PresetItemCatalogException(new PresetItemCatalogError(PresetItemCatalogErrorKind.DisallowedUrl));
        }

        // This source caps the whole call, redirects and body included, at resourceTimeout (60 s
        // by default), and it also cancels when ct does.
        using var resource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        resource.CancelAfter(resourceTimeout);

        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(resource.Token);

        var handler = handlerFactory?.Invoke() ?? ProductionHandler(requestTimeout);
        using var client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        try
        {
            var current = url;
            var redirects = 0;
            for (; ; )
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, current);
                request.Headers.Accept.ParseAdd("application/json");

                // CancelAfter restarts the timer on each call, so every hop gets a fresh
                // requestTimeout.
                attempt.CancelAfter(requestTimeout);

                // ResponseHeadersRead returns once headers arrive, so the status and size checks
                // run before any body is buffered.
                using var response = await client
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token)
                    .ConfigureAwait(false);

                var statusCode = (int)response.StatusCode;
                if (statusCode is 301 or 302 or 303 or 307 or 308)
                {
                    // The count rises before the checks. A third redirect leaves it at 3 and is
                    // followed, and a fourth fails, but an insecure or off-host target is reported
                    // first.
                    redirects++;
                    // A redirect status without a Location header is treated as a plain HTTP error
                    // with that code.
                    var location = response.Headers.Location ?? throw new PresetItemCatalogException(PresetItemCatalogError.Http(statusCode));
                    var target = location.IsAbsoluteUri ? location : new Uri(current, location);

                    if (target.Scheme != Uri.UriSchemeHttps)
                    {
                        throw new PresetItemCatalogException(new PresetItemCatalogError(PresetItemCatalogErrorKind.InsecureRedirect));
                    }

                    if (!PresetItemCatalogEndpoint.IsOfficial(target))
                    {
                        throw new PresetItemCatalogException(new PresetItemCatalogError(PresetItemCatalogErrorKind.OffHostRedirect));
                    }

                    if (redirects > PresetItemCatalogEndpoint.MaxRedirects)
                    {
                        throw new PresetItemCatalogException(new PresetItemCatalogError(PresetItemCatalogErrorKind.TooManyRedirects));
                    }

                    current = target;
                    continue;
                }

                if (statusCode is < 200 or > 299)
                {
                    throw new PresetItemCatalogException(PresetItemCatalogError.Http(statusCode));
                }

                // A declared length above the cap fails before any body bytes are read; a missing
                // length falls through to the counting loop.
                if (response.Content.Headers.ContentLength is { } declared && declared > maxBytes)
                {
                    throw new PresetItemCatalogException(new PresetItemCatalogError(PresetItemCatalogErrorKind.ResponseTooLarge));
                }

                await using var stream = await response.Content.ReadAsStreamAsync(attempt.Token).ConfigureAwait(false);
                using var buffer = new MemoryStream();
                var chunk = new byte[16 * 1024];

                while (true)
                {
                    // Restarting the timer before every read makes requestTimeout an idle limit
                    // between chunks, while resource still caps the total.
                    attempt.CancelAfter(requestTimeout);
                    var read = await stream.ReadAsync(chunk, attempt.Token).ConfigureAwait(false);
                    if (read == 0)
                    {
                        return buffer.ToArray();
                    }

                    // A body of exactly maxBytes passes and one more byte fails, which also covers
                    // an absent or understated Content-Length.
                    if (buffer.Length + read > maxBytes)
                    {
                        throw new PresetItemCatalogException(new PresetItemCatalogError(PresetItemCatalogErrorKind.ResponseTooLarge));
                    }

                    buffer.Write(chunk, 0, read);
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only cancellations the caller did not request, meaning either timeout, become a
            // Network error; if ct fired, the OperationCanceledException passes through.
            throw new PresetItemCatalogException(PresetItemCatalogError.Network("timed out"));
        }
        catch (HttpRequestException ex)
        {
            // HTTP and stream I/O failures are wrapped as Network errors carrying their message,
            // while PresetItemCatalogExceptions thrown above escape unchanged.
            throw new PresetItemCatalogException(PresetItemCatalogError.Network(ex.Message));
        }
        catch (IOException ex)
        {
            throw new PresetItemCatalogException(PresetItemCatalogError.Network(ex.Message));
        }
    }
}
