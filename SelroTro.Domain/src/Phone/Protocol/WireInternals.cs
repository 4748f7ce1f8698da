/*
 * Provides the JSON writing and reading primitives that the wire codecs use. On the write side, a
 * small tree of node classes writes compact JSON into a StringBuilder with object keys sorted
 * ordinally, so equal content gives the same bytes, and WireJson.Bytes turns the result into
 * UTF-8. On the read side, WireJson.TryParse wraps System.Text.Json and returns null on failure.
 * WireRead offers typed accessors that throw WireDecodeFailure on a wrong value kind, a missing
 * key or invalid text, and WireCodec.Body converts that failure into WireException.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// JSON node tree; object serialization sorts keys ordinally and applies the
/// escaping rules of <see cref="WireJson.WriteString"/>.
/// </summary>
internal abstract class JNode
{
    /// <summary>
    /// Appends compact JSON with no whitespace between tokens.
    /// </summary>
    internal abstract void Write(StringBuilder output);
}

internal sealed class JObject : JNode
{
    /// <summary>
    /// Ordinal sorting is by UTF-16 code unit, so "Zeta" sorts before "alpha".
    /// </summary>
    private readonly SortedDictionary<string, JNode> members = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns this so calls chain; setting an existing key replaces its earlier value.
    /// </summary>
    internal JObject Set(string key, JNode value) { members[key] = value; return this; }
    internal JObject Str(string key, string value) => Set(key, new JString(value));
    /// <summary>
    /// The Opt helpers leave the key out entirely when the value is null; use Null to write an
    /// explicit null. WireRead.Optional reads a missing key and a null key alike.
    /// </summary>
    internal JObject OptStr(string key, string? value) => value is null ? this : Str(key, value);
    internal JObject Int(string key, long value) => Set(key, new JInt(value));
    internal JObject OptInt(string key, long? value) => value is null ? this : Int(key, value.Value);
    internal JObject UInt(string key, ulong value) => Set(key, new JUInt(value));
    internal JObject Bool(string key, bool value) => Set(key, new JBool(value));
    /// <summary>
    /// Writes the camelCase case name from WireEnum and throws for values that are not defined
    /// cases.
    /// </summary>
    internal JObject Enum<T>(string key, T value) where T : struct, Enum => Str(key, WireEnum.Name(value));
    internal JObject OptEnum<T>(string key, T? value) where T : struct, Enum => value is null ? this : Enum(key, value.Value);
    internal JObject Obj(string key, JNode value) => Set(key, value);
    internal JObject OptObj(string key, JNode? value) => value is null ? this : Set(key, value);
    internal JObject Arr(string key, IEnumerable<JNode> values) => Set(key, new JArray(values));
    internal JObject Null(string key) => Set(key, JNull.Instance);

    /// <summary>
    /// A comma goes before every member except the first. Keys use the same escaping as string
    /// values.
    /// </summary>
    internal override void Write(StringBuilder output)
    {
        output.Append('{');
        var first = true;
        foreach (var (key, value) in members)
        {
            if (!first)
            {
                output.Append(',');
            }
            first = false;
            WireJson.WriteString(output, key, escapeSlash: true);
            output.Append(':');
            value.Write(output);
        }
        output.Append('}');
    }
}

internal sealed class JString : JNode
{
    public JString(string value) => Value = value;
    internal string Value { get; }
    internal override void Write(StringBuilder output) => WireJson.WriteString(output, Value, escapeSlash: true);
}

internal sealed class JInt : JNode
{
    private readonly long value;
    public JInt(long value) => this.value = value;
    /// <summary>
    /// The invariant culture keeps the output free of culture-specific signs or separators, so -5
    /// is written as "-5".
    /// </summary>
    internal override void Write(StringBuilder output) => output.Append(value.ToString(CultureInfo.InvariantCulture));
}

internal sealed class JUInt : JNode
{
    private readonly ulong value;
    public JUInt(ulong value) => this.value = value;
    /// <summary>
    /// Covers values above long.MaxValue, which JInt cannot hold; WireRead.UInt reads them back.
    /// </summary>
    internal override void Write(StringBuilder output) => output.Append(value.ToString(CultureInfo.InvariantCulture));
}

internal sealed class JBool : JNode
{
    private readonly bool value;
    public JBool(bool value) => this.value = value;
    internal override void Write(StringBuilder output) => output.Append(value ? "true" : "false");
}

internal sealed class JNull : JNode
{
    /// <summary>
    /// This single instance is shared by every explicit null.
    /// </summary>
    internal static readonly JNull Instance = new();
    internal override void Write(StringBuilder output) => output.Append("null");
}

internal sealed class JArray : JNode
{
    private readonly List<JNode> items;
    /// <summary>
    /// ToList copies the sequence at construction, so the lazy Select in Ints and Strings runs
    /// once, and later changes to the source do not show.
    /// </summary>
    public JArray(IEnumerable<JNode> items) => this.items = items.ToList();

    internal override void Write(StringBuilder output)
    {
        output.Append('[');
        for (var index = 0; index < items.Count; index++)
        {
            if (index > 0)
            {
                output.Append(',');
            }
            items[index].Write(output);
        }
        output.Append(']');
    }
}

/// <summary>
/// Thrown by WireRead for a typed read that fails; WireCodec.Body catches it and rethrows it as
/// WireException Undecodable.
/// </summary>
internal sealed class WireDecodeFailure : Exception
{
    public WireDecodeFailure(string detail) : base(detail) { }
}

internal static class WireJson
{
    /// <summary>
    /// Builds the whole JSON text in memory, then encodes it to UTF-8 in one step.
    /// </summary>
    internal static byte[] Bytes(JNode node)
    {
        var output = new StringBuilder();
        node.Write(output);
        return Encoding.UTF8.GetBytes(output.ToString());
    }

    /// <summary>
    /// Helpers that wrap a sequence of numbers or strings into a JArray node.
    /// </summary>
    internal static JArray Ints(IEnumerable<long> values) => new(values.Select(value => new JInt(value)));
    internal static JArray Strings(IEnumerable<string> values) => new(values.Select(value => new JString(value)));

    // Control characters as \u00XX, " and \ always escaped; '/' and the short
    // escapes (\n \r \t \b \f) only when escapeSlash is set; no \u007F escaping.
    internal static void WriteString(StringBuilder output, string value, bool escapeSlash = true)
    {
        // Characters at or above 0x20 that are not special are written unchanged, including
        // non-ASCII; Bytes later encodes them to UTF-8.
        output.Append('"');
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '"':
                    output.Append("\\\"");
                    break;
                case '\\':
                    output.Append("\\\\");
                    break;
                // With escapeSlash off, '/' falls to the default branch and is written raw because
                // 0x2F is not below 0x20.
                case '/' when escapeSlash:
                    output.Append("\\/");
                    break;
                case '\n' when escapeSlash:
                    output.Append("\\n");
                    break;
                case '\r' when escapeSlash:
                    output.Append("\\r");
                    break;
                case '\t' when escapeSlash:
                    output.Append("\\t");
                    break;
                case '\b' when escapeSlash:
                    output.Append("\\b");
                    break;
                case '\f' when escapeSlash:
                    output.Append("\\f");
                    break;
                default:
                    if (ch < 0x20)
                    {
                        output.Append("\\u00");
                        output.Append(((int)ch).ToString("x2", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        output.Append(ch);
                    }

                    break;
            }
        }
        output.Append('"');
    }

    /// <summary>
    /// Returns an open document that the caller must dispose, or null when the bytes are not
    /// acceptable JSON.
    /// </summary>
    internal static JsonDocument? TryParse(ReadOnlyMemory<byte> data)
    {
        try
        {
            // The other options keep their defaults, so comments and trailing commas are rejected.
            // Nesting deeper than 256 raises JsonException and also yields null.
            return JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 256 });
        }
        catch (JsonException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            // Malformed UTF-8 surfaces as an argument failure; the wire fails closed.
            return null;
        }
    }

    /// <summary>
    /// Like <see cref="TryParse"/> but also rejects documents whose property names or
    /// string tokens are not valid text.
    /// </summary>
    internal static JsonDocument? TryParseValidText(ReadOnlyMemory<byte> data)
    {
        // A document rejected for invalid text is disposed here, because the caller receives null
        // and could not release it.
        var document = TryParse(data);
        if (document is not null && !HasValidText(document.RootElement))
        {
            document.Dispose();
            return null;
        }
        return document;
    }

    /// <summary>
    /// Walks the whole tree, so the cost grows with document size. InvalidOperationException from
    /// reading any name or string value means invalid text and gives false.
    /// </summary>
    internal static bool HasValidText(JsonElement element)
    {
        try
        {
            ReadAllText(element);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recursion depth is bounded by the parse limit of 256. Only property names and string values
    /// are read; numbers, booleans and nulls are skipped.
    /// </summary>
    private static void ReadAllText(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var member in element.EnumerateObject())
                {
                    _ = member.Name;
                    ReadAllText(member.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    ReadAllText(item);
                }
                break;
            case JsonValueKind.String:
                _ = element.GetString();
                break;
        }
    }
}

/// <summary>Strict typed field reads: wrong types fail closed.</summary>
internal static class WireRead
{
    internal static JsonElement Object(JsonElement element)
        => element.ValueKind == JsonValueKind.Object ? element : throw new WireDecodeFailure("expected object");

    /// <summary>
    /// A key that is present but null counts as absent, the same rule Required and Optional use.
    /// </summary>
    internal static bool Has(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null;

    /// <summary>
    /// For example, with {"a":null}, Required(obj, "a") throws "missing a" just as if the key were
    /// absent.
    /// </summary>
    internal static JsonElement Required(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null
            ? value
            : throw new WireDecodeFailure("missing " + key);

    internal static JsonElement? Optional(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;

    /// <summary>
    /// The kind is checked first, so a number fails as "expected string" rather than converting.
    /// </summary>
    internal static string String(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new WireDecodeFailure("expected string");
        }
        try
        {
            return value.GetString()!;
        }
        catch (InvalidOperationException)
        {
            // Lone UTF-16 surrogates are invalid text after UTF-8 transcoding.
            throw new WireDecodeFailure("invalid string");
        }
    }

    /// <summary>
    /// TryGetInt64 handles plain integer tokens. Other tokens are accepted only when they are whole
    /// values within range, so 1.0 gives 1 and -2.00 gives -2, while 1.5 fails as "expected
    /// integer".
    /// </summary>
    internal static long Int(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Number)
        {
            throw new WireDecodeFailure("expected number");
        }
        if (value.TryGetInt64(out var integer))
        {
            return integer;
        }
        if (value.TryGetDecimal(out var fraction) && decimal.Truncate(fraction) == fraction
            && fraction >= long.MinValue && fraction <= long.MaxValue)
        {
            return (long)fraction;
        }
        throw new WireDecodeFailure("expected integer");
    }

    /// <summary>
    /// Same approach as Int for unsigned values: 2.0 gives 2, while -1 and any fractional value
    /// fail as "expected unsigned integer".
    /// </summary>
    internal static ulong UInt(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Number)
        {
            throw new WireDecodeFailure("expected number");
        }
        if (value.TryGetUInt64(out var integer))
        {
            return integer;
        }
        if (value.TryGetDecimal(out var fraction) && decimal.Truncate(fraction) == fraction
            && fraction >= 0 && fraction <= ulong.MaxValue)
        {
            return (ulong)fraction;
        }
        throw new WireDecodeFailure("expected unsigned integer");
    }

    /// <summary>
    /// Accepts only JSON true and false; the string "true" and the number 1 are both rejected.
    /// </summary>
    internal static bool Bool(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new WireDecodeFailure("expected bool"),
    };

    /// <summary>
    /// Parsing is case-sensitive against the camelCase names, and the failure message carries the
    /// enum type's name.
    /// </summary>
    internal static T Enum<T>(JsonElement value) where T : struct, Enum
        => WireEnum.TryParse(String(value), out T parsed) ? parsed : throw new WireDecodeFailure("unknown " + typeof(T).Name);

    /// <summary>
    /// The key-based forms compose Required or Optional with a value reader: a missing or null key
    /// fails for the required forms and gives null for the Opt forms.
    /// </summary>
    internal static string Str(JsonElement obj, string key) => String(Required(obj, key));
    /// <summary>
    /// An optional key that is present with the wrong kind still throws; it does not fall back to
    /// null.
    /// </summary>
    internal static string? OptStr(JsonElement obj, string key) => Optional(obj, key) is { } value ? String(value) : null;
    internal static long Int(JsonElement obj, string key) => Int(Required(obj, key));
    internal static long? OptInt(JsonElement obj, string key) => Optional(obj, key) is { } value ? Int(value) : null;
    internal static ulong UInt(JsonElement obj, string key) => UInt(Required(obj, key));
    internal static bool Bool(JsonElement obj, string key) => Bool(Required(obj, key));
    internal static T Enum<T>(JsonElement obj, string key) where T : struct, Enum => Enum<T>(Required(obj, key));
    internal static T? OptEnum<T>(JsonElement obj, string key) where T : struct, Enum => Optional(obj, key) is { } value ? Enum<T>(value) : null;
    /// <summary>
    /// Returns the member only when it is a JSON object; null, missing or other kinds fail.
    /// </summary>
    internal static JsonElement Obj(JsonElement obj, string key) => Object(Required(obj, key));

    internal static ProtocolList<T> List<T>(JsonElement obj, string key, Func<JsonElement, T> read)
        => List(Required(obj, key), read);

    internal static ProtocolList<T>? OptList<T>(JsonElement obj, string key, Func<JsonElement, T> read)
        => Optional(obj, key) is { } value ? List(value, read) : null;

    /// <summary>
    /// Capacity comes from the array length. An empty array gives an empty list, and any item whose
    /// read fails aborts the whole list.
    /// </summary>
    internal static ProtocolList<T> List<T>(JsonElement value, Func<JsonElement, T> read)
    {
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new WireDecodeFailure("expected array");
        }
        var items = new List<T>(value.GetArrayLength());
        foreach (var item in value.EnumerateArray())
        {
            items.Add(read(item));
        }
        return new ProtocolList<T>(items);
    }

    /// <summary>
    /// Reads a string and accepts it only when ProtocolText.TryParseUuid succeeds; otherwise it
    /// fails as "invalid UUID".
    /// </summary>
    internal static Guid Uuid(JsonElement value)
        => ProtocolText.TryParseUuid(String(value), out var parsed) ? parsed : throw new WireDecodeFailure("invalid UUID");

    internal static Guid Uuid(JsonElement obj, string key) => Uuid(Required(obj, key));

    /// <summary>
    /// Collects names with ordinal comparison, so repeated property names collapse into one entry,
    /// and names that differ only in case stay separate.
    /// </summary>
    internal static HashSet<string> Keys(JsonElement obj)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in obj.EnumerateObject())
        {
            keys.Add(property.Name);
        }
        return keys;
    }
}
