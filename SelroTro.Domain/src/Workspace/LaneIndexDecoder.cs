using System.Text.Json;
using SelroTro.Domain.Builds;

namespace SelroTro.Domain.Workspace;

/// <summary>
/// Decodes <c>lol_list_lane_meta_champions</c>' JSON — with module-DSL output as an older shape.
/// Malformed, mixed, or duplicate-champion payloads are rejected whole, so a partial index is never published.
/// </summary>
public static class LaneIndexDecoder
{
    private static readonly HashSet<string> LaneNames = LanePositionExtensions.All.Select(l => l.RawValue()).ToHashSet();

    /// <summary>
    /// One field path per lane, each narrowed to the champion name and its role rate.
    /// </summary>
    public static IReadOnlyList<string> RequestFields { get; } = LanePositionExtensions.All
        .Select(l => $"data.positions.{l.RawValue()}[].{{champion,role_rate}}")
        .ToList();

    public sealed record Row(LanePosition Lane, string Name, double? RoleRate);

    public enum Failure { Unrecognized, Empty }

    public readonly record struct DecodeResult(IReadOnlyList<Row>? Rows, Failure? Error);

    public static DecodeResult Rows(string text)
    {
        // JSON is tried first; the DSL reader runs only when the text isn't a JSON object with
        // exactly the five lane lists.
        var rows = JsonRows(text) ?? DslRows(text);
        if (rows is null)
        {
            return new(null, Failure.Unrecognized);
        }

        // A well-formed answer with no champion in any lane is reported as Empty, apart from text
        // neither reader accepts.
        return rows.Count == 0 ? new(null, Failure.Empty) : new(rows, null);
    }

    /// <summary>
    /// Turns rows into an index. A champion may hold several lanes, but never the same lane twice.
    /// Names that match no champion are collected, not rejected.
    /// </summary>
    public static LaneIndex Index(IEnumerable<Row> rows, ChampionCatalog catalog, DateTimeOffset fetchedAt)
    {
        var byName = new Dictionary<string, string>();
        foreach (var champion in BrowserChampion.List(catalog))
        {
            // Names and aliases share one lookup, so when two champions normalize to the same key
            // the later one in the list wins.
            byName[ChampionBrowserFilter.Normalized(champion.Name)] = champion.Id;
            if (champion.Alias.Length > 0)
            {
                byName[ChampionBrowserFilter.Normalized(champion.Alias)] = champion.Id;
            }
        }

        var lanesById = new Dictionary<string, List<LaneListing>>();
        var unresolved = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (!byName.TryGetValue(ChampionBrowserFilter.Normalized(row.Name), out var id))
            {
                // The original spelling is kept, so review sees what the service sent; the ordinal
                // set drops exact repeats and sorts the list.
                unresolved.Add(row.Name);
                continue;
            }

            if (!lanesById.TryGetValue(id, out var lanes))
            {
                lanesById[id] = lanes = [];
            }

            // A repeated lane for the same champion keeps its first role rate; later rows for that
            // lane are ignored.
            if (!lanes.Any(l => l.Lane == row.Lane))
            {
                lanes.Add(new LaneListing(row.Lane, row.RoleRate));
            }
        }

        return new LaneIndex(
            catalog.Patch,
            fetchedAt,
            lanesById.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<LaneListing>)kv.Value),
            unresolved.ToList());
    }

    /// <summary>A finite probability in [0, 1]. Anything else means unverified data, so the row is dropped.</summary>
    private static double? ValidRate(double v) => double.IsFinite(v) && v is >= 0.0 and <= 1.0 ? v : null;

    /// <summary>Placeholder tokens for an absent value in the module DSL, distinct from a name literally "null".</summary>
    private static bool IsNullToken(string s) => s is "null" or "None" or "nil";

    // --- Current output: JSON. Each lane's rows carry `champion` at the top level. ---

    internal static List<Row>? JsonRows(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Rows may sit under a `data` object or directly at the root; a `data` that is not an
            // object is ignored, not rejected.
            var data = root.TryGetProperty("data", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object
                ? wrapped
                : root;
            if (!data.TryGetProperty("positions", out var positions) || positions.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Exactly the five lanes. A sixth key, or a missing one, is unverified data.
            var keys = positions.EnumerateObject().Select(p => p.Name).ToList();
            // The count check also catches a repeated lane key, which SetEquals alone would let
            // through.
            if (keys.Count != LaneNames.Count || !LaneNames.SetEquals(keys))
            {
                return null;
            }

            var rows = new List<Row>();
            foreach (var position in LanePositionExtensions.All)
            {
                var list = positions.GetProperty(position.RawValue());
                if (list.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }

                var seen = new HashSet<string>();
                foreach (var entry in list.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object ||
                        !entry.TryGetProperty("champion", out var nameElement) ||
                        nameElement.ValueKind != JsonValueKind.String)
                    {
                        return null;
                    }

                    // Names are trimmed before the empty check, so an all-whitespace name counts
                    // as empty.
                    var name = nameElement.GetString()!.Trim();
                    // Duplicates are judged after normalization, so two spellings of one champion
                    // in a lane reject the whole answer.
                    if (name.Length == 0 || !seen.Add(ChampionBrowserFilter.Normalized(name)))
                    {
                        return null;
                    }

                    double? roleRate = null;
                    // A missing or JSON-null role_rate means absent; only a present value must
                    // read as a rate.
                    if (entry.TryGetProperty("role_rate", out var rateElement) && rateElement.ValueKind != JsonValueKind.Null)
                    {
                        // A present but unreadable rate fails closed, like every other malformed value here.
                        if (rateElement.ValueKind != JsonValueKind.Number || !rateElement.TryGetDouble(out var d))
                        {
                            return null;
                        }

                        roleRate = ValidRate(d);
                        if (roleRate is null)
                        {
                            return null;
                        }
                    }

                    rows.Add(new Row(position, name, roleRate));
                }
            }

            return rows;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // --- Older output: module DSL. ---

    internal static List<Row>? DslRows(string text)
    {
        // Schemas are named in `class Name: field, field,` declarations — matching field
        // names positionally is unsound, since two schemas can share a layout.
        var declarations = ClassDeclarations(text);
        if (declarations is null || !declarations.TryGetValue("Positions", out var laneFields))
        {
            return null;
        }

        // Exactly the five lanes, in any order. A sixth, or a missing one, is unverified data.
        if (laneFields.Count != LanePositionExtensions.All.Count ||
            !LaneNames.SetEquals(laneFields.Select(f => f.ToLowerInvariant())))
        {
            return null;
        }

        // Positional construction carries no field names, so match values to lanes by name.
        var values = ConstructorArguments("Positions", text);
        if (values is null || values.Count != laneFields.Count)
        {
            return null;
        }

        var rows = new List<Row>();
        for (var i = 0; i < laneFields.Count; i++)
        {
            // Declared field names are compared lower-cased, so `Top` and `top` name the same
            // lane.
            var lane = LanePositionExtensions.All.First(l => l.RawValue() == laneFields[i].ToLowerInvariant());
            var raw = values[i].Trim();
            // Each lane value must be a bracketed list; anything else, even a bare null token,
            // rejects the text.
            if (raw.Length < 2 || raw[0] != '[' || raw[^1] != ']')
            {
                return null;
            }

            var elements = SplitTopLevel(raw[1..^1]);
            if (elements is null)
            {
                return null;
            }

            var seen = new HashSet<string>();
            // Blank elements are skipped, so a trailing comma such as `[A(...), ]` is allowed.
            foreach (var element in elements.Where(e => e.Trim().Length > 0))
            {
                var row = DslRow(element.Trim(), lane, declarations);
                if (row is null || !seen.Add(ChampionBrowserFilter.Normalized(row.Name)))
                {
                    return null;
                }

                rows.Add(row);
            }
        }

        return rows;
    }

    private static Row? DslRow(string element, LanePosition lane, Dictionary<string, List<string>> declarations)
    {
        var open = element.IndexOf('(');
        if (open < 0 || element[^1] != ')')
        {
            return null;
        }

        var args = SplitTopLevel(element[(open + 1)..^1]);
        if (args is null)
        {
            return null;
        }

        var typeName = element[..open].Trim();
        // The argument count must equal the declared field count; the element's type must be
        // declared in the text itself.
        if (typeName.Length == 0 || !declarations.TryGetValue(typeName, out var fields) || fields.Count != args.Count)
        {
            return null;
        }

        // Field names are matched case-sensitively here, unlike lane names.
        var championIndex = fields.IndexOf("champion");
        if (championIndex < 0)
        {
            return null;
        }

        var name = Unquote(args[championIndex].Trim());
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // role_rate is optional, but a present value must read as a real rate. A null token
        // means absent; anything unparseable or outside [0, 1] fails closed.
        double? roleRate = null;
        var rateIndex = fields.IndexOf("role_rate");
        if (rateIndex >= 0)
        {
            var token = args[rateIndex].Trim();
            if (!IsNullToken(token))
            {
                // Invariant culture keeps `0.5` readable whatever the machine's locale;
                // NumberStyles.Float also accepts exponents like `5e-1`.
                if (!double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
                {
                    return null;
                }

                roleRate = ValidRate(d);
                if (roleRate is null)
                {
                    return null;
                }
            }
        }

        return new Row(lane, name, roleRate);
    }

    /// <summary>Schema declarations: <c>class Name: field, field,</c>. The first declaration of a name wins. Null if a declaration has an empty or repeated field.</summary>
    private static Dictionary<string, List<string>>? ClassDeclarations(string text)
    {
        // Multiline anchors make each declaration a whole line; `$` matches before `\n`, so a `\r`
        // from CRLF text is trimmed below.
        var rx = new System.Text.RegularExpressions.Regex(@"^class ([A-Za-z0-9_]+): *(.+)$", System.Text.RegularExpressions.RegexOptions.Multiline);
        var result = new Dictionary<string, List<string>>();
        foreach (System.Text.RegularExpressions.Match match in rx.Matches(text))
        {
            var name = match.Groups[1].Value;
            // A repeated declaration is skipped without being checked, even if its fields are
            // malformed.
            if (result.ContainsKey(name))
            {
                continue;
            }

            // A trailing comma, as in `class A: x, y,`, yields an empty last field, which is
            // dropped.
            var fields = match.Groups[2].Value.TrimEnd('\r').Split(',').Select(f => f.Trim()).ToList();
            if (fields.Count > 1 && fields[^1].Length == 0)
            {
                fields.RemoveAt(fields.Count - 1);
            }
            // An empty field name means the declaration was malformed.
            if (fields.Contains("") || fields.Distinct().Count() != fields.Count)
            {
                return null;
            }

            result[name] = fields;
        }

        return result;
    }

    /// <summary>Argument strings of the first <c>name(...)</c> constructor, quote-aware. Null if absent or unbalanced.</summary>
    private static List<string>? ConstructorArguments(string name, string text)
    {
        // The lookbehind keeps a longer identifier ending in the name, such as `MyPositions(`,
        // from matching; only the first match is read.
        var rx = new System.Text.RegularExpressions.Regex(@"(?<![A-Za-z0-9_])" + System.Text.RegularExpressions.Regex.Escape(name) + @"\(");
        var match = rx.Match(text);
        if (!match.Success)
        {
            return null;
        }

        // Walk from just past the opening parenthesis to its match. Quotes are respected —
        // a champion named `(` is plausible — and escape sequences inside them too.
        var start = match.Index + match.Length;
        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                    continue;
                }
                if (c == '\\')
                {
                    escaped = true;
                }
                else if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            switch (c)
            {
                case '"': inString = true; break;
                case '(' or '[' or '{': depth++; break;
                case ')' or ']' or '}':
                    if (depth == 0)
                    {
                        // Reaching a closer at depth zero ends the argument list; only `)` closes
                        // `name(`, so a stray `]` or `}` rejects the text.
                        return c == ')' ? SplitTopLevel(text[start..i]) : null;
                    }

                    depth--;
                    break;
            }
        }

        return null;
    }

    /// <summary>Splits at top-level commas only — braces, brackets, parentheses and quotes all hold their contents whole.</summary>
    internal static List<string>? SplitTopLevel(string s)
    {
        // Blank input yields no parts, so `Name()` and `[]` give zero items instead of one empty
        // item.
        if (s.Trim().Length == 0)
        {
            return [];
        }

        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        var inString = false;
        var escaped = false;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                }
                else if (c == '\\')
                {
                    escaped = true;
                }
                else if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    break;
                case '(' or '[' or '{':
                    depth++;
                    break;
                case ')' or ']' or '}':
                    depth--;
                    // An unmatched closer at any point rejects the text, even if later openers
                    // would even the count.
                    if (depth < 0)
                    {
                        return null;
                    }

                    break;
                case ',' when depth == 0:
                    parts.Add(s[start..i]);
                    start = i + 1;
                    break;
            }
        }

        // An unclosed bracket or quote at the end rejects the whole string.
        if (depth != 0 || inString)
        {
            return null;
        }

        // The text after the last top-level comma is always added, so `a,b` gives two parts and
        // `a,` gives `a` and an empty part.
        parts.Add(s[start..]);
        return parts;
    }

    private static string? Unquote(string s)
    {
        // The split is quote-aware, so an interior `"` reaching here means it was malformed.
        if (s.Length < 2 || s[0] != '"' || s[^1] != '"')
        {
            return null;
        }

        var inner = s[1..^1];
        // The name is trimmed inside the quotes, so `" Ahri "` reads as `Ahri`; escape sequences
        // stay as written.
        return inner.Contains('"') ? null : inner.Trim();
    }
}
