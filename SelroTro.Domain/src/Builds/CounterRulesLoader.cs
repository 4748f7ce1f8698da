using System.Text.Json;

namespace SelroTro.Domain.Builds;

/// <summary>
/// Loads the bundled seed (<c>counter-rules.json</c>, compiled in as an embedded resource)
/// into <see cref="CounterRules"/>. A missing or malformed resource degrades to
/// <see cref="CounterRules.Empty"/> — never fatal.
/// </summary>
public sealed class CounterRulesLoader
{
    public CounterRules Load()
    {
        // Every failure mode (missing resource, decode error) degrades to Empty, never fatal.
        try
        {
            var assembly = typeof(CounterRulesLoader).Assembly;
            // The seed is matched by name suffix because manifest names carry a namespace prefix;
            // with several matches the first listed one wins.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(ResourceFileName, StringComparison.Ordinal));
            if (resourceName is null)
            {
                return CounterRules.Empty; // resource not compiled in — fallback.
            }

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                return CounterRules.Empty;
            }

            // Case-insensitive names let camelCase JSON keys bind to PascalCase properties.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A JSON literal null deserializes to null, so it also falls back to Empty.
            return JsonSerializer.Deserialize<CounterRules>(stream, options) ?? CounterRules.Empty;
        }
        catch (Exception)
        {
            return CounterRules.Empty;
        }
    }

    private const string ResourceFileName = "counter-rules.json";
}
