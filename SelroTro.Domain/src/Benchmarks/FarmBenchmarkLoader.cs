using System.Text.Json;

namespace SelroTro.Domain.Benchmarks;

/// <summary>
/// Loads the embedded <c>farm-benchmark.json</c>. Every failure mode - no embedded resource, an
/// unreadable or undecodable one - decays to <see cref="FarmBenchmark.Empty"/>.
/// </summary>
public sealed class FarmBenchmarkLoader {
    private const string ResourceFileName = "farm-benchmark.json";

    public FarmBenchmark Load() {
        try {
            var assembly = typeof(FarmBenchmarkLoader).Assembly;
            // Manifest names carry a namespace prefix, so the match is on the suffix; the first
            // match wins.
            var resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(ResourceFileName, StringComparison.Ordinal));
            if (resource is null) return FarmBenchmark.Empty;
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream is null) return FarmBenchmark.Empty;
            // Case-insensitive names let camelCase JSON keys bind to the constructor parameters.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<FarmBenchmark>(stream, options) ?? FarmBenchmark.Empty;
        } catch (Exception) {
            return FarmBenchmark.Empty;
        }
    }
}
