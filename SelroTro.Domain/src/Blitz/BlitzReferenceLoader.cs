#nullable enable
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace SelroTro.Domain.Blitz;

/// <summary>
/// The one shared online loader. Exactly one cold fetch is ever in flight across
/// callers; every caller coalesces onto it, inside a cold deadline.
/// </summary>
public sealed class BlitzReferenceLoader : IBlitzReferenceProvider, IDisposable
{
    /// <summary>A published reference is reused for six hours.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(6);

    /// <summary>A failed attempt backs off for a minute before another may start.</summary>
    public static readonly TimeSpan FailureBackoff = TimeSpan.FromSeconds(60);

    /// <summary>The default per-request cap. The whole load must fit the cold
    /// deadline, so a single request can never be allowed to consume all of it.</summary>
    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The second budget axis: one connect+download chain per load.</summary>
    public static readonly TimeSpan DefaultColdDeadline = TimeSpan.FromSeconds(10);

    /// <summary>The per-body cap: 4 MiB.</summary>
    public const int MaxBodyBytes = 4 * 1024 * 1024;

    private const string Cdn = "https://ddragon.leagueoflegends.com/cdn/";

    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _requestTimeout;
    private readonly TimeSpan _coldDeadline;
    private readonly object _gate = new();

    private BlitzReference? _current;
    private DateTimeOffset _currentAt;
    private DateTimeOffset? _failedAt;
    private SharedLoad? _inFlight;

    public BlitzReferenceLoader(
        HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? now = null,
        TimeSpan? requestTimeout = null,
        TimeSpan? coldDeadline = null)
    {
        var socketHandler = handler ?? new SocketsHttpHandler { UseCookies = false, AutomaticDecompression = DecompressionMethods.All };
        // The client-wide timeout is infinite because every request is bounded by linked tokens
        // instead.
        _http = new HttpClient(socketHandler) { Timeout = Timeout.InfiniteTimeSpan };
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _requestTimeout = requestTimeout ?? DefaultRequestTimeout;
        _coldDeadline = coldDeadline ?? DefaultColdDeadline;
    }

    /// <remarks>
    /// A caller's wait is bounded by its own token; the shared load is bounded by
    /// the cold deadline. The cancellation check runs before any entry condition, so
    /// a cancelled consumer never returns cached data. When the count of attached
    /// waiters drops to zero, the shared fetch is flagged abandoned and its shared
    /// token cancelled, so it can never publish into a loader that has advanced past it.
    /// </remarks>
    public async Task<BlitzReference?> GetAsync(CancellationToken ct)
    {
        // The cancellation check runs before the lock and before the cache check, so a caller that
        // is already cancelled throws instead of receiving a cached reference.
        ct.ThrowIfCancellationRequested();

        SharedLoad load;
        lock (_gate)
        {
            var now = _now();
            // A reference published at 09:00 is served until just before 15:00; after that a new
            // load starts.
            if (_current is { } fresh && now - _currentAt < Lifetime)
                return fresh;

            // Within a minute of a failure, callers get null and no fetch is started.
            if (_failedAt is { } failed && now - failed < FailureBackoff)
                return null;

            if (_inFlight is null)
            {
                // Ownership moves to the single in-flight operation: started work is
                // not controlled by any caller's lifetime. The abort is bounded by the
                // cold deadline from the moment the load actually starts.
                var expiredReference = _current;
                // The deadline timer starts here, so the ten-second budget counts from when the
                // shared load begins, not from when any caller starts waiting.
                var abort = new CancellationTokenSource(_coldDeadline);
                var started = new SharedLoad(abort);
                // Task is set before _inFlight is assigned, and both happen under the lock, so no
                // caller ever awaits the placeholder task.
                started.Task = Task.Run(() => LoadAndPublishAsync(started, expiredReference));
                _inFlight = started;
            }

            load = _inFlight;
            // Waiters changes only under the lock, so the last-waiter test in the cancel path sees
            // a consistent count.
            load.Waiters++;
        }

        try
        {
            // WaitAsync lets this caller stop waiting on its own token without cancelling the
            // shared task the other waiters still use.
            var reference = await load.Task.WaitAsync(ct).ConfigureAwait(false);
            lock (_gate) load.Waiters--;
            return reference;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            var lastWaiterWithNoPublishedResult = false;
            lock (_gate)
            {
                load.Waiters--;
                // Only the last waiter, and only while the load is still running, abandons it; a
                // completed load has already published its result.
                if (load.Waiters == 0 && !load.Task.IsCompleted)
                {
                    load.Abandoned = true;
                    // Consumption ends here: the next access starts a fresh load
                    // instead of coalescing onto the abandoned one.
                    if (ReferenceEquals(_inFlight, load))
                        _inFlight = null;
                    lastWaiterWithNoPublishedResult = true;
                }
            }
            // Cancel runs outside the lock, because registered callbacks may run synchronously on
            // this thread.
            if (lastWaiterWithNoPublishedResult) load.Abort.Cancel();
            throw;
        }
    }

    private async Task<BlitzReference?> LoadAndPublishAsync(SharedLoad load, BlitzReference? expired)
    {
        BlitzReference? reference = null;
        try
        {
            // No request-local timeout can extend past the one abort the operation owns.
            reference = await BlitzBoundedAwait.Bounded(LoadAsync(expired, load.Abort.Token), load.Abort.Token).ConfigureAwait(false);
        }
        catch
        {
            // Any exception, including the deadline abort, counts as a failure and triggers the
            // backoff.
            reference = null;
        }

        lock (_gate)
        {
            // An abandoned load (its last waiter cancelled) must not publish a result,
            // neither a reference nor a failure to back off.
            if (!load.Abandoned)
            {
                if (reference is not null)
                {
                    _current = reference;
                    // The timestamp is taken when the result is published, so the six hours count
                    // from when the load completes.
                    _currentAt = _now();
                    _failedAt = null;
                }
                else
                {
                    // A failure drops the reference and backs off for a minute.
                    _current = null;
                    _failedAt = _now();
                }
            }

            // The slot is cleared only if it still holds this load; an abandoned load may already
            // have been replaced by a newer one.
            if (ReferenceEquals(_inFlight, load)) _inFlight = null;
        }
        return reference;
    }

    private async Task<BlitzReference?> LoadAsync(BlitzReference? expired, CancellationToken ct)
    {
        var versions = await GetStringAsync("https://ddragon.leagueoflegends.com/api/versions.json", ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(versions);
        // A non-array or empty versions list yields null, which is published as a failure.
        if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return null;

        // The first entry is taken as the current version.
        var version = doc.RootElement[0].GetString();
        if (version is null || BlitzReference.PatchOf(version) is null) return null;

        // An expired reference for the same version is reused without refetching its bodies.
        if (expired is not null && expired.Version == version) return expired;

        var baseUrl = Cdn + Uri.EscapeDataString(version) + "/data/en_US/";
        var champion = GetStringAsync(baseUrl + "champion.json", ct);
        var item = GetStringAsync(baseUrl + "item.json", ct);
        var runes = GetStringAsync(baseUrl + "runesReforged.json", ct);
        var summoner = GetStringAsync(baseUrl + "summoner.json", ct);
        // The four bodies are fetched concurrently; if any one faults, the whole load fails.
        await Task.WhenAll(champion, item, runes, summoner).ConfigureAwait(false);

        return BlitzReference.Parse(version, champion.Result, item.Result, runes.Result, summoner.Result);
    }

    /// <summary>
    /// One Data Dragon body, capped at <see cref="MaxBodyBytes"/>. Each request is
    /// also cancelled by its own small linked budget so a stalled body-read can
    /// never hold the whole load open.
    /// </summary>
    private async Task<string> GetStringAsync(string url, CancellationToken ct)
    {
        using var perRequest = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each request gets its own five-second cap, and the shared deadline can still cut it
        // shorter.
        perRequest.CancelAfter(_requestTimeout);
        var requestToken = perRequest.Token;
        // Reading only the headers first lets the body be size-checked while it streams, instead
        // of being fully buffered.
        using var response = await BlitzBoundedAwait.Bounded(_http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, requestToken), requestToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await BlitzBoundedAwait.Bounded(response.Content.ReadAsStreamAsync(requestToken), requestToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        int read;
        while ((read = await BlitzBoundedAwait.Bounded(stream.ReadAsync(chunk, requestToken), requestToken).ConfigureAwait(false)) > 0)
        {
            // The check comes before the write, so a body of exactly 4 MiB is accepted and one
            // more byte throws.
            if (buffer.Length + read > MaxBodyBytes) throw new InvalidDataException("Data Dragon body over cap");
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer avoids a copy; the explicit length excludes the unused capacity past the data.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>One cold load shared by every coalesced caller, including its deadline.</summary>
    private sealed class SharedLoad(CancellationTokenSource abort)
    {
        public CancellationTokenSource Abort { get; } = abort;
        /// <summary>
        /// This is a completed placeholder that is replaced before the load becomes visible to
        /// callers.
        /// </summary>
        public Task<BlitzReference?> Task { get; set; } = System.Threading.Tasks.Task.FromResult<BlitzReference?>(null);
        public int Waiters { get; set; }
        /// <summary>Set by the last cancelled waiter. Once true, the operation's result
        /// is discarded and never published.</summary>
        public bool Abandoned { get; set; }
    }
}
