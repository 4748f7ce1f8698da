/*
 * Persists a flat key-to-value map as an indented JSON object in a single file. The constructor
 * loads the whole file into memory once, and getters read only that map. Every Set and every
 * Remove that finds its key rewrites the entire file immediately, so Flush is needed only to force
 * a rewrite. A missing file, or content that fails to parse as a JSON object, starts as an empty
 * map. A value read with the wrong getter returns null rather than throwing.
 */
using System.Text.Json;

namespace SelroTro.Domain.Storage;

/// <summary>
/// JSON file implementation of <see cref="IKeyValueStore"/>.
/// </summary>
public sealed class JsonFileKeyValueStore : IKeyValueStore
{
    // _sync makes the whole read-modify-write-flush atomic within this instance; the temp-file + Replace
    // write makes the flush itself crash-safe so a torn JSON file can't end up on disk.
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string _path;
    /// <summary>
    /// Values stay as JsonElement, so typed getters must check ValueKind before converting.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _values;
    private readonly object _sync = new();

    public JsonFileKeyValueStore(string path)
    {
        _path = path;
        _values = Load(path);
    }

    private static Dictionary<string, JsonElement> Load(string path)
    {
        if (!File.Exists(path)) return new();
        try
        {
            // A file holding only a JSON null deserializes to null, hence the fallback. Any other
            // non-object content throws JsonException and also yields an empty map, which the next
            // write then overwrites.
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path), SerializerOptions)
                   ?? new Dictionary<string, JsonElement>();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public string? GetString(string key) { lock (_sync) { return _values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null; } }

    public void SetString(string key, string value) => Set(key, value);

    /// <summary>
    /// TryGetInt32 fails for fractional or out-of-range numbers such as 2.5 or 3000000000, so those
    /// read as null instead of being truncated.
    /// </summary>
    public int? GetInt(string key) { lock (_sync) { return _values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i) ? i : null; } }

    public void SetInt(string key, int value) => Set(key, value);

    public bool? GetBool(string key)
    {
        lock (_sync)
        {
            return _values.TryGetValue(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : null;
        }
    }

    public void SetBool(string key, bool value) => Set(key, value);

    public double? GetDouble(string key)
    {
        lock (_sync)
        {
            return _values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d)
                ? d
                : null;
        }
    }

    public void SetDouble(string key, double value) => Set(key, value);

    /// <summary>
    /// Removing an absent key skips the file write.
    /// </summary>
    public void Remove(string key) { lock (_sync) { if (_values.Remove(key)) FlushLocked(); } }

    private void Set<T>(string key, T value)
    {
        lock (_sync)
        {
            // Converting to JsonElement at once means stored values have the same form Load would
            // produce from the file.
            _values[key] = JsonSerializer.SerializeToElement(value, SerializerOptions);
            FlushLocked();
        }
    }

    public void Flush() { lock (_sync) FlushLocked(); }

    private void FlushLocked()
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // A unique temp name beside the target keeps the later Replace or Move within the same
        // directory and avoids clashes between instances sharing a path.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(_values, SerializerOptions));
        // File.Replace needs an existing destination, so the first write falls back to Move with
        // overwrite.
        if (File.Exists(_path)) File.Replace(temporary, _path, null);
        else File.Move(temporary, _path, true);
    }
}
