using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SelroTro.Domain.Builds;

/// <summary>
/// Fetches the <c>data</c> map of one Data Dragon file (e.g. <c>item.json</c>) of the latest
/// version, for the catalog loaders.
/// </summary>
internal static class DDragonData
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

    public static async Task<(string Version, Dictionary<string, T> Data)> FetchLatestAsync<T>(
        HttpClient http,
        string file,
        CancellationToken ct)
    {
        var version = await WithRequestTimeoutAsync(token =>
            DDragonVersion.FetchLatestAsync(http, token), ct).ConfigureAwait(false);
        var data = await WithRequestTimeoutAsync(token =>
            FetchDataAsync<T>(http, version, file, token), ct).ConfigureAwait(false);
        return (version, data);
    }

    private static async Task<Dictionary<string, T>> FetchDataAsync<T>(
        HttpClient http,
        string version,
        string file,
        CancellationToken ct)
    {
        var url = $"https://ddragon.leagueoflegends.com/cdn/{version}/data/en_US/{file}";
        using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var dto = await response.Content.ReadFromJsonAsync<DataDto<T>>(ct).ConfigureAwait(false);
        // A body of JSON null or one without "data" becomes an exception here, so the loader's
        // catch returns its empty fallback instead of a null catalog.
        if (dto?.Data == null)
            throw new InvalidOperationException($"{file} decoded to null/missing data");
        return dto.Data;
    }

    private static async Task<T> WithRequestTimeoutAsync<T>(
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

    private sealed record DataDto<T>([property: JsonPropertyName("data")] Dictionary<string, T> Data);
}
