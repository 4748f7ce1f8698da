/*
 * Fetches the latest champion data through DDragonData.FetchLatestAsync. It turns each entry into
 * a ChampionInfo keyed by display name and stores the fetched version in the catalog. The loader
 * owns its HttpClient, built over a supplied or default handler, and disposes it in Dispose.
 */
using System.Net.Http;
using System.Text.Json.Serialization;

namespace SelroTro.Domain.Builds;

/// <summary>
/// Loads the Data Dragon champion list (<c>champion.json</c> of the latest version) into a
/// <see cref="ChampionCatalog"/> keyed by English display name. Any failure gives
/// <see cref="ChampionCatalog.Empty"/>.
/// </summary>
public sealed class ChampionCatalogLoader : IDisposable
{
    /// <summary>
    /// Applies to each request through HttpClient.Timeout; a slower request throws and so produces
    /// the empty catalog.
    /// </summary>
    private static readonly TimeSpan ResourceTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly Action<string>? _logError;

    public ChampionCatalogLoader(Action<string>? logError = null)
        : this(new HttpClientHandler(), logError)
    {
    }

    /// <summary>
    /// Lets callers such as tests route every request through their own handler, which the
    /// HttpClient disposes along with itself.
    /// </summary>
    public ChampionCatalogLoader(HttpMessageHandler handler, Action<string>? logError = null)
    {
        _http = new HttpClient(handler) { Timeout = ResourceTimeout };
        _logError = logError;
    }

    public async Task<ChampionCatalog> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            var (version, data) = await DDragonData.FetchLatestAsync<DDChampionDto>(_http, "champion.json", ct)
                .ConfigureAwait(false);

            var byName = new Dictionary<string, ChampionInfo>();
            foreach (var (key, entry) in data)
            {
                // The display name is the Live Client's key; an entry without one falls back to its id.
                var name = string.IsNullOrEmpty(entry.Name) ? key : entry.Name!;
                // Key holds the numeric id as text: "222" gives 222, while a missing or
                // non-numeric key gives null rather than an error.
                int? numeric = int.TryParse(entry.Key, out var n) ? n : null;
                // A later entry with the same display name replaces the earlier one. Missing tags,
                // info or id fall back to an empty list, zeros and the dictionary key.
                byName[name] = new ChampionInfo(
                    entry.Tags ?? [],
                    entry.Info?.Attack ?? 0,
                    entry.Info?.Magic ?? 0,
                    string.IsNullOrEmpty(entry.Id) ? key : entry.Id!,
                    numeric);
            }

            return new ChampionCatalog(byName, version);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and turned into the empty catalog,
            // so this method never throws to its caller.
            _logError?.Invoke($"Champion catalog load failed: {ex}");
            return ChampionCatalog.Empty;
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed record DDChampionDto(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("key")] string? Key,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("tags")] List<string>? Tags,
        [property: JsonPropertyName("info")] DDInfoDto? Info);

    private sealed record DDInfoDto(
        [property: JsonPropertyName("attack")] int Attack,
        [property: JsonPropertyName("magic")] int Magic);
}
