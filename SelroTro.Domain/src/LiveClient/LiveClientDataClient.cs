using System.Net.Http;
using System.Text.Json;

namespace SelroTro.Domain.LiveClient;

/// <summary>
/// Reads the Live Client Data API that the game serves on its local port while a game runs:
/// GET <c>/liveclientdata/allgamedata</c>, decoded into <see cref="AllGameData"/>.
/// </summary>
public sealed class LiveClientDataClient : IDisposable
{
    /// <summary>The game's fixed Live Client Data port.</summary>
    public const int DefaultPort = 2999;

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly Action<string>? _logError;

    public LiveClientDataClient(HttpMessageHandler handler, Action<string>? logError = null)
        : this(handler, new Uri($"https://127.0.0.1:{DefaultPort}/"), logError) { }

    public LiveClientDataClient(HttpMessageHandler handler, Uri baseAddress, Action<string>? logError = null)
    {
        _http = new HttpClient(handler) { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(3) };
        _logError = logError;
    }

    /// <summary>
    /// The current game's data; null when no game is running (connection refused, a non-success
    /// status, or a payload that does not decode).
    /// </summary>
    public async Task<AllGameData?> AllGameDataAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.GetAsync("liveclientdata/allgamedata", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<AllGameData>(body, Options);
        }
        catch (JsonException ex)
        {
            _logError?.Invoke($"live client: allgamedata undecodable: {ex.Message}");
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();
}
