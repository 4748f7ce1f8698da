/*
 * Keeps values in a process-local dictionary of boxed objects, so a key holds whichever type was
 * last set under it and everything is lost with the instance. Typed getters return null when the
 * key is absent or holds an incompatible type. Numbers convert between int and double only where
 * no information is lost.
 */
namespace SelroTro.Domain.Storage;

/// <summary>Non-persistent store for tests and headless callers.</summary>
public sealed class InMemoryKeyValueStore : IKeyValueStore
{
    private readonly Dictionary<string, object> _values = new();

    public string? GetString(string key) => _values.TryGetValue(key, out var value) ? value as string : null;

    public void SetString(string key, string value) => _values[key] = value;

    /// <summary>
    /// A double counts as an int only if it is whole and in range: 4.0 yields 4, while 4.5 or 3e10
    /// yield null.
    /// </summary>
    public int? GetInt(string key) => _values.TryGetValue(key, out var value) switch
    {
        true when value is int i => i,
        true when value is double d && double.IsInteger(d) && d >= int.MinValue && d <= int.MaxValue => (int)d,
        _ => null,
    };

    public void SetInt(string key, int value) => _values[key] = value;

    public bool? GetBool(string key) => _values.TryGetValue(key, out var value) && value is bool b ? b : null;

    public void SetBool(string key, bool value) => _values[key] = value;

    public double? GetDouble(string key) => _values.TryGetValue(key, out var value) switch
    {
        true when value is double d => d,
        true when value is int i => i,
        _ => null,
    };

    public void SetDouble(string key, double value) => _values[key] = value;

    public void Remove(string key) => _values.Remove(key);

    public void Flush() { /* nothing to persist */ }
}
