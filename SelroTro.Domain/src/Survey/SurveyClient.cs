/*
 * Talks to a fixed survey service over HTTP: one call fetches the current survey definition, the
 * other posts a user's answers. Both bound their request with a timeout and catch every exception,
 * so callers see only null for a failed fetch and nothing for a failed submit. Each submission
 * carries an install identifier kept in the shared key-value store, created on first use and
 * reused afterwards.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SelroTro.Domain.Storage;

namespace SelroTro.Domain.Survey;

/// <summary>
/// Network client for fetch + submit. The endpoints are hardcoded.
/// </summary>
public sealed class SurveyClient
{
    private const string InstallIdKey = "usagePing.installID";

    private readonly IKeyValueStore _store;
    private readonly string _appVersion;
    private readonly HttpClient _http;

    private static readonly Uri GetEndpoint = new("https://survey-host.example/api/survey");
    private static readonly Uri PostEndpoint = new("https://survey-host.example/api/survey-response");

    public SurveyClient(IKeyValueStore store, string appVersion = "dev", HttpClient? httpClient = null)
    {
        _store = store;
        _appVersion = appVersion;
        // Without an injected client, each instance creates its own HttpClient.
        _http = httpClient ?? new HttpClient();
    }

    /// <summary>Reuse UsageReporter's install ID verbatim so there's one id per install, not two.</summary>
    private string InstallId
    {
        get
        {
            // Checking the store first keeps the id stable for as long as the store keeps its
            // value; with the in-memory store, that lasts only as long as the store instance.
            if (_store.GetString(InstallIdKey) is { } existing) return existing;
            var fresh = Guid.NewGuid().ToString();
            _store.SetString(InstallIdKey, fresh);
            return fresh;
        }
    }

    public async Task<SurveyConfig?> FetchCurrentSurveyAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, GetEndpoint);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
            // Any non-2xx status, for example 404 or 503, yields null without reading the body.
            if ((int)response.StatusCode is < 200 or >= 300) return null;
            var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // Case-insensitive matching lets camelCase JSON names such as surveyId bind to
            // SurveyConfig. A body that is literally null also yields null, and malformed JSON
            // throws and is caught below.
            return await JsonSerializer.DeserializeAsync<SurveyConfig>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                .ConfigureAwait(false);
        }
        catch
        {
            // The timeout cancellation, network failures and JSON errors all end here alike.
            return null;
        }
    }

    public async Task SubmitResponseAsync(string surveyId, IReadOnlyList<string> features, string priceTier)
    {
        // No naming policy is set, so these anonymous-type property names become the JSON field
        // names exactly as written.
        var payload = new
        {
            surveyId,
            features,
            priceTier,
            appVersion = _appVersion,
            platform = "windows",
            installId = InstallId,
        };
        var json = JsonSerializer.Serialize(payload);

        using var request = new HttpRequestMessage(HttpMethod.Post, PostEndpoint)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        try
        {
            // The submit timeout is longer than the fetch timeout: 15 seconds against 10.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
            _ = response; // status/body deliberately ignored
        }
        catch
        {
            // never surfaced to the user
        }
    }
}
