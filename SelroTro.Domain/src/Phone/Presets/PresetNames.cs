/*
 * Builds preset names that don't clash, ignoring case, with names already taken. Unique tries the
 * sanitized base name, then numbered versions, trimmed by Prefix to fit the schema's grapheme and
 * UTF-8 byte limits.
 */
using System.Text;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Presets;

public static class PresetNames
{
    /// <summary>
    /// Normalizes again after lowercasing, so keys compare in composed form.
    /// </summary>
    public static string Key(string name) => name.Normalize(NormalizationForm.FormC).ToLowerInvariant().Normalize(NormalizationForm.FormC);

    public static string Unique(string baseName, IEnumerable<string> taken)
    {
        var existing = taken.Select(Key).ToHashSet(StringComparer.Ordinal);
        var clean = PresetSchema.SanitizedName(baseName);
        // Tries up to Count+1 candidates, such as "Lead", "Lead 2", "Lead 3".
        for (var index = 1; index <= existing.Count + 1; index++)
        {
            var suffix = index == 1 ? string.Empty : " " + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The suffix is ASCII, so its length counts as both graphemes and bytes to reserve.
            var prefix = Prefix(clean, PresetSchema.MaxNameLength - suffix.Length, PresetSchema.MaxNameUtf8Bytes - suffix.Length);
            var candidate = PresetSchema.SanitizedName((prefix.Length == 0 ? "Preset" : prefix) + suffix);
            if (!existing.Contains(Key(candidate))) return candidate;
        }
        // Falls back to the first eight characters of a new UUID string.
        return ProtocolText.NewUuidString()[..8];
    }

    internal static string Prefix(string text, int maxGraphemes, int maxUtf8Bytes)
    {
        var output = new StringBuilder();
        var graphemeCount = 0;
        var bytes = 0;
        foreach (var grapheme in ProtocolText.Graphemes(text))
        {
            var length = Encoding.UTF8.GetByteCount(grapheme);
            // Stops at the first grapheme that would pass either limit, so a grapheme is never
            // split.
            if (graphemeCount + 1 > maxGraphemes || bytes + length > maxUtf8Bytes) break;
            _ = output.Append(grapheme);
            graphemeCount++;
            bytes += length;
        }
        return output.ToString();
    }
}
