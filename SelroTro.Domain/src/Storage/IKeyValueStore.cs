namespace SelroTro.Domain.Storage;

/// <summary>
/// Platform-neutral key/value persistence; a missing value reads as null.
/// <see cref="Flush"/> writes pending changes to disk.
/// </summary>
public interface IKeyValueStore
{
    /// <summary>
    /// Every getter returns null for a missing key, so callers must tell absent apart from zero,
    /// false or empty.
    /// </summary>
    string? GetString(string key);
    void SetString(string key, string value);

    int? GetInt(string key);
    void SetInt(string key, int value);

    bool? GetBool(string key);
    void SetBool(string key, bool value);

    double? GetDouble(string key);
    void SetDouble(string key, double value);

    void Remove(string key);

    /// <summary>
    /// Setters and Remove may stay pending until Flush writes them to disk.
    /// </summary>
    void Flush();
}
