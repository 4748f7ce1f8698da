namespace SelroTro.Domain.PublicActions;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Strict readers over League client JSON: a value of the wrong JSON kind reads as null, never as
/// a default, and a list with one bad element reads as null as a whole.
/// </summary>
internal static class LcuJson
{
    /// <summary>The parsed body, or null when it is empty or not JSON.</summary>
    public static JsonNode? Parse(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try { return JsonNode.Parse(body); }
        catch (JsonException) { return null; }
    }

    public static string? AsString(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>An integral JSON number that fits an int; 1.5 or "1" read as null.</summary>
    public static int? AsInt(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<int>(out var i) ? i
        : node is JsonValue d && d.GetValueKind() == JsonValueKind.Number && d.TryGetValue<double>(out var x)
          && x == Math.Floor(x) && x is >= int.MinValue and <= int.MaxValue ? (int)x
        : null;

    public static bool? AsBool(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : null;

    public static IReadOnlyList<int>? AsInts(JsonNode? node)
    {
        if (node is not JsonArray array) return null;
        var result = new List<int>(array.Count);
        foreach (var element in array)
        {
            if (AsInt(element) is not { } i) return null;
            result.Add(i);
        }
        return result;
    }

    public static IReadOnlyList<JsonObject>? AsObjects(JsonNode? node)
    {
        if (node is not JsonArray array) return null;
        var result = new List<JsonObject>(array.Count);
        foreach (var element in array)
        {
            if (element is not JsonObject o) return null;
            result.Add(o);
        }
        return result;
    }
}
