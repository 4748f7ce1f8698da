using System.Text.Json.Serialization;

namespace SelroTro.Domain.Workspace;

/// <summary>One reader, one network call, one immutable value.
///
/// Three things in one class, each of which goes wrong when done by hand:
///
///   - The in-flight fetch is shared, not joined by chance. Two builds asking for
///     "all champions" must be one HTTP request and one catalog value, so they both
///     end up holding THE SAME value object rather than two equal copies.
///   - <see cref="Available"/> answers synchronously, and only at the end of
///     <see cref="RefreshAsync"/> is there ever anything to publish.
///   - The file is versioned and validated on read, and validated again before a
///     download may replace it. A truncated write, a record written by some other
///     version of the app, or a feed that answers with nothing, all mean "there is
///     no catalog", never "an empty catalog with no error".
///
/// A failure is not retried here: the caller serves what it has, and the next call
/// is the only retry.</summary>
public sealed class ChampionCatalogStore
{
    public const int FileFormat = 1;

    private readonly IChampionCatalogFetcher _fetcher;
    private readonly string _filePath;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    private CatalogSnapshot? _current;
    private bool _readSavedFile;
    private Task<SelroTro.Domain.Builds.ChampionCatalog?>? _inFlight;

    public ChampionCatalogStore(IChampionCatalogFetcher fetcher, string filePath, Func<DateTimeOffset>? now = null, Action<string>? log = null)
    {
        _fetcher = fetcher;
        _filePath = filePath;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _log = log;
    }

    /// <summary>How many fetches were actually started. The test of "at most one in
    /// flight" needs this and must not have to chase it off an HTTP handler.</summary>
    public int RequestCount { get; private set; }

    public CatalogSnapshot? Available()
    {
        lock (_gate)
        {
            if (_current == null && !_readSavedFile)
            {
                _readSavedFile = true;
                _current = LoadSavedFile();
            }
            return _current;
        }
    }

    /// <summary>
    /// Any caller that arrives while a download is running awaits the same task, so concurrent
    /// refreshes make one request and all receive the same catalog object.
    /// </summary>
    public async Task<CatalogRefresh> RefreshAsync(CancellationToken ct = default)
    {
        // This loads the saved file first, so that the patch comparison further down has the saved
        // or downloaded value to compare against.
        Available();
        SelroTro.Domain.Builds.ChampionCatalog? catalog;
        Task<SelroTro.Domain.Builds.ChampionCatalog?> task;
        lock (_gate)
        {
            if (_inFlight == null)
            {
                // The token belongs to the caller that started the download. Cancelling it also
                // ends the wait for every caller that joined this download.
                _inFlight = DownloadAsync(ct);
                RequestCount++;
            }
            task = _inFlight;
        }

        catalog = await task.ConfigureAwait(false);

        lock (_gate)
        {
            // Clear the slot only if it still holds this task. A caller that wakes late must not
            // remove a newer download that has started since.
            if (ReferenceEquals(_inFlight, task)) _inFlight = null;

            // A null, empty or patchless catalog counts as a failure. The current snapshot is
            // kept, and the saved file is not overwritten.
            if (catalog == null || catalog.ByName.Count == 0 || string.IsNullOrEmpty(catalog.Patch))
            {
                return new CatalogRefresh(_current, RefreshFailed: true);
            }
            // The comparison is only against a downloaded snapshot. A saved snapshot with the same
            // patch is still replaced, which refreshes its time stamp and its origin.
            if (_current is { Origin: CatalogOrigin.Downloaded } && _current.Catalog.Patch == catalog.Patch)
            {
                // Unchanged: report nothing, but it is a refresh, not a failure.
                return new CatalogRefresh(_current, RefreshFailed: false);
            }
            var at = _now();
            _current = new CatalogSnapshot(catalog, CatalogOrigin.Downloaded, at);
            // Saving happens inside the lock, so two refreshes that finish one after the other
            // write the file in the same order they update _current.
            Save(catalog, at);
            return new CatalogRefresh(_current, RefreshFailed: false);
        }
    }

    private async Task<SelroTro.Domain.Builds.ChampionCatalog?> DownloadAsync(CancellationToken ct)
    {
        // Every fetch error, including cancellation, turns into null, so the caller sees a failed
        // refresh instead of an exception.
        try { return await _fetcher.FetchValidatedCatalogAsync(ct).ConfigureAwait(false); }
        catch { return null; }
    }

    private CatalogSnapshot? LoadSavedFile()
    {
        var saved = AtomicJsonFile.TryRead<SavedFile>(_filePath);
        // A file with a different format number is treated as absent rather than migrated. Bump
        // FileFormat whenever SavedFile or Entry changes shape.
        if (saved == null || saved.Format != FileFormat || string.IsNullOrEmpty(saved.Patch)) return null;
        if (saved.Champions is not { Count: > 0 }) return null;

        var catalog = new Dictionary<string, SelroTro.Domain.Builds.ChampionInfo>();
        foreach (var c in saved.Champions)
        {
            // Entries without a name are skipped, and a repeated name keeps the last entry. If no
            // usable entry remains, the file counts as absent.
            if (string.IsNullOrEmpty(c?.Name)) continue;
            catalog[c.Name] = new SelroTro.Domain.Builds.ChampionInfo(
                c.Tags ?? new List<string>(), c.Attack, c.Magic, c.Alias ?? "", c.NumericId);
        }
        return catalog.Count == 0
            ? null
            : new CatalogSnapshot(new SelroTro.Domain.Builds.ChampionCatalog(catalog, saved.Patch), CatalogOrigin.Saved, saved.SavedAt);
    }

    private void Save(SelroTro.Domain.Builds.ChampionCatalog catalog, DateTimeOffset at)
    {
        var saved = new SavedFile
        {
            Format = FileFormat,
            Patch = catalog.Patch,
            SavedAt = at,
            Champions = catalog.ByName
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new Entry
                {
                    Name = kv.Key,
                    Alias = kv.Value.Id,
                    NumericId = kv.Value.NumericId,
                    Tags = kv.Value.Tags.ToList(),
                    Attack = kv.Value.Attack,
                    Magic = kv.Value.Magic,
                })
                .ToList(),
        };
        AtomicJsonFile.TryWrite(_filePath, saved, _log);
    }

    private sealed class SavedFile
    {
        [JsonPropertyName("format")] public int Format { get; set; }
        [JsonPropertyName("patch")] public string Patch { get; set; } = "";
        [JsonPropertyName("savedAt")] public DateTimeOffset SavedAt { get; set; }
        [JsonPropertyName("champions")] public List<Entry> Champions { get; set; } = new();
    }

    private sealed class Entry
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("alias")] public string Alias { get; set; } = "";
        [JsonPropertyName("numericId")] public int? NumericId { get; set; }
        [JsonPropertyName("tags")] public List<string> Tags { get; set; } = new();
        [JsonPropertyName("attack")] public int Attack { get; set; }
        [JsonPropertyName("magic")] public int Magic { get; set; }
    }
}
