using System.Net.Http.Json;

using SelroTro.Domain.Telemetry;

namespace SelroTro.Domain.Builds;

/// <summary>
/// Fetches + picks the current Data Dragon version — the first entry in
/// <c>https://ddragon.leagueoflegends.com/api/versions.json</c> (a JSON array of version strings,
/// ordered newest-first). A CDN/DNS failure or an empty array is <c>throw</c>n; callers are
/// expected to catch it and fall back to a pinned version.
/// </summary>
public static class DDragonVersion
{
    public const string VersionsUrl = "https://ddragon.leagueoflegends.com/api/versions.json";

    public static async Task<string> FetchLatestAsync(HttpClient client, CancellationToken ct = default)
    {
        try
        {
            // ConfigureAwait(false) keeps the continuation off any captured context, so a caller
            // blocking on the task does not deadlock.
            using var response = await client.GetAsync(VersionsUrl, ct).ConfigureAwait(false);
            // A non-success status throws here and is reported through the catch below like a
            // transport failure.
            response.EnsureSuccessStatusCode();
            var versions = await response.Content.ReadFromJsonAsync<List<string>>(ct).ConfigureAwait(false);
            if (versions is null || versions.Count == 0)
            {
                throw new InvalidOperationException("Data Dragon versions.json returned no versions");
            }

            UsageTelemetryHooks.Source(TelemetrySource.Ddragon, TelemetryOutcome.Ok);
            // Example: ["15.1.1", "14.24.1"] yields "15.1.1".
            return versions[0]; // already sorted newest-first by Data Dragon.
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            UsageTelemetryHooks.Source(TelemetrySource.Ddragon, UsageTelemetryHooks.Classify(ex));
            throw;
        }
    }
}
