using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SelroTro.Domain.Builds;

public sealed class ItemCatalogLoader : IDisposable
{
    private static readonly TimeSpan ResourceTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

    private readonly HttpClient _http;
    private readonly Action<string>? _logError;

    public ItemCatalogLoader(Action<string>? logError = null)
        : this(new HttpClientHandler(), logError)
    {
    }

    public ItemCatalogLoader(HttpMessageHandler handler, Action<string>? logError = null)
    {
        _http = new HttpClient(handler) { Timeout = ResourceTimeout };
        _logError = logError;
    }

    public async Task<ItemCatalog> LoadAsync(CancellationToken ct = default)
    {
        // Any failure, including caller cancellation, is logged and turned into ItemCatalog.Empty,
        // so callers never see an exception and must treat an empty catalog as "unknown".
        try
        {
            var version = await WithRequestTimeoutAsync(token =>
                DDragonVersion.FetchLatestAsync(_http, token), ct).ConfigureAwait(false);
            var dto = await WithRequestTimeoutAsync(token =>
                FetchItemsAsync(version, token), ct).ConfigureAwait(false);

            var totals = new Dictionary<int, int>();
            var comps = new Dictionary<int, IReadOnlyList<int>>();
            var spotless = new Dictionary<int, int>();
            var names = new Dictionary<int, string>();

            foreach (var (key, entry) in dto.Data)
            {
                // Keys that are not integers are skipped and leave no trace in any of the four
                // maps.
                if (!int.TryParse(key, out var id)) continue;
                totals[id] = entry.Gold.Total;

                if (entry.From is { Count: > 0 } from)
                {
                    // Recipe parts that fail to parse are dropped, so the list can be shorter than
                    // "from" or even empty; an item with no "from" gets no entry at all.
                    comps[id] = from
                        .Select(f => (int?)(int.TryParse(f, out var p) ? p : null))
                        .Where(v => v.HasValue)
                        .Select(v => v!.Value)
                        .ToList();
                }

                // A special recipe of zero counts as none and is not stored.
                if (entry.SpecialRecipe is { } sr && sr != 0)
                    spotless[id] = sr;

                if (!string.IsNullOrEmpty(entry.Name))
                    names[id] = entry.Name!;
            }

            return new ItemCatalog(totals, comps, spotless, names, version);
        }
        catch (Exception ex)
        {
            _logError?.Invoke($"Item catalog load failed; falling back to Live Client prices: {ex}");
            return ItemCatalog.Empty;
        }
    }

    private async Task<DDItemsDto> FetchItemsAsync(string version, CancellationToken ct)
    {
        var url = $"https://ddragon.leagueoflegends.com/cdn/{version}/data/en_US/item.json";
        using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var items = await response.Content.ReadFromJsonAsync<DDItemsDto>(ct).ConfigureAwait(false);
        // A body of JSON null or one without "data" becomes an exception here, so the catch above
        // returns the empty fallback instead of a null catalog.
        if (items?.Data == null)
            throw new InvalidOperationException("item.json decoded to null/missing data");
        return items;
    }

    private async Task<T> WithRequestTimeoutAsync<T>(
        Func<CancellationToken, Task<T>> fetch,
        CancellationToken ct)
    {
        // Each fetch gets its own 8-second budget linked to the caller's token, so a stall in one
        // step cancels only that step, while the client's 15-second timeout still bounds every
        // request.
        using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        requestCts.CancelAfter(RequestTimeout);
        return await fetch(requestCts.Token).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    private sealed record DDItemsDto([property: JsonPropertyName("data")]
        Dictionary<string, DDItemDto> Data);

    private sealed record DDItemDto(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("gold")] DDGoldDto Gold,
        [property: JsonPropertyName("from")] List<string>? From,
        [property: JsonPropertyName("specialRecipe")] int? SpecialRecipe);

    private sealed record DDGoldDto([property: JsonPropertyName("total")] int Total);
}
