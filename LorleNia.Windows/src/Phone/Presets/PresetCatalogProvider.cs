/*
 * Keeps one shared state holding the champion lookup and the item catalog status, guarded by a
 * single lock, and raises Changed with a copy of that state after each update. Champion data is
 * read from its store on a worker thread and mapped to options. Item data is loaded from cache
 * once, then refreshed online once per provider unless a refresh is forced. Generation counters
 * let cancellation, disposal or a newer call discard results from work that is still running. The
 * file also supplies spell and rune checks over bundled catalogs and display labels for item
 * filters.
 */
using System.Globalization;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Protocol;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Phone.Presets;

/// <summary>Owns current champion names and item catalog state.</summary>
public sealed class PresetCatalogProvider : IDisposable
{
    private readonly ChampionCatalogStore champions;
    private readonly PresetItemCatalogStore items;
    private readonly CultureInfo culture;
    private readonly TimeZoneInfo zone;
    private readonly object gate = new();
    private PresetCatalogState state = PresetCatalogState.Initial;
    /// <summary>
    /// cachedItemsLoad is started once and awaited by every later caller; itemRefresh holds the
    /// online refresh in flight so overlapping callers join it instead of starting another.
    /// </summary>
    private Task? cachedItemsLoad, itemRefresh;
    private bool itemRefreshAttempted, disposed;
    /// <summary>
    /// Each new run takes the next number. A finishing task writes state only if its number still
    /// matches, so cancelling, disposing or starting newer work makes older results be dropped.
    /// </summary>
    private long itemGeneration, championGeneration;
    public PresetCatalogProvider(ChampionCatalogStore champions, PresetItemCatalogStore items, CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        this.champions = champions ?? throw new ArgumentNullException(nameof(champions));
        this.items = items ?? throw new ArgumentNullException(nameof(items));
        this.culture = culture ?? CultureInfo.CurrentCulture;
        this.zone = zone ?? TimeZoneInfo.Local;
    }
    public event EventHandler<PresetCatalogState>? Changed;
    public PresetCatalogState State { get { lock (gate) return state; } }

    /// <summary>Reads the cached champion catalog and publishes state without awaiting an online refresh.</summary>
    public async Task<PresetChampionCatalog> PrepareChampionCatalogAsync(CancellationToken ct = default)
    {
        long generation;
        // Overlapping calls each take a generation, and only the latest may write state; an older
        // call that loses returns whatever champions the state already holds.
        lock (gate) { ThrowIfDisposed(); generation = ++championGeneration; }
        var snapshot = await Task.Run(() => champions.Available(), ct).ConfigureAwait(false);
        var catalog = MapChampions(snapshot);
        lock (gate)
        {
            if (disposed || generation != championGeneration) return state.Champions;
            state = state with { Champions = catalog, ChampionsRefreshing = false };
        }
        Publish();
        return catalog;
    }

    /// <summary>Maps a snapshot to the champion lookup used by editing and encoding.</summary>
    public PresetChampionCatalog MapChampions(CatalogSnapshot? snapshot)
    {
        // A missing snapshot or one without a patch falls back to the bundled list, as does a
        // snapshot with no usable entries.
        if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.Catalog.Patch)) return PresetChampionCatalog.Bundled;
        var champions = new List<PresetChampionOption>();
        var seen = new HashSet<long>();
        foreach (var (name, champion) in snapshot.Catalog.ByName)
        {
            // An entry needs a numeric id that passes the game-ID check and a non-empty name;
            // seen.Add drops later entries that repeat an id, and an empty text id is stored as
            // null.
            if (champion.NumericId is { } id && PresetSchema.IsGameID(id) && name.Length > 0 && seen.Add(id))
                champions.Add(new PresetChampionOption(id, name, champion.Id.Length > 0 ? champion.Id : null));
        }
        if (champions.Count == 0) return PresetChampionCatalog.Bundled;
        // The save time is shown in the configured zone and culture, with the time of day added
        // only for downloaded snapshots.
        var saved = TimeZoneInfo.ConvertTime(snapshot.At, zone);
        string source = snapshot.Origin == CatalogOrigin.Downloaded
            ? $"Data Dragon {snapshot.Catalog.Patch} · downloaded {saved.ToString("d", culture)} {saved.ToString("t", culture)}"
            : $"Data Dragon {snapshot.Catalog.Patch} · saved on this PC {saved.ToString("d", culture)}";
        return new PresetChampionCatalog(champions, source, snapshot.Catalog.Patch, isBundledFallback: false);
    }

    /// <summary>Loads cached item state first. A first/forced refresh is attempted at most once per load.</summary>
    public async Task<PresetItemCatalogStatus> PrepareItemCatalogAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        Task? cached;
        // The ??= under the lock starts the cache load only on the first call.
        lock (gate) { ThrowIfDisposed(); cached = cachedItemsLoad ??= LoadCachedItemsAsync(); }
        // WaitAsync stops only this caller's wait on cancellation; the shared load keeps running.
        await cached.WaitAsync(ct).ConfigureAwait(false);
        Task refresh;
        bool published = false;
        lock (gate)
        {
            ThrowIfDisposed();
            if (itemRefresh is not null) refresh = itemRefresh;
            else if (forceRefresh || !itemRefreshAttempted)
            {
                itemRefreshAttempted = true;
                long generation = ++itemGeneration;
                // Refreshing is set before the refresh starts so a cache load finishing later
                // leaves this status alone.
                state = state with { Items = state.Items with { Phase = PresetItemCatalogPhase.Refreshing } };
                // The task is created inside the lock; RefreshItemsAsync yields before calling the
                // store, so no store work runs while the lock is held.
                refresh = itemRefresh = RefreshItemsAsync(generation);
                published = true;
            }
            else return state.Items;
        }
        if (published) Publish();
        await refresh.WaitAsync(ct).ConfigureAwait(false);
        // This reads the state after the wait, which can reflect a cancellation or a newer refresh
        // rather than this refresh's own outcome.
        return State.Items;
    }

    public Task<PresetItemCatalogStatus> RetryItemCatalogAsync(CancellationToken ct = default) => PrepareItemCatalogAsync(true, ct);
    public void CancelItemRefresh()
    {
        bool active;
        lock (gate)
        {
            active = itemRefresh is not null;
            // Bumping the generation makes a refresh still in flight discard its result when it
            // finishes.
            ++itemGeneration;
            itemRefresh = null;
            // The phase falls back to what is actually held, never staying at Refreshing.
            if (active) state = state with { Items = state.Items with { Phase = PhaseWithoutRefresh(state.Items) } };
        }
        items.CancelRefresh();
        if (active) Publish();
    }

    public string? ItemName(long id)
    {
        PresetItemCatalogSnapshot? snapshot;
        lock (gate) snapshot = state.Items.Snapshot;
        return snapshot?.Item(id)?.Name;
    }
    public PresetNameLookup NameLookup()
    {
        PresetChampionCatalog champs;
        lock (gate) champs = state.Champions;
        // ItemName is passed as a method, so each lookup reads the item state current at that
        // time, while champions are fixed when this lookup is built.
        return PresetEditing.EditorLookup(champs, ItemName);
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Repeated calls return here, so cancellation and clearing subscribers happen once.
            if (disposed) return;
            disposed = true;
            ++itemGeneration;
            ++championGeneration;
            itemRefresh = null;
        }
        items.CancelRefresh();
        Changed = null;
    }
    /// <summary>
    /// A snapshot held gives Ready, no snapshot but an error gives Unavailable, and neither gives
    /// NotLoaded.
    /// </summary>
    private static PresetItemCatalogPhase PhaseWithoutRefresh(PresetItemCatalogStatus status) => status.Snapshot is not null ? PresetItemCatalogPhase.Ready
        : status.LastError is null ? PresetItemCatalogPhase.NotLoaded : PresetItemCatalogPhase.Unavailable;
    private async Task LoadCachedItemsAsync()
    {
        PresetItemCatalogStatus cached;
        try { cached = await Task.Run(items.LoadCached).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { cached = new PresetItemCatalogStatus(PresetItemCatalogPhase.Unavailable, null, new PresetItemCatalogError(PresetItemCatalogErrorKind.CacheCorrupt, ex.GetType().Name)); }
        lock (gate)
        {
            // The cached result is dropped if a snapshot is already present or a refresh has
            // begun, so older cache data never replaces newer state.
            if (disposed || state.Items.Snapshot != null || state.Items.Phase == PresetItemCatalogPhase.Refreshing) return;
            state = state with { Items = cached };
        }
        Publish();
    }
    private async Task RefreshItemsAsync(long generation)
    {
        await Task.Yield();
        PresetItemCatalogStatus refreshed;
        try { refreshed = await items.RefreshAsync().ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure the current snapshot is kept and a network error is recorded; with a
            // snapshot present the phase becomes Ready again.
            var failed = State.Items with { LastError = PresetItemCatalogError.Network(ex.GetType().Name) };
            refreshed = failed with { Phase = PhaseWithoutRefresh(failed) };
        }
        lock (gate)
        {
            if (disposed || generation != itemGeneration) return;
            itemRefresh = null;
            state = state with { Items = refreshed };
        }
        Publish();
    }
    private void Publish()
    {
        PresetCatalogState snapshot;
        EventHandler<PresetCatalogState>? handler;
        // State and handler are copied under the lock and the handler runs after it is released,
        // so subscribers never run while the lock is held.
        lock (gate) { if (disposed) return; snapshot = state; handler = Changed; }
        handler?.Invoke(this, snapshot);
    }
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(disposed, this);
}
/// <summary>
/// Stateless wrapper passing spell and rune checks to the bundled catalogs; Shared can be reused
/// everywhere.
/// </summary>
public sealed class PresetLoadoutCatalog : ILoadoutCatalog
{
    public static readonly PresetLoadoutCatalog Shared = new();
    public string? ValidateSpells(long spell1ID, long spell2ID, IReadOnlyList<long> allowedSpellIDs) => BundledSpellCatalog.Validate(spell1ID, spell2ID, allowedSpellIDs);
    public string? SpellName(long spellID) => BundledSpellCatalog.Name(spellID);
    public IReadOnlyList<string> ValidateRunes(RunePageSpec page) => BundledRuneCatalog.Validate(page).Select(e => e.Description).ToArray();
}
public static class PresetItemFilters
{
    /// <summary>
    /// Any filter value not listed here, including All, is labelled "All".
    /// </summary>
    public static string Label(this PresetItemFilter filter) => filter switch { PresetItemFilter.Starter => "Starter", PresetItemFilter.Boots => "Boots", PresetItemFilter.Legendary => "Legendary", _ => "All" };
}
