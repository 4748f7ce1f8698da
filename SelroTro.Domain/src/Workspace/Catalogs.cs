/*
 * Loads the rune catalog from the Data Dragon CDN, and keeps rune and item catalogs in memory with
 * a JSON file cache on disk. RuneCatalogLoader fetches the latest version string, downloads that
 * version's rune JSON and flattens it through Build into a catalog indexed by rune id. Each store
 * takes a fetch delegate and a file path. Available reads the file once on first use, and
 * RefreshAsync calls the delegate, swaps in a usable result and writes it back. A failed or empty
 * refresh keeps the previous catalog and reports it as retained, while cancellation through the
 * caller's token propagates.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using SelroTro.Domain.Builds;
using SelroTro.Domain.PublicActions;

namespace SelroTro.Domain.Workspace;

/// <summary>Fetches data-dragon's rune catalog and shapes it into the tree model the UI lays out.
/// The payload is a list of trees; child rune objects are inlined in each slot.</summary>
public sealed class RuneCatalogLoader : IDisposable
{
    /// <summary>
    /// Per-request budget applied through linked tokens. It is shorter than the client's 15-second
    /// Timeout, so in practice it is the limit that fires first.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);
    private readonly HttpClient _http;

    public RuneCatalogLoader(HttpMessageHandler? handler = null)
    {
        // This HttpClient constructor takes ownership of the handler, so Dispose also disposes a
        // handler the caller passed in.
        _http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<RuneCatalog> LoadAsync(CancellationToken ct = default)
    {
        // Each request gets its own linked source, so a slow version lookup does not use up the
        // download's 8 seconds. Either source also cancels when the caller's token does.
        using var versionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        versionCts.CancelAfter(RequestTimeout);
        var version = await DDragonVersion.FetchLatestAsync(_http, versionCts.Token).ConfigureAwait(false);
        using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        downloadCts.CancelAfter(RequestTimeout);
        var uri = $"https://ddragon.leagueoflegends.com/cdn/{version}/data/en_US/runesReforged.json";
        using var response = await _http.GetAsync(uri, downloadCts.Token).ConfigureAwait(false);
        // A non-success status throws HttpRequestException before any JSON is parsed.
        response.EnsureSuccessStatusCode();
        // A body of literal JSON null deserializes to null and is turned into an exception here.
        var dtos = await response.Content.ReadFromJsonAsync<List<TreeDto>>(downloadCts.Token).ConfigureAwait(false)
                   ?? throw new InvalidOperationException("runesReforged.json decoded to null");
        // Keeps tree, slot and rune order from the payload. Missing descriptions become "" before
        // they go through Strip.
        var trees = dtos.Select(t => new RuneTree(
            t.Id, t.Name, t.Icon,
            t.Slots.Select(s => (IReadOnlyList<RuneInfo>)
                s.Runes.Select(r => new RuneInfo(r.Id, r.Name, r.Icon,
                    RuneCatalog.Strip(r.ShortDesc ?? ""), RuneCatalog.Strip(r.LongDesc ?? ""))).ToList())
             .ToList())).ToList();
        return Build(trees, version);
    }

    /// <summary>
    /// Indexes every rune by id across all trees and slots. On a duplicate id, the last one in tree
    /// and slot order overwrites the earlier one: if runes in trees A and B both have id 42, B's
    /// entry is indexed.
    /// </summary>
    public static RuneCatalog Build(IReadOnlyList<RuneTree> trees, string patch)
    {
        var byId = new Dictionary<int, RuneInfo>();
        foreach (var t in trees)
            foreach (var slot in t.Slots)
                foreach (var r in slot) byId[r.Id] = r;
        return new RuneCatalog(byId, trees, patch);
    }

    // POCOs match Riot's nested runesReforged.json shape.
    private sealed record TreeDto(
        [property: JsonPropertyName("id")] int Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("icon")] string Icon,
        [property: JsonPropertyName("slots")] List<SlotDto> Slots);

    private sealed record SlotDto(
        [property: JsonPropertyName("runes")] List<RuneDto> Runes);

    private sealed record RuneDto(
        [property: JsonPropertyName("id")] int Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("icon")] string Icon,
        [property: JsonPropertyName("shortDesc")] string? ShortDesc,
        [property: JsonPropertyName("longDesc")] string? LongDesc);

    public void Dispose() => _http.Dispose();
}

/// <summary>Holds the app's current rune catalog and refreshes it safely.</summary>
public sealed class RuneCatalogStore
{
    /// <summary>
    /// A saved file whose format number differs from this value is ignored on load rather than
    /// migrated.
    /// </summary>
    public const int FileFormat = 1;
    private RuneCatalog? _current;
    /// <summary>
    /// Set on the first Available call, so the disk is read at most once even when that read yields
    /// nothing.
    /// </summary>
    private bool _read;
    private readonly Func<CancellationToken, Task<RuneCatalog>> _fetch;
    private readonly string _filePath;

    public RuneCatalogStore(Func<CancellationToken, Task<RuneCatalog>> fetch, string filePath)
    {
        _fetch = fetch;
        _filePath = filePath;
    }

    /// <summary>Returns the current rune catalog, or an empty one until a refresh succeeds.</summary>
    public RuneCatalog Available()
    {
        // A missing, invalid or empty cache leaves _current null, and the caller gets
        // RuneCatalog.Empty.
        if (_current is null && !_read) { _read = true; _current = LoadSaved(); }
        return _current ?? RuneCatalog.Empty;
    }

    /// <summary>Fetches the latest catalog, swaps it in, and saves it. Retains on empty/cancel/throw.</summary>
    public async Task<(RuneCatalog runes, bool retained)> RefreshAsync(CancellationToken ct = default)
    {
        // Performs the one-time disk load before the fetch starts.
        Available();
        try
        {
            var fresh = await _fetch(ct).ConfigureAwait(false);
            // A catalog with no runes or a blank patch is rejected, and the held catalog (possibly
            // Empty) is returned unchanged.
            if (fresh.IsEmpty || fresh.Patch.Length == 0) return (Available(), retained: true);
            _current = fresh;
            // Save happens after the swap. A failed write does not undo the in-memory update.
            Save(fresh);
            return (fresh, retained: false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return (Available(), retained: true); }
    }

    private RuneCatalog? LoadSaved()
    {
        var saved = AtomicJsonFile.TryRead<SavedFile>(_filePath);
        // Rejects a file with a different format, no patch or no trees, so a partial cache never
        // replaces Empty.
        if (saved is null || saved.Format != FileFormat || saved.Patch.Length == 0 || saved.Trees.Count == 0)
            return null;
        var trees = saved.Trees
            .Select(t => new RuneTree(t.Id, t.Name, t.Icon,
                t.Slots.Select(s => (IReadOnlyList<RuneInfo>)s
                    .Select(r => new RuneInfo(r.Id, r.Name, r.Icon, r.Short, r.Long)).ToList()).ToList()))
            .ToList();
        var catalog = RuneCatalogLoader.Build(trees, saved.Patch);
        return catalog.IsEmpty ? null : catalog;
    }

    private void Save(RuneCatalog c)
    {
        var saved = new SavedFile
        {
            Format = FileFormat,
            Patch = c.Patch,
            Trees = c.Trees
                .Select(t => new SavedTree
                {
                    Id = t.Id, Name = t.Name, Icon = t.Icon,
                    Slots = t.Slots.Select(s => s.Select(r =>
                        new SavedRune { Id = r.Id, Name = r.Name, Icon = r.Icon, Short = r.ShortDesc, Long = r.LongDesc }).ToList()).ToList(),
                }).ToList(),
        };
        // The flat SavedFile mirror exists because the domain records are not serialized directly.
        AtomicJsonFile.TryWrite(_filePath, saved);
    }

    private sealed class SavedFile
    {
        [JsonPropertyName("format")] public int Format { get; set; }
        [JsonPropertyName("patch")] public string Patch { get; set; } = "";
        [JsonPropertyName("trees")] public List<SavedTree> Trees { get; set; } = new();
    }

    private sealed class SavedTree
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("icon")] public string Icon { get; set; } = "";
        /// <summary>
        /// Each inner list is one slot of runes, in the same order as RuneTree.Slots.
        /// </summary>
        [JsonPropertyName("slots")] public List<List<SavedRune>> Slots { get; set; } = new();
    }

    private sealed class SavedRune
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("icon")] public string Icon { get; set; } = "";
        [JsonPropertyName("short")] public string Short { get; set; } = "";
        [JsonPropertyName("long")] public string Long { get; set; } = "";
    }
}

/// <summary>Holds the app's current DDragon item catalog: the resolved catalog the build analyzer
/// reads, the live snapshot the public-formula price/math actions resolve against, and its disk
/// cache.</summary>
public sealed class ItemCatalogStore
{
    public const int FileFormat = 1;
    private ItemCatalog? _current;
    /// <summary>
    /// Set only by RefreshAsync and never from the disk cache. After a restart, LiveSnapshot
    /// returns null until a fetch succeeds.
    /// </summary>
    private ItemCatalogSnapshot? _live;
    private bool _read;
    /// <summary>
    /// Guards the pair of writes in RefreshAsync and the read in LiveSnapshot, so a reader sees the
    /// snapshot from one completed swap.
    /// </summary>
    private readonly object _lock = new();
    private readonly Func<CancellationToken, Task<ItemCatalog>> _fetch;
    private readonly string _filePath;

    public ItemCatalogStore(Func<CancellationToken, Task<ItemCatalog>> fetch, string filePath)
    {
        _fetch = fetch;
        _filePath = filePath;
    }

    /// <summary>Thread-safe latest-fetch snapshot for the price/math actions. Can be null.</summary>
    public ItemCatalogSnapshot? LiveSnapshot()
    {
        lock (_lock) return _live;
    }

    /// <summary>Returns the current catalog, or an empty one until a refresh succeeds.</summary>
    public ItemCatalog Available()
    {
        if (_current is null && !_read) { _read = true; _current = LoadSaved(); }
        return _current ?? ItemCatalog.Empty;
    }

    /// <summary>Fetches the latest catalog, swaps it in, and saves it. Retains on empty/cancel/throw.</summary>
    public async Task<(ItemCatalog items, bool retained)> RefreshAsync(CancellationToken ct = default)
    {
        Available();
        try
        {
            var fresh = await _fetch(ct).ConfigureAwait(false);
            // Emptiness is judged by names alone. Unlike the rune store, a blank patch is still
            // accepted here.
            if (fresh.NameById.Count == 0) return (Available(), retained: true);
            lock (_lock)
            {
                _current = fresh;
                // With a blank patch the catalog is still swapped in, but _live becomes null
                // rather than a snapshot without a patch.
                _live = string.IsNullOrWhiteSpace(fresh.Patch) ? null : new ItemCatalogSnapshot(fresh.Patch, fresh);
            }
            Save(fresh);
            return (fresh, retained: false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return (Available(), retained: true); }
    }

    private ItemCatalog? LoadSaved()
    {
        var saved = AtomicJsonFile.TryRead<SavedFile>(_filePath);
        // A version mismatch or an empty item list is treated as no cache.
        if (saved is null || saved.Format != FileFormat || saved.Items.Count == 0) return null;
        var totalCost = new Dictionary<int, int>();
        var components = new Dictionary<int, IReadOnlyList<int>>();
        var special = new Dictionary<int, int>();
        var names = new Dictionary<int, string>();
        foreach (var item in saved.Items)
        {
            // Every item gets a cost. Components are stored only when non-empty, a special recipe
            // only when nonzero, and a name only when non-empty. On a duplicate id the last entry
            // wins.
            totalCost[item.Id] = item.Cost;
            if (item.From is { Count: > 0 }) components[item.Id] = item.From;
            if (item.Special is int s && s != 0) special[item.Id] = s;
            if (!string.IsNullOrEmpty(item.Name)) names[item.Id] = item.Name;
        }
        // A file whose items all lack names counts as empty, matching the names-based check in
        // RefreshAsync.
        return names.Count == 0
            ? null
            : new ItemCatalog(totalCost, components, special, names, saved.Patch);
    }

    private void Save(ItemCatalog c)
    {
        var saved = new SavedFile
        {
            Format = FileFormat,
            Patch = c.Patch,
            // Deterministic: byte-identical disk across restarts.
            Items = c.TotalCostById.Keys.OrderBy(k => k).Select(id => new SavedItem
            {
                Id = id,
                Name = c.Name(id),
                Cost = c.TotalCostById[id],
                From = c.ComponentsById.TryGetValue(id, out var f) ? f.ToList() : null,
                Special = c.SpecialRecipeById.TryGetValue(id, out var s) ? s : null,
            }).ToList(),
        };
        AtomicJsonFile.TryWrite(_filePath, saved);
    }

    private sealed class SavedFile
    {
        [JsonPropertyName("format")] public int Format { get; set; }
        /// <summary>
        /// Nullable here, so a cache written with no patch loads back with a null patch.
        /// </summary>
        [JsonPropertyName("patch")] public string? Patch { get; set; }
        [JsonPropertyName("items")] public List<SavedItem> Items { get; set; } = new();
    }

    private sealed class SavedItem
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("cost")] public int Cost { get; set; }
        [JsonPropertyName("from")] public List<int>? From { get; set; }
        [JsonPropertyName("special")] public int? Special { get; set; }
    }
}
