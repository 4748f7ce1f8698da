using SelroTro.Domain.Phone.Presets;

namespace LorleNia.Windows.Phone.Presets;

/// <summary>What the preset editor currently knows about champions and items.</summary>
public sealed record PresetCatalogState(
    PresetChampionCatalog Champions,
    bool ChampionsRefreshing,
    PresetItemCatalogStatus Items)
{
    /// <summary>Bundled champions and no item catalog yet.</summary>
    public static PresetCatalogState Initial { get; } =
        new(PresetChampionCatalog.Bundled, false, PresetItemCatalogStatus.Initial);
}

public enum PresetItemCatalogPhase
{
    NotLoaded,
    Loading,
    Cached,
    Refreshing,
    Ready,
    Empty,
    Unavailable,
}

public enum PresetItemCatalogErrorKind
{
    Network,
    HttpStatus,
    MalformedPayload,
    ResponseTooLarge,
    DisallowedUrl,
    InsecureRedirect,
    OffHostRedirect,
    TooManyRedirects,
    InvalidPatch,
    EligibleCountOutOfBounds,
    CacheCorrupt,
    CacheUnsupportedFormat,
    CacheWriteFailed,
}

/// <summary>Where an item catalog snapshot came from.</summary>
public enum PresetCatalogOrigin
{
    Cached,
    Downloaded,
}

/// <summary>The item list filters of the preset editor.</summary>
public enum PresetItemFilter
{
    All,
    Starter,
    Boots,
    Legendary,
}

/// <summary>Fetches one item catalog resource; PresetItemCatalogHttpTransport over HTTPS.</summary>
public interface IPresetItemCatalogTransport
{
    /// <summary>The body, at most <paramref name="maxBytes"/>; failures throw PresetItemCatalogException.</summary>
    Task<byte[]> GetAsync(Uri url, int maxBytes, CancellationToken ct);
}
