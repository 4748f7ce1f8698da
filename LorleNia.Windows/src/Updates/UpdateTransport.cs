/*
 * Sends every update HTTP GET through one HttpClient that never follows redirects, checks each URL
 * against the feed profile, and adds a credential header when the profile requires one. Feed and
 * signature fetches return size-bounded bytes and store the first failure in a shared slot that
 * callers read through LastFailure and clear with ResetFailure. The installer download returns its
 * failure directly and deletes the partial file. One cancellation source, cancelled by Cancel or
 * Dispose, is linked into every request's timeout, and once it is cancelled no new request is
 * built. The appcast downloader sends only the profile's appcast and signature URLs to
 * GetFeedBytesAsync and strictly decodes the bytes, returning an empty string on any failure.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using NetSparkleUpdater.Interfaces;
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

/// <summary>
/// The only HTTP path for update discovery and transfer. Redirects are never
/// followed (the first response is authoritative) and every request must name
/// a host on the fixed allowlist; anything else is refused before it is sent.
///
/// <para>
/// When the profile requires it, the credential is sent as a request header;
/// an absent or malformed credential refuses the request before it is sent.
/// </para>
/// </summary>
public sealed class UpdateTransport : IDisposable
{
    private readonly UpdateFeedProfile _profile;
    /// <summary>
    /// Called once per request, and only when the profile requires a credential.
    /// </summary>
    private readonly Func<string?> _credential;
    private readonly HttpClient _http;
    /// <summary>
    /// No byte order mark is emitted, and invalid bytes throw DecoderFallbackException, which
    /// Decode turns into an InvalidFeed failure.
    /// </summary>
    public static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Holds the first failure since the last reset. It is written with CompareExchange and read
    /// with a volatile read, so another thread sees the recorded value.
    /// </summary>
    private UpdateTransportFailure? _lastFailure;
    private readonly CancellationTokenSource _cts = new();

    public UpdateTransport(Func<string?> credential, HttpMessageHandler? handler = null,
        UpdateFeedProfile? profile = null)
    {
        ArgumentNullException.ThrowIfNull(credential);
        _credential = credential;
        _profile = profile ?? UpdateFeedProfile.PrivateBeta;
        // The client timeout is infinite because each call sets its own limit through a linked
        // token source. Disposing the client also disposes the supplied or created handler.
        _http = new HttpClient(handler ?? CreateHandler(), disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    public UpdateTransportFailure? LastFailure => Volatile.Read(ref _lastFailure);
    public bool IsCancelled => _cts.IsCancellationRequested;
    internal UpdateFeedProfile Profile => _profile;
    public void ResetFailure() => Volatile.Write(ref _lastFailure, null);

    public void Cancel()
    {
        try { _cts.Cancel(); }
        catch (ObjectDisposedException) { /* Shutdown cancels before or after disposal. */ }
    }

    public void Dispose()
    {
        Cancel();
        _http.Dispose();
    }

    /// <summary>
    /// The value is stored only while the slot is null, so later failures never overwrite the first
    /// one until ResetFailure clears it.
    /// </summary>
    internal void RecordFailure(UpdateTransportFailure failure) =>
        Interlocked.CompareExchange(ref _lastFailure, failure, null);

    /// <summary>
    /// Fetches the authenticated feed (the beta document or its detached signature) and returns
    /// its raw bytes, or null when it is missing, empty or larger than <paramref name="maxBytes" />.
    /// </summary>
    internal async Task<byte[]?> GetFeedBytesAsync(string url, int maxBytes)
    {
        using var request = BuildRequest(url, out UpdateTransportFailure? refused);
        if (request is null)
        {
            RecordFailure(refused!);
            return null;
        }

        try
        {
            // Linking to _cts lets Cancel abort a fetch in flight. The 30-second limit covers both
            // the headers and the body read.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(FeedTimeout);
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);

            UpdateTransportFailure? classification = Classify(response, UpdateFailureKind.Network);
            if (classification is not null) { RecordFailure(classification); return null; }
            // A declared length outside 1..maxBytes is rejected before any body is read. When
            // Content-Length is absent, the read loop below enforces the bound instead.
            if (response.Content.Headers.ContentLength is { } declared && (declared <= 0 || declared > maxBytes))
            {
                RecordFailure(new UpdateTransportFailure(UpdateFailureKind.InvalidFeed, null));
                return null;
            }

            await using Stream body = await response.Content.ReadAsStreamAsync(timeout.Token)
                .ConfigureAwait(false);
            // The extra byte detects an over-long body without reading all of it. With maxBytes
            // 1000 the loop stops at 1001 bytes, and 1001 > 1000 rejects the body.
            var buffer = new byte[maxBytes + 1];
            int total = 0;
            while (total < buffer.Length)
            {
                int read = await body.ReadAsync(buffer.AsMemory(total), timeout.Token)
                    .ConfigureAwait(false);
                if (read is 0) break;
                total += read;
            }

            // This also catches an empty body when the server sent no Content-Length.
            if (total is 0 || total > maxBytes)
            {
                RecordFailure(new UpdateTransportFailure(UpdateFailureKind.InvalidFeed, null));
                return null;
            }
            return buffer[..total];
        }
        catch (Exception e) when (IsTransportError(e))
        {
            // Timeouts and Cancel end up here as well, as OperationCanceledException or
            // TaskCanceledException, and are recorded as Network failures.
            RecordFailure(new UpdateTransportFailure(UpdateFailureKind.Network, null));
            return null;
        }
    }

    /// <summary>
    /// Streams the published installer into a partial file; returns a failure (and deletes the
    /// partial) on anything other than the exact advertised length.
    /// </summary>
    internal async Task<UpdateTransportFailure?> DownloadInstallerAsync(
        string url, string path, long expectedLength, CancellationToken deferral = default)
    {
        // The request is refused before anything is sent unless the URL passes the installer check
        // and the length lies in 1..MaxInstallerBytes.
        if (!_profile.IsAllowedInstallerUrl(url) || expectedLength <= 0
            || expectedLength > UpdateFeedPolicy.MaxInstallerBytes)
            return new UpdateTransportFailure(UpdateFailureKind.InvalidFeed, null);
        // A deferral requested before the call returns a deferred failure without contacting the
        // server.
        if (IsDeferred(deferral)) return DeferredFailure();
        using HttpRequestMessage? request = BuildRequest(url, out var refused);
        if (request is null) return refused;

        // This flag is set only after the file is fully written and flushed. Every early return
        // and every exception leaves it false, so the finally block deletes the partial file.
        var completed = false;
        try
        {
            // The download can be ended by transport shutdown, by the caller's deferral, or by the
            // 20-minute limit.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, deferral);
            timeout.CancelAfter(InstallerTimeout);
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            UpdateTransportFailure? classification = Classify(response, UpdateFailureKind.Download);
            if (classification is not null) return classification;
            // A declared length that differs from the expected one is rejected before the file is
            // created.
            if (response.Content.Headers.ContentLength is { } declared && declared != expectedLength)
                return new UpdateTransportFailure(UpdateFailureKind.InvalidInstaller, null);

            await using Stream body = await response.Content.ReadAsStreamAsync(timeout.Token)
                .ConfigureAwait(false);
            // FileMode.Create truncates any existing file at the path, and FileShare.None keeps
            // other handles out while writing.
            await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write,
                FileShare.None, 65536, useAsync: true))
            {
                var buffer = new byte[65536];
                long total = 0;
                while (true)
                {
                    int read = await body.ReadAsync(buffer.AsMemory(), timeout.Token).ConfigureAwait(false);
                    if (read is 0) break;
                    total += read;
                    // The check runs before the write, so the chunk that goes past the expected
                    // length is never written to disk.
                    if (total > expectedLength)
                        return new UpdateTransportFailure(UpdateFailureKind.InvalidInstaller, null);
                    await file.WriteAsync(buffer.AsMemory(0, read), timeout.Token).ConfigureAwait(false);
                }
                // A body that ends early, such as a dropped connection, counts as a Download
                // failure rather than InvalidInstaller.
                if (total != expectedLength)
                    return new UpdateTransportFailure(UpdateFailureKind.Download, null);
                await file.FlushAsync(timeout.Token).ConfigureAwait(false);
            }
            completed = true;
            return null;
        }
        catch (Exception e) when (IsTransportError(e) || e is UnauthorizedAccessException)
        {
            // When only the caller's deferral fired, the failure is marked Deferred so the caller
            // can tell it apart. A file access error is reported as a Download failure.
            return IsDeferred(deferral) ? DeferredFailure()
                : new UpdateTransportFailure(UpdateFailureKind.Download, null);
        }
        finally
        {
            if (!completed) TryDelete(path);
        }
    }

    /// <summary>
    /// A deferral counts only while the transport itself is not cancelled. When both were
    /// requested, shutdown wins and the failure is not deferred.
    /// </summary>
    private bool IsDeferred(CancellationToken deferral) =>
        deferral.IsCancellationRequested && !_cts.IsCancellationRequested;

    private static UpdateTransportFailure DeferredFailure() =>
        new(UpdateFailureKind.Download, null, Deferred: true);

    private HttpRequestMessage? BuildRequest(string url, out UpdateTransportFailure? refused)
    {
        refused = null;
        // After Cancel or Dispose, every new request is refused as a Network failure.
        if (_cts.IsCancellationRequested)
        {
            refused = new UpdateTransportFailure(UpdateFailureKind.Network, null);
            return null;
        }
        if (!_profile.IsAllowedRequestUrl(url))
        {
            refused = new UpdateTransportFailure(UpdateFailureKind.InvalidFeed, null);
            return null;
        }

        string? credential = null;
        if (_profile.RequiresCredential)
        {
            // A delegate that throws is handled like one that returned null.
            try { credential = _credential(); }
            catch (Exception) { credential = null; }
            if (!UpdateFeedPolicy.IsWellFormedCredential(credential))
            {
                refused = new UpdateTransportFailure(UpdateFailureKind.Unauthorized, null);
                return null;
            }
        }

        var uri = new Uri(url, UriKind.Absolute);
        if (!string.Equals(uri.AbsoluteUri, url, StringComparison.Ordinal))
        {
            refused = new UpdateTransportFailure(UpdateFailureKind.InvalidFeed, null);
            return null;
        }
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (_profile.RequiresCredential)
            request.Headers.TryAddWithoutValidation("X-Rift-Beta-Credential", credential!);
        return request;
    }

    private static UpdateTransportFailure? Classify(HttpResponseMessage response,
        UpdateFailureKind otherwise)
    {
        // Only 200 counts as success. Redirect statuses fall to the default because redirects are
        // not followed.
        switch (response.StatusCode)
        {
            case HttpStatusCode.OK:
                return null;
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.Forbidden:
            case HttpStatusCode.Gone:
                return new UpdateTransportFailure(UpdateFailureKind.Unauthorized, null);
            case HttpStatusCode.TooManyRequests:
                return new UpdateTransportFailure(UpdateFailureKind.RateLimited, RetryAfter(response));
            default:
                return new UpdateTransportFailure(otherwise, null);
        }
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        RetryConditionHeaderValue? value = response.Headers.RetryAfter;
        // Retry-After may be a delta or an absolute date. A date is turned into a delay measured
        // from now.
        TimeSpan? delay = value?.Delta ?? (value?.Date is { } at ? at - DateTimeOffset.UtcNow : null);
        if (delay is null) return null;
        // A date already in the past gives zero, and any delay above one hour is capped. For
        // example, a delta of two hours becomes one hour.
        if (delay.Value <= TimeSpan.Zero) return TimeSpan.Zero;
        return delay.Value > TimeSpan.FromHours(1) ? TimeSpan.FromHours(1) : delay;
    }

    /// <summary>
    /// Cancellation and timeout exceptions are included, so callers get a failure value instead of
    /// an exception.
    /// </summary>
    private static bool IsTransportError(Exception e) =>
        e is HttpRequestException or TaskCanceledException or OperationCanceledException
            or IOException or ObjectDisposedException or InvalidOperationException;

    /// <summary>
    /// Decompression is off, so the bytes counted against the size limits are the bytes received.
    /// Pooled connections are replaced every five minutes.
    /// </summary>
    private static SocketsHttpHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    /// <summary>
    /// This is best effort: the listed exceptions are swallowed, so cleanup in a finally block
    /// never throws.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    }

    private static readonly TimeSpan FeedTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan InstallerTimeout = TimeSpan.FromMinutes(20);
}

/// <summary>
/// Hands the authenticated appcast and its detached signature to NetSparkle.
/// NetSparkle's own download path cannot carry the tester header, so both
/// fetches go through <see cref="UpdateTransport" />; this class only decodes
/// the already-bounded bytes.
/// </summary>
public sealed class AuthenticatedAppCastDownloader(UpdateTransport transport) : IAppCastDataDownloader
{
    /// <summary>
    /// This blocks the calling thread until the async fetch completes.
    /// </summary>
    public string DownloadAndGetAppCastData(string url) =>
        DownloadAndGetAppCastDataAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();

    public async Task<string> DownloadAndGetAppCastDataAsync(string url)
    {
        // URLs are matched ordinally against the profile's two feed URLs. Any other URL returns an
        // empty string without sending a request.
        if (string.Equals(url, transport.Profile.AppcastUrl, StringComparison.Ordinal))
        {
            byte[]? bytes = await transport.GetFeedBytesAsync(url, UpdateFeedPolicy.MaxAppcastBytes)
                .ConfigureAwait(false);
            // A failed fetch or an invalid UTF-8 body both give an empty string; the failure is
            // already recorded.
            return bytes is null ? string.Empty : Decode(bytes) ?? string.Empty;
        }
        if (string.Equals(url, transport.Profile.AppcastSignatureUrl, StringComparison.Ordinal))
        {
            byte[]? bytes = await transport.GetFeedBytesAsync(url, UpdateFeedPolicy.MaxAppcastSignatureBytes)
                .ConfigureAwait(false);
            if (bytes is null) return string.Empty;
            // Surrounding whitespace, such as a trailing newline, is trimmed before the format
            // check.
            string? signature = Decode(bytes)?.Trim();
            if (UpdateFeedPolicy.IsWellFormedSignature(signature)) return signature!;
            transport.RecordFailure(new UpdateTransportFailure(UpdateFailureKind.InvalidFeed, null));
            return string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// The encoding reported here is the same strict UTF-8 used by Decode.
    /// </summary>
    public Encoding GetAppCastEncoding() => UpdateTransport.StrictUtf8;

    private string? Decode(byte[] bytes)
    {
        try { return UpdateTransport.StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException)
        {
            transport.RecordFailure(new UpdateTransportFailure(UpdateFailureKind.InvalidFeed, null));
            return null;
        }
    }
}
