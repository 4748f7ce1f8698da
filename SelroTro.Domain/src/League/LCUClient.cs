using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SelroTro.Domain.Relaunch;

namespace SelroTro.Domain.League;

/// <summary>
/// Reads the local League client (LCU) API at <c>https://127.0.0.1:&lt;port&gt;</c> with Basic auth
/// <c>riot:&lt;password&gt;</c> from <see cref="ClientCredentials"/>. Only a transport fault is
/// "unreachable"; an HTTP answer is a live client answering normally.
/// </summary>
public sealed class LCUClient : IDisposable
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly Action<string>? _logError;

    public LCUClient(ClientCredentials credentials, HttpMessageHandler handler, Action<string>? logError = null)
    {
        _logError = logError;
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri($"https://127.0.0.1:{credentials.Port}/"),
            Timeout = TimeSpan.FromSeconds(4),
        };
        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes("riot:" + credentials.Password));
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basic);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>GET /lol-gameflow/v1/session: 404 is "not in game", another non-success status or a
    /// body that does not decode is undecodable, and a transport fault is unreachable.</summary>
    public async Task<GameflowFetch> GameflowFetchAsync(CancellationToken ct = default)
    {
        var reply = await GetAsync("lol-gameflow/v1/session", ct).ConfigureAwait(false);
        if (reply is null) return GameflowFetch.Unreachable;
        var (status, body) = reply.Value;
        if (status == HttpStatusCode.NotFound) return GameflowFetch.NotInGame;
        if ((int)status is < 200 or > 299) return GameflowFetch.Undecodable;
        try
        {
            var session = JsonSerializer.Deserialize<GameflowSession>(body, Options);
            return session?.Phase is null ? GameflowFetch.Undecodable : GameflowFetch.FromSession(session);
        }
        catch (JsonException ex)
        {
            _logError?.Invoke($"LCU gameflow session undecodable: {ex.Message}");
            return GameflowFetch.Undecodable;
        }
    }

    /// <summary>GET /lol-champ-select/v1/session: a session while in champ select; any other HTTP
    /// answer means no session; a transport fault or an undecodable body is unreachable.</summary>
    public async Task<ChampSelectFetch> ChampSelectFetchAsync(CancellationToken ct = default)
    {
        var reply = await GetAsync("lol-champ-select/v1/session", ct).ConfigureAwait(false);
        if (reply is null) return ChampSelectFetch.Unreachable;
        var (status, body) = reply.Value;
        if ((int)status is < 200 or > 299) return ChampSelectFetch.NotInSelect;
        try
        {
            var session = JsonSerializer.Deserialize<ChampSelectSession>(body, Options);
            return session is null ? ChampSelectFetch.Unreachable : ChampSelectFetch.FromSession(session);
        }
        catch (JsonException ex)
        {
            _logError?.Invoke($"LCU champ-select session undecodable: {ex.Message}");
            return ChampSelectFetch.Unreachable;
        }
    }

    /// <summary>The signed-in summoner's puuid (GET /lol-summoner/v1/current-summoner); null when unknown.</summary>
    public async Task<string?> CurrentSummonerPuuidAsync(CancellationToken ct = default)
        => await ReadStringAsync("lol-summoner/v1/current-summoner", "puuid", ct).ConfigureAwait(false);

    /// <summary>The client's region (GET /riotclient/region-locale, <c>region</c>); null when unknown.</summary>
    public async Task<string?> RegionCodeAsync(CancellationToken ct = default)
        => await ReadStringAsync("riotclient/region-locale", "region", ct).ConfigureAwait(false);

    /// <summary>A summoner's Riot ID (GET /lol-summoner/v1/summoners/{id}); null unless both the
    /// game name and the tag line are present.</summary>
    public async Task<(string GameName, string TagLine)?> SummonerRiotIdBySummonerIdAsync(long summonerId, CancellationToken ct = default)
    {
        using var doc = await ReadObjectAsync($"lol-summoner/v1/summoners/{summonerId}", ct).ConfigureAwait(false);
        if (doc is null) return null;
        var name = Text(doc.RootElement, "gameName");
        var tag = Text(doc.RootElement, "tagLine");
        return name is null || tag is null ? null : (name, tag);
    }

    public void Dispose() => _http.Dispose();

    private async Task<string?> ReadStringAsync(string path, string field, CancellationToken ct)
    {
        using var doc = await ReadObjectAsync(path, ct).ConfigureAwait(false);
        return doc is null ? null : Text(doc.RootElement, field);
    }

    private async Task<JsonDocument?> ReadObjectAsync(string path, CancellationToken ct)
    {
        var reply = await GetAsync(path, ct).ConfigureAwait(false);
        if (reply is not { } r || (int)r.Status is < 200 or > 299) return null;
        try
        {
            var doc = JsonDocument.Parse(r.Body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement obj, string field) =>
        obj.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>One GET; null on a transport fault or timeout (never on an HTTP status).</summary>
    private async Task<(HttpStatusCode Status, string Body)?> GetAsync(string path, CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync(path, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (response.StatusCode, body);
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
}
