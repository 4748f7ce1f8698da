using System.Reflection;
using System.Text.Json;

namespace SelroTro.Domain.Synergy;

/// <summary>
/// One bot-lane pairing: the ADC and support Data Dragon ids, a 0–10 score, and the source
/// channels that make the pair work (stable ids such as <c>setup_payoff</c>).
/// </summary>
public sealed record SynergyDuo(string Adc, string Support, double Score, IReadOnlyList<string> Channels)
{
    /// <summary>The channel ids as the words the UI shows, e.g. "setup payoff".</summary>
    public IReadOnlyList<string> ReadableChannels => Channels.Select(c => c.Replace('_', ' ')).ToList();
}

/// <summary>Bot-lane duo synergies, looked up ADC first, support second.</summary>
public sealed class SynergyCatalog
{
    private readonly Dictionary<(string Adc, string Support), SynergyDuo> _duos;

    public SynergyCatalog(IEnumerable<SynergyDuo> duos)
    {
        _duos = new Dictionary<(string, string), SynergyDuo>();
        // A repeated pair keeps its first entry.
        foreach (var duo in duos)
            _duos.TryAdd((duo.Adc, duo.Support), duo);
    }

    /// <summary>No duos: every lookup misses.</summary>
    public static readonly SynergyCatalog Empty = new([]);

    /// <summary>The pair's synergy, or null when the catalog does not rate it.</summary>
    public SynergyDuo? Duo(string adcChampionId, string supportChampionId) =>
        _duos.TryGetValue((adcChampionId, supportChampionId), out var duo) ? duo : null;
}

/// <summary>
/// Loads the bundled <c>synergy-catalog.json</c> (an embedded resource:
/// <c>{"duos":[{"adc","support","score","channels":[...]}]}</c>). A missing or malformed
/// resource degrades to <see cref="SynergyCatalog.Empty"/>, never fatal.
/// </summary>
public sealed class SynergyCatalogLoader
{
    private const string ResourceFileName = "synergy-catalog.json";

    public SynergyCatalog Load()
    {
        try
        {
            var assembly = typeof(SynergyCatalogLoader).Assembly;
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(ResourceFileName, StringComparison.Ordinal));
            if (resourceName is null) return SynergyCatalog.Empty;
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null) return SynergyCatalog.Empty;
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var file = JsonSerializer.Deserialize<SynergyFile>(stream, options);
            if (file?.Duos is null) return SynergyCatalog.Empty;
            return new SynergyCatalog(file.Duos
                .Where(d => !string.IsNullOrEmpty(d.Adc) && !string.IsNullOrEmpty(d.Support))
                .Select(d => new SynergyDuo(d.Adc!, d.Support!, d.Score, d.Channels ?? [])));
        }
        catch (Exception)
        {
            return SynergyCatalog.Empty;
        }
    }

    private sealed record SynergyFile(IReadOnlyList<DuoEntry>? Duos);

    private sealed record DuoEntry(string? Adc, string? Support, double Score, IReadOnlyList<string>? Channels);
}
