/*
 * Builds one ChampSelectSession.Cell by parsing the current JSON value into a JsonDocument and
 * reading each field through linear-scan helpers. A field that is missing or has the wrong kind
 * comes back null, and cellId and championId then become zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelroTro.Domain.League;

/// <summary>
/// Decodes a champ-select cell defensively. Property names are matched case-insensitively and
/// read only when they have the expected JSON kind. The pick intent comes from
/// <c>championPickIntent</c>, falling back to <c>championPickIntentId</c>. A non-positive
/// intent is treated as no intent.
/// </summary>
internal sealed class CellConverter : JsonConverter<ChampSelectSession.Cell>
{
    public override ChampSelectSession.Cell Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Disposed when Read returns; only ints and a string escape it, so the cell holds no
        // reference to the parsed buffer.
        using var doc = JsonDocument.ParseValue(ref reader);
        JsonElement root = doc.RootElement;

        int cellId     = ReadInt(root, "cellId") ?? default;
        int championId = ReadInt(root, "championId") ?? default;
        string? pos    = ReadString(root, "assignedPosition");

        int? intent = ReadInt(root, "championPickIntent");
        // Example: championPickIntent 0 with championPickIntentId 157 yields 157; both missing
        // stays null.
        if (intent is null or <= 0)
            intent = ReadInt(root, "championPickIntentId");
        // Catches a non-positive fallback value, such as both fields being 0, so callers never see
        // zero or negative intents.
        if (intent is <= 0)
            intent = null;

        return new ChampSelectSession.Cell(cellId, championId, intent, pos);
    }

    public override void Write(Utf8JsonWriter writer, ChampSelectSession.Cell value, JsonSerializerOptions options)
        => throw new NotSupportedException("ChampSelectSession.Cell is decode-only (no LCU write path in this app).");

    private static int? ReadInt(JsonElement root, string propertyName)
    {
        // The first case-insensitive name match wins and later duplicates are ignored; fractional
        // or out-of-range numbers fail TryGetInt32 and give null.
        foreach (var prop in root.EnumerateObject())
            if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                return prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var value)
                    ? value
                    : null;

        return null;
    }

    private static string? ReadString(JsonElement root, string propertyName)
    {
        foreach (var prop in root.EnumerateObject())
            if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                return prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : null;

        return null;
    }
}
