/*
 * Reads and writes small JSON bodies under strict rules. TryParseObject accepts only one top-level
 * object, nested at most 16 levels, with no repeated names at any level, and returns a detached
 * copy or null. The getters then pull typed values from it; on failure they return false and leave
 * the output empty, zero or false. SortedStringObject builds a compact object from string pairs
 * whose bytes do not depend on the order the pairs were passed in.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SelroTro.Domain.Account;

internal static class RcJson
{
    static readonly JsonDocumentOptions Options = new()
    {
        MaxDepth = 16
    };

    public static JsonElement? TryParseObject(ReadOnlySpan<byte> utf8)
    {
        // Empty input gives null directly rather than going through a JsonException.
        if (utf8.IsEmpty) return null;
        Utf8JsonReader reader = new(utf8, new JsonReaderOptions { MaxDepth = Options.MaxDepth });
        try
        {
            using JsonDocument document = JsonDocument.ParseValue(ref reader);
            // Content after the first value makes the result null, either through this check or
            // through the JsonException catch below.
            if (reader.Read())
                return null; // trailing byte
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || HasDuplicateKeys(root))
                return null;
            // Clone detaches the element from the document that the using disposes on return, so
            // the caller can still read the returned value.
            return root.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static bool HasDuplicateKeys(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                {
                    // Names are compared ordinally, so "id" and "Id" are different, while
                    // {"a":1,"a":2} returns true.
                    HashSet<string> seen = new(StringComparer.Ordinal);
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        if (!seen.Add(property.Name)) return true;
                        // Recursing here also catches repeated names in nested objects and in
                        // objects inside arrays.
                        if (HasDuplicateKeys(property.Value)) return true;
                    }
                    return false;
                }
            case JsonValueKind.Array:
                {
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        if (HasDuplicateKeys(item)) return true;
                    }
                    return false;
                }
            default:
                return false;
        }
    }

    public static bool TryGetString(JsonElement obj, string key, out string value)
    {
        value = "";
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(key, out JsonElement property))
            return false;
        // A JSON null or a number is not a string, so this returns false and value stays "".
        if (property.ValueKind != JsonValueKind.String) return false;
        value = property.GetString() ?? "";
        return true;
    }

    // Integers only. A JSON string, float, boolean, or null is not a count.
    public static bool TryGetStrictInt64(JsonElement element, out long value)
    {
        value = 0;
        if (element.ValueKind != JsonValueKind.Number) return false;
        string raw = element.GetRawText();
        // Only digits and a single leading minus pass, so 1.0 fails on '.' and 1e3 fails on 'e'
        // before any conversion.
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c is >= '0' and <= '9') continue;
            if (c == '-' && i == 0 && raw.Length > 1) continue;
            return false;
        }
        // Digits alone can still be out of range: 9223372036854775808 fails here.
        return element.TryGetInt64(out value);
    }

    public static bool TryGetStrictInt(JsonElement element, out int value)
    {
        value = 0;
        // 2147483648 passes the Int64 step but fails this range check.
        if (!TryGetStrictInt64(element, out long wide) || wide is < int.MinValue or > int.MaxValue)
            return false;
        value = (int)wide;
        return true;
    }

    public static bool TryGetStrictInt(JsonElement obj, string key, out int value)
    {
        value = 0;
        return obj.ValueKind == JsonValueKind.Object
            && obj.TryGetProperty(key, out JsonElement property)
            && TryGetStrictInt(property, out value);
    }

    public static bool TryGetBool(JsonElement element, out bool value)
    {
        // Any kind other than True or False sets value to false and returns false.
        value = element.ValueKind == JsonValueKind.True;
        return element.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }

    // A response must carry EXACTLY its declared keys, no more and no fewer.
    public static bool HasExactKeys(JsonElement obj, IReadOnlyCollection<string> keys)
    {
        if (obj.ValueKind != JsonValueKind.Object) return false;
        int count = 0;
        foreach (JsonProperty property in obj.EnumerateObject())
        {
            count++;
            if (!keys.Contains(property.Name)) return false;
        }
        // Every name already passed Contains, so an equal count means no listed key is missing,
        // given distinct names as TryParseObject ensures.
        return count == keys.Count;
    }

    // Compact object: members in ordinal key order, no whitespace, relaxed escaping.
    // Keys and values must already be strings.
    public static byte[] SortedStringObject(params (string Key, string Value)[] pairs)
    {
        (string Key, string Value)[] ordered = pairs.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray();
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false
        });
        writer.WriteStartObject();
        // Ordinal ordering means the same pairs always give the same bytes, whatever order they
        // came in.
        foreach ((string key, string value) in ordered)
        {
            writer.WriteString(key, value);
        }
        writer.WriteEndObject();
        // Flush moves the writer's buffered bytes into the stream; without it ToArray could return
        // a partial object.
        writer.Flush();
        return stream.ToArray();
    }
}
