using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorleNia.Windows.Phone.Presets;

/// <summary>
/// The single owner of the downloaded item catalogue. It is shared so that no consumer keeps a
/// private older copy while the user refreshes.
///
/// Thread safety: <see cref="RefreshAsync"/> and <see cref="CancelRefresh"/> run on the caller's
/// context; the download itself runs on a background task and is never awaited while a lock is
/// held. <see cref="Status"/> and <see cref="LoadCached"/> are short and lock-bounded.
/// </summary>
public sealed class PresetItemCatalogStore : IDisposable
{
    /// <summary>
    /// On-disk format revision of <c>item-catalog.json</c>. A file stamped with any other number
    /// is refused rather than loaded: a newer revision may have changed what the fields mean.
    /// </summary>
    public const int CacheFormat = 1;

    private readonly string cacheFilePath;
    private readonly Lazy<IPresetItemCatalogTransport> transport;
    private readonly Func<DateTimeOffset> now;
    private readonly object gate = new();

    private PresetItemCatalogSnapshot? snapshot;
    private PresetItemCatalogError? lastError;
    private bool didReadCache;
    private Flight? inFlight;
    private long nextID;
    private int requestCount;
    private bool disposed;

    public PresetItemCatalogStore(
        string? cacheFilePath,
        IPresetItemCatalogTransport? transport = null,
        Func<DateTimeOffset>? now = null)
    {
        this.cacheFilePath = cacheFilePath;
        // Lazy so a host that never refreshes never touches the network or constructs the
        // HTTP transport.
        this.transport = new Lazy<IPresetItemCatalogTransport>(
            () => transport ?? new PresetItemCatalogHttpTransport());
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Requests started so far. Test seam: a test asserts that one tap produced exactly one
    /// request however many UI events pended.
    /// </summary>
    public int RequestCount => Volatile.Read(ref requestCount);

    /// <summary>
    /// Read <c>item-catalog.json</c> once. Idempotent: the first call reads, later calls return
    /// the current status. Corrupt or wrong-format content is reported (never silently replaced
    /// by defaults).
    /// </summary>
    public PresetItemCatalogStatus LoadCached()
    {
        // The gate serialises the one-time cache read against a refresh that might finish and set
        // the snapshot first.
        lock (gate)
        {
            if (!didReadCache)
            {
                didReadCache = true;
                // A refresh that already produced a snapshot wins; reading the older disk copy
                // would overwrite fresher data.
                if (snapshot is null)
                {
                    try
                    {
                        snapshot = ReadCache();
                    }
                    catch (PresetItemCatalogException error)
                    {
                        lastError = error.Error;
                    }
                    catch (Exception error)
                    {
                        lastError = new PresetItemCatalogError(
                            PresetItemCatalogErrorKind.CacheCorrupt, error.GetType().Name, 0);
                    }
                }
            }

            return StatusLocked();
        }
    }

    public PresetItemCatalogStatus Status()
    {
        lock (gate)
        {
            return StatusLocked();
        }
    }

    /// <summary>
    /// Fetch, parse, filter, and persist. Concurrent calls join one flight. Throws
    /// <see cref="OperationCanceledException"/> only for the caller's token; cancellation of the
    /// shared flight yields a status instead, so joined callers never observe each other's cancel.
    /// </summary>
    public async Task<PresetItemCatalogStatus> RefreshAsync(CancellationToken ct = default)
    {
        // Loads the disk cache first, so the status reported while refreshing can still carry the
        // cached snapshot.
        LoadCached();

        Flight flight;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (inFlight is null)
            {
                // The id distinguishes this flight from a later one, so a finishing task can tell
                // whether it was cancelled and replaced.
                var started = new Flight(++nextID, new CancellationTokenSource());
                inFlight = started;
                // Counts only flights actually started; joined callers do not add to the count.
                Interlocked.Increment(ref requestCount);
                // Task.Run keeps the download off the caller's context and outside the lock; the
                // task is assigned before the lock is released, so a joiner never sees a null
                // Task.
                started.Task = Task.Run(() => RunAsync(started));
                flight = started;
            }
            else
            {
                flight = inFlight;
            }
        }

        // Tap-to-cancel: the caller backing out must not dispose a download another caller owns.
        await flight.Task.WaitAsync(ct).ConfigureAwait(false);
        // The task has completed here, so Result does not block.
        return flight.Task.Result;
    }

    public void CancelRefresh()
    {
        Flight? toCancel;
        lock (gate)
        {
            toCancel = inFlight;
            // Clearing inFlight first means the finishing task sees it no longer owns the flight
            // and leaves snapshot and cache untouched.
            inFlight = null;
        }

        // Cancelled outside the lock, because cancellation callbacks may run synchronously.
        toCancel?.Cts.Cancel();
    }

    /// <summary>
    /// Refreshing takes precedence over Cached, so the UI shows progress even when an older
    /// snapshot exists.
    /// </summary>
    private PresetItemCatalogStatus StatusLocked() => new(
        inFlight is not null ? PresetItemCatalogPhase.Refreshing
            : snapshot is not null ? PresetItemCatalogPhase.Cached
            : lastError is not null ? PresetItemCatalogPhase.Unavailable
            : PresetItemCatalogPhase.Empty,
        snapshot,
        lastError);

    private async Task<PresetItemCatalogStatus> RunAsync(Flight flight)
    {
        PresetItemCatalogSnapshot? downloaded = null;
        PresetItemCatalogError? failure = null;
        try
        {
            downloaded = await DownloadAsync(flight.Cts.Token).ConfigureAwait(false);
        }
        catch (PresetItemCatalogException error)
        {
            failure = error.Error;
        }
        catch (OperationCanceledException)
        {
            failure = PresetItemCatalogError.Network("cancelled");
        }
        catch (Exception error)
        {
            failure = PresetItemCatalogError.Network(error.Message);
        }

        // The cache write is also under the gate so the file write and the flight's own disposal
        // are ordered after a caller's CancelRefresh.
        lock (gate)
        {
            // A stale flight, whether cancelled, superseded by a newer id, or disposed, must not
            // publish its result or overwrite a newer one.
            if (inFlight is null || inFlight.Id != flight.Id || disposed)
            {
                // Cancelled: this flight no longer owns anything but its own buffers, which an
                // unreferenced task simply garbage-collects.
                return StatusLocked();
            }

            inFlight = null;
            if (downloaded is not null)
            {
                snapshot = downloaded;
                // A successful download replaces the snapshot even if the write fails; lastError
                // then carries only the write failure.
                lastError = WriteCache(downloaded);
            }
            else
            {
                lastError = failure;
            }

            flight.Cts.Dispose();
            return StatusLocked();
        }
    }

    private async Task<PresetItemCatalogSnapshot> DownloadAsync(CancellationToken ct)
    {
        var http = transport.Value;
        var versions = await http
            .GetAsync(PresetItemCatalogEndpoint.VersionsUrl, PresetItemCatalogEndpoint.MaxVersionsBytes, ct)
            .ConfigureAwait(false);
        // The transport is given the cap, but the length is checked again here so an oversized
        // body is refused whatever the transport does.
        if (versions.Length > PresetItemCatalogEndpoint.MaxVersionsBytes)
        {
            throw new PresetItemCatalogException(new PresetItemCatalogError(
                PresetItemCatalogErrorKind.ResponseTooLarge, "", 0));
        }

        // The items request depends on the patch chosen from the versions list, so the two fetches
        // must run in this order.
        var patch = PresetItemCatalogParser.LatestPatch(versions);
        var itemsUrl = PresetItemCatalogEndpoint.ItemsUrl(patch);
        var items = await http.GetAsync(itemsUrl, PresetItemCatalogEndpoint.MaxItemBytes, ct)
            .ConfigureAwait(false);
        if (items.Length > PresetItemCatalogEndpoint.MaxItemBytes)
        {
            throw new PresetItemCatalogException(new PresetItemCatalogError(
                PresetItemCatalogErrorKind.ResponseTooLarge, "", 0));
        }

        var eligible = PresetItemCatalogParser.EligibleItems(items, patch);
        return new PresetItemCatalogSnapshot(patch, now(), PresetCatalogOrigin.Downloaded, eligible);
    }

    // MARK: - Cache file

    /// <summary>
    /// The earliest fetch date any real build could have produced. The guard rejects a file whose
    /// stamp is wrong, not correct-but-stale: an honestly old fetch must load.
    /// </summary>
    private static readonly DateTimeOffset EarliestPlausibleFetchDate =
        new(2010, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static readonly JsonSerializerOptions CacheJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 16,
    };

    /// <summary>
    /// The file wraps the items in an object rather than writing a bare top-level array, so it
    /// carries the format revision and the fetch date that are checked on read.
    /// </summary>
    private sealed class CacheFile
    {
        public int? Format { get; set; }

        public string? Patch { get; set; }

        public DateTimeOffset? FetchDate { get; set; }

        public List<CacheItem>? Items { get; set; }
    }

    private sealed class CacheItem
    {
        public long? Id { get; set; }

        public string? Name { get; set; }

        public List<string>? Tags { get; set; }

        public List<long>? Components { get; set; }

        public List<long>? BuildsInto { get; set; }

        // Nullable, matching PresetCatalogItem.
        public int? Depth { get; set; }

        public int? TotalGold { get; set; }
    }

    private PresetItemCatalogSnapshot? ReadCache()
    {
        if (cacheFilePath is null || !File.Exists(cacheFilePath))
        {
            return null;
        }

        byte[] data;
        try
        {
            // Bounded before the bytes are read: an oversized file (corrupt, or hand-planted to
            // exhaust memory) is refused on its length alone rather than becoming a giant byte[].
            var info = new FileInfo(cacheFilePath);
            // A 4 MiB cap matches the download limit for the items response, so any file this app
            // wrote fits within it.
            if (info.Length > PresetItemCatalogEndpoint.MaxItemBytes)
            {
                throw new PresetItemCatalogException(new PresetItemCatalogError(
                    PresetItemCatalogErrorKind.CacheCorrupt, "file too large", 0));
            }

            data = File.ReadAllBytes(cacheFilePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new PresetItemCatalogException(new PresetItemCatalogError(
                PresetItemCatalogErrorKind.CacheCorrupt, "unreadable", 0));
        }

        // Rechecked after reading, because the file can grow between the metadata check and the
        // read.
        if (data.Length > PresetItemCatalogEndpoint.MaxItemBytes)
        {
            throw new PresetItemCatalogException(new PresetItemCatalogError(
                PresetItemCatalogErrorKind.CacheCorrupt, "file too large", 0));
        }

        // Format revision is read from any valid object, so a newer app's file reports
        // UnsupportedFormat (useful) rather than CacheCorrupt (misleading).
        int formatRevision;
        try
        {
            // Depth 16 matches the serializer options, so both passes accept and reject the same
            // nesting.
            using var document = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("format", out var format)
                || !format.TryGetInt32(out formatRevision))
            {
                throw new JsonException();
            }
        }
        catch (JsonException)
        {
            throw new PresetItemCatalogException(new PresetItemCatalogError(
                PresetItemCatalogErrorKind.CacheCorrupt, "not a catalog file", 0));
        }

        if (formatRevision != CacheFormat)
        {
            throw new PresetItemCatalogException(new PresetItemCatalogError(
                PresetItemCatalogErrorKind.CacheUnsupportedFormat, "", formatRevision));
        }

        CacheFile? file;
        try
        {
            file = JsonSerializer.Deserialize<CacheFile>(data, CacheJson);
        }
        catch (JsonException)
        {
            // A well-formed object with wrongly typed fields falls into the shape guard below and
            // is reported as corrupt.
            file = null;
        }

        // The shape guard: a valid patch, a sane fetch date, and items that carry every
        // required field, including their builds-into list.
        if (file is null
            || file.Patch is not { } cachedPatch
            || file.FetchDate is not { } cachedFetchDate
            || file.Items is not { } cachedItems
            || !PresetItemCatalogEndpoint.IsValidPatch(cachedPatch)
            || cachedFetchDate < EarliestPlausibleFetchDate
            || cachedItems.Any(i => i is null
                || i.Id is null || i.Name is null || i.Tags is null || i.Components is null
                || i.BuildsInto is null))
        {
            throw new PresetItemCatalogException(new PresetItemCatalogError(
                PresetItemCatalogErrorKind.CacheCorrupt, "invalid contents", 0));
        }

        var items = cachedItems.Select(i => new PresetCatalogItem(
            i.Id!.Value, i.Name!, i.Tags!, i.Components!, i.BuildsInto!,
            i.Depth, i.TotalGold)).ToArray();
        try
        {
            // Cross-item rules, such as references between items, are checked by the same
            // validator used for downloads.
            PresetItemCatalogParser.Validate(items);
        }
        catch (PresetItemCatalogException)
        {
            throw new PresetItemCatalogException(new PresetItemCatalogError(
                PresetItemCatalogErrorKind.CacheCorrupt, "invalid items", 0));
        }

        return new PresetItemCatalogSnapshot(cachedPatch, cachedFetchDate, PresetCatalogOrigin.Cached, items);
    }

    private PresetItemCatalogError? WriteCache(PresetItemCatalogSnapshot saved)
    {
        if (cacheFilePath is null)
        {
            return null;
        }

        string? temporaryPath = null;
        try
        {
            // The full path is resolved first, so a bare file name still yields a directory for
            // the temporary file.
            var directory = Path.GetDirectoryName(Path.GetFullPath(cacheFilePath))!;
            Directory.CreateDirectory(directory);

            var file = new CacheFile
            {
                Format = CacheFormat,
                Patch = saved.Patch,
                FetchDate = saved.FetchDate,
                Items = saved.Items.Select(i => new CacheItem
                {
                    Id = i.Id,
                    Name = i.Name,
                    Tags = i.Tags.ToList(),
                    Components = i.Components.ToList(),
                    BuildsInto = i.BuildsInto.ToList(),
                    Depth = i.Depth,
                    TotalGold = i.TotalGold,
                }).ToList(),
            };

            byte[] data = JsonSerializer.SerializeToUtf8Bytes(file, CacheJson);

            // Same filesystem as the target so the publish is an atomic same-volume move: a crash
            // mid-write leaves the previous file (or none), never a truncated one, and a reader
            // can never observe half a file.
            temporaryPath = Path.Combine(
                directory, $".{Path.GetFileName(cacheFilePath)}.{Guid.NewGuid():N}.tmp");
            // CreateNew fails rather than reuse an existing file, so two writers never share a
            // temporary file.
            using (var stream = new FileStream(
                       temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                // Flushed to disk before the move, so the renamed file's contents are durable, not
                // just its name.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, cacheFilePath, overwrite: true);
            // Cleared so the finally block does not delete a file that has already been renamed
            // into place.
            temporaryPath = null;
            return null;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // The fetch itself succeeded, so the in-memory status stays correct; only persistence
            // failed. Not fatal: the next refresh retries the write.
            return new PresetItemCatalogError(PresetItemCatalogErrorKind.CacheWriteFailed, error.Message, 0);
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (Exception)
                {
                    // Leave the stray; the cache reader ignores a file without the item-catalog name.
                }
            }
        }
    }

    // MARK: - Flight bookkeeping

    private sealed class Flight
    {
        public Flight(long id, CancellationTokenSource cts)
        {
            Id = id;
            Cts = cts;
        }

        public long Id { get; }

        public CancellationTokenSource Cts { get; }

        public Task<PresetItemCatalogStatus> Task { get; set; } = null!;
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            // Marked disposed before cancelling, so a finishing flight sees the flag and publishes
            // nothing.
            disposed = true;
        }

        CancelRefresh();
    }
}
