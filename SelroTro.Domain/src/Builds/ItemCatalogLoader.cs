/*
 * Builds an ItemCatalog from fetched item.json data in one pass over its entries. Each entry can
 * fill four id-keyed maps (total gold, component ids, special recipe, name), and these maps go
 * into the catalog together with the returned version. Any failure during fetch or parsing is
 * logged and yields ItemCatalog.Empty instead of an exception, so callers never need to handle
 * load errors.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace SelroTro.Domain.Builds;

public sealed class ItemCatalogLoader : IDisposable
{
    private static readonly TimeSpan ResourceTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly Action<string>? _logError;

    public ItemCatalogLoader(Action<string>? logError = null)
        : this(new HttpClientHandler(), logError)
    {
    }

    public ItemCatalogLoader(HttpMessageHandler handler, Action<string>? logError = null)
    {
        // Every request made through this client is bounded by the 15-second timeout. The client
        // owns the handler and disposes it when Dispose is called.
        _http = new HttpClient(handler) { Timeout = ResourceTimeout };
        _logError = logError;
    }

    public async Task<ItemCatalog> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            var (version, data) = await DDragonData.FetchLatestAsync<DDItemDto>(_http, "item.json", ct)
                .ConfigureAwait(false);

            var totals = new Dictionary<int, int>();
            var comps = new Dictionary<int, IReadOnlyList<int>>();
            var specialRecipes = new Dictionary<int, int>();
            var names = new Dictionary<int, string>();

            foreach (var (key, entry) in data)
            {
                // An entry whose key is not an integer is skipped entirely, so it appears in none
                // of the maps.
                if (!int.TryParse(key, out var id)) continue;
                totals[id] = entry.Gold.Total;

                if (entry.From is { Count: > 0 } from)
                {
                    // Non-numeric component strings are dropped, e.g. ["1036","x","1037"] becomes
                    // [1036, 1037]. A non-empty list with no numeric entries still stores an empty
                    // list for the item.
                    comps[id] = from
                        .Select(f => (int?)(int.TryParse(f, out var p) ? p : null))
                        .Where(v => v.HasValue)
                        .Select(v => v!.Value)
                        .ToList();
                }

                // A special recipe of zero counts as absent, so only nonzero values are recorded.
                if (entry.SpecialRecipe is { } sr && sr != 0)
                    specialRecipes[id] = sr;

                if (!string.IsNullOrEmpty(entry.Name))
                    names[id] = entry.Name!;
            }

            return new ItemCatalog(totals, comps, specialRecipes, names, version);
        }
        catch (Exception ex)
        {
            // Cancellation through ct also lands here, so a cancelled load returns the empty
            // catalog rather than throwing.
            _logError?.Invoke($"Item catalog load failed; falling back to Live Client prices: {ex}");
            return ItemCatalog.Empty;
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed record DDItemDto(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("gold")] DDGoldDto Gold,
        [property: JsonPropertyName("from")] List<string>? From,
        [property: JsonPropertyName("specialRecipe")] int? SpecialRecipe);

    private sealed record DDGoldDto([property: JsonPropertyName("total")] int Total);
}
