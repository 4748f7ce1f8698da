using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace SelroTro.Domain.Meta;

public static class MetaManifestService
{
    // The hosted tier-list document.
    public const string ManifestUrl = "https://meta-host.example/tier-meta.json";

    // Injectable transport; `LiveTransport` is the production one.
    public delegate Task<HttpResponseMessage> Transport(HttpRequestMessage request);

    private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

    public static readonly Transport LiveTransport = request => SharedHttpClient.SendAsync(request);

    public static async Task<MetaManifest?> FetchAsync(Transport? transport = null)
    {
        transport ??= LiveTransport;

        // The document is overwritten in place, so a fresh `cb` query per
        // request keeps HTTP caches from replaying an old copy.
        var url = new UriBuilder(ManifestUrl)
        {
            Query = "cb=" + Uri.EscapeDataString(Guid.NewGuid().ToString()),
        };
        using var request = new HttpRequestMessage(HttpMethod.Get, url.Uri);

        try
        {
            // The response is not disposed here; the stream is consumed before returning.
            var response = await transport(request).ConfigureAwait(false);
            // Any status other than 200, including other 2xx, is treated as no manifest.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }

            var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // Case-insensitive on purpose: the JSON says
            // `patchSummaryImageURL`, which has to bind regardless of case.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return await JsonSerializer
                .DeserializeAsync<MetaManifest>(stream, options)
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }
}
