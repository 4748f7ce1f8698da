/*
 * Turns one raw Blitz response body into typed rows in two passes. Decode parses the bytes and
 * reads every element of the data array with ReadRow, and only then checks each row against the
 * request with ScopeMismatch. The private readers (Prop, Entries, Str, OptStr, Int, Games and the
 * list helpers) throw SchemaException at the first missing key or wrong type, and Decode turns
 * that into one schema error, so a single bad row fails the whole response. Calls share no state,
 * and each call disposes its own JsonDocument before returning.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SelroTro.Domain.Blitz;

/// <summary>
/// Decodes ONE Blitz <c>champion.json</c> response into <see cref="BlitzRow"/>s.
/// The schema is DECLARED, never inferred from a sample:
/// champion/queue/position/patch/rankPlus/buildTier/isOtp/match-up, per-section
/// <c>games</c> counts, unknown extra keys tolerated, a required-key
/// miss / wrong type fails the schema, a missing <c>data</c> array rejects the whole
/// response, and every row is re-validated against the REQUEST scope.
/// Empty vs failed is deliberate: <c>data</c> may be empty →
/// <see cref="BlitzOutcome{T}.NoCoverage(string)"/>.
/// </summary>
public static class BlitzDecoder
{
    /// <summary>Decodes <paramref name="body"/>, rejecting rows outside the request scope.</summary>
    public static BlitzOutcome<IReadOnlyList<BlitzRow>> Decode(
        ReadOnlySpan<byte> body, BlitzBuildRequest request)
    {
        JsonDocument document;
        // The span is copied into an array so the parsed document can hold the bytes after the
        // call. Nesting deeper than 32 levels throws a JsonException and is reported the same way
        // as malformed JSON.
        try { document = JsonDocument.Parse(body.ToArray(), new JsonDocumentOptions { MaxDepth = 32 }); }
        catch (JsonException) { return BlitzOutcome.Error<IReadOnlyList<BlitzRow>>("schema: body is not JSON"); }

        // Disposal is tied to the rest of the method, so the document's pooled buffers are
        // released on every exit, including the schema-error returns.
        using var _ = document;
        try
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Array)
                return BlitzOutcome.Error<IReadOnlyList<BlitzRow>>("schema: data array missing");

            // All rows are read before any scope check, so a schema failure in a later row takes
            // precedence over a scope mismatch in an earlier one.
            var rows = new List<BlitzRow>();
            foreach (var element in data.EnumerateArray())
                rows.Add(ReadRow(element));

            foreach (var row in rows)
            {
                // The first row that mismatches rejects the whole response. For example, a row
                // whose queue_id differs from the request's mapped queue returns "scope mismatch:
                // queue_id".
                var mismatch = ScopeMismatch(row, request);
                if (mismatch is not null)
                    return BlitzOutcome.Error<IReadOnlyList<BlitzRow>>("scope mismatch: " + mismatch);
            }
            // An empty data array reaches this point with zero rows and is reported as NoCoverage
            // rather than as an error.
            return rows.Count == 0
                ? BlitzOutcome.NoCoverage<IReadOnlyList<BlitzRow>>("no Blitz rows")
                : BlitzOutcome.Ok<IReadOnlyList<BlitzRow>>(rows);
        }
        catch (SchemaException failure)
        {
            // Only SchemaException is converted here; any other exception raised while reading
            // goes to the caller.
            return BlitzOutcome.Error<IReadOnlyList<BlitzRow>>("schema: " + failure.Message);
        }
    }

    /// <summary>The first scope field a row got wrong, or null when it matches.</summary>
    public static string? ScopeMismatch(BlitzRow row, BlitzBuildRequest request)
    {
        // The checks run in a fixed order and return only the first failing field name. Strings
        // are compared ordinally, so a difference in case counts as a mismatch.
        if (row.ChampionId != request.ChampionId) return "champion_id";
        // The request's queue is mapped to the numeric id that appears in responses before the
        // comparison.
        if (row.QueueId != BlitzScopeLiterals.ResponseQueueId(request.Queue)) return "queue_id";
        if (!string.Equals(row.Position, request.ExpectedResponseRole, StringComparison.Ordinal)) return "individual_position";
        if (!string.Equals(row.MatchupChampionId, request.ExpectedMatchup, StringComparison.Ordinal)) return "match_up_champion_id";
        // Every row must carry the literal is_otp value ALL, whatever the request asks for.
        if (!string.Equals(row.IsOtp, "ALL", StringComparison.Ordinal)) return "is_otp";
        var tier = request.ExpectedBuildTier;
        // A null expected tier skips this check, so a row with any build_tier, including null, is
        // accepted.
        if (tier is not null && !string.Equals(row.BuildTier, tier, StringComparison.Ordinal)) return "build_tier";
        return null;
    }

    private static BlitzRow ReadRow(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) throw new SchemaException("row is not an object");
        // Shards are looked up before the row is built, so a missing or non-object shards key
        // fails before any other field is read.
        var shards = Prop(el, "shards", JsonValueKind.Object);

        // Named arguments are evaluated in the order written, so the error reported is the first
        // bad key in this list.
        return new BlitzRow(
            ChampionId: Int(Prop(el, "champion_id", JsonValueKind.Number), "champion_id"),
            Position: Str(el, "individual_position"),
            QueueId: Int(Prop(el, "queue_id", JsonValueKind.Number), "queue_id"),
            Patch: Str(el, "patch"),
            RankPlus: OptStr(el, "rank_plus"),
            BuildTier: OptStr(el, "build_tier"),
            IsOtp: Str(el, "is_otp"),
            MatchupChampionId: Str(el, "match_up_champion_id"),
            Games: Games(el, "games"),
            CoreItems: Entries(el, "coreItems", e =>
                new BlitzCoreEntry(Games(e, "games"), CommaInts(Str(e, "itemIds"), "coreItems.itemIds"))),
            StartingItems: Entries(el, "startingItems", e =>
                new BlitzStarterEntry(Games(e, "games"), StringInts(Prop(e, "itemIds", JsonValueKind.Array), "startingItems.itemIds"))),
            SummonerSpells: Entries(el, "summonerSpells", e =>
                new BlitzSpellEntry(Games(e, "games"), Ints(Prop(e, "summonerSpellIds", JsonValueKind.Array), "summonerSpellIds"))),
            SkillOrders: Entries(el, "skillOrders", e =>
                new BlitzSkillEntry(Games(e, "games"), Ints(Prop(e, "skillOrder", JsonValueKind.Array), "skillOrder"))),
            Keystones: Entries(el, "keystone", e =>
                new BlitzKeystoneEntry(Games(e, "games"), Int(Prop(e, "keystone_id", JsonValueKind.Number), "keystone_id"), Int(Prop(e, "treeId", JsonValueKind.Number), "keystone.treeId"))),
            Runes: Entries(el, "runes", e =>
                new BlitzRuneEntry(Games(e, "games"), Int(Prop(e, "index", JsonValueKind.Number), "runes.index"), Int(Prop(e, "runeId", JsonValueKind.Number), "runes.runeId"), Int(Prop(e, "treeId", JsonValueKind.Number), "runes.treeId"))),
            Shards: new BlitzShardEntries(
                Offense: ShardEntries(shards, "offenseShard"),
                Flex: ShardEntries(shards, "flexShard"),
                Defense: ShardEntries(shards, "defenseShard")));
    }

    /// <summary>
    /// Each shard id arrives as a digit string. The error name is prefixed with the group, for
    /// example "offenseShard.shard_id is not an integer string".
    /// </summary>
    private static IReadOnlyList<BlitzShardEntry> ShardEntries(JsonElement shards, string name)
        => Entries(shards, name, e =>
            new BlitzShardEntry(Games(e, "games"), StringInt(Prop(e, "shard_id", JsonValueKind.String), name + ".shard_id")));

    /// <summary>
    /// This is the required-key check. A missing key and a wrong JSON kind both throw, and a JSON
    /// null counts as a wrong kind.
    /// </summary>
    private static JsonElement Prop(JsonElement obj, string name, JsonValueKind kind)
    {
        if (obj.ValueKind != JsonValueKind.Object) throw new SchemaException(name + ": parent is not an object");
        if (!obj.TryGetProperty(name, out var value)) throw new SchemaException(name + " missing");
        if (value.ValueKind != kind) throw new SchemaException($"{name} is {value.ValueKind}, expected {kind}");
        return value;
    }

    /// <summary>
    /// The key must hold an array whose entries are all objects. An empty array is valid and yields
    /// an empty list.
    /// </summary>
    private static IReadOnlyList<T> Entries<T>(JsonElement obj, string name, Func<JsonElement, T> read)
    {
        var arr = Prop(obj, name, JsonValueKind.Array);
        var list = new List<T>();
        foreach (var element in arr.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
                throw new SchemaException(name + " entry is not an object");
            list.Add(read(element));
        }
        return list;
    }

    /// <summary>
    /// Prop has already required a String, so GetString does not return null here.
    /// </summary>
    private static string Str(JsonElement obj, string name) =>
        Prop(obj, name, JsonValueKind.String).GetString()!;

    /// <summary>
    /// This reads an optional string: an absent key and a JSON null both give null, while any other
    /// non-string kind still fails.
    /// </summary>
    private static string? OptStr(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String) throw new SchemaException($"{name} is {value.ValueKind}, expected String");
        return value.GetString();
    }

    /// <summary>
    /// Rejects fractions and values outside the 32-bit range, such as 3.5 or 3000000000.
    /// </summary>
    private static int Int(JsonElement value, string what)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var n))
            throw new SchemaException(what + " is not an integer");
        return n;
    }

    /// <summary>
    /// A count of zero games is allowed; only negative counts fail.
    /// </summary>
    private static int Games(JsonElement obj, string name)
    {
        var n = Int(Prop(obj, name, JsonValueKind.Number), name);
        if (n < 0) throw new SchemaException(name + " is negative");
        return n;
    }

    private static IReadOnlyList<int> Ints(JsonElement arr, string what)
    {
        var list = new List<int>();
        foreach (var item in arr.EnumerateArray()) list.Add(Int(item, what));
        return list;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so signs, whitespace and separators fail, as in "-3"
    /// or " 12".
    /// </summary>
    private static int StringInt(JsonElement value, string what)
    {
        if (value.ValueKind != JsonValueKind.String
            || !int.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            throw new SchemaException(what + " is not an integer string");
        return n;
    }

    private static IReadOnlyList<int> StringInts(JsonElement arr, string what)
    {
        var list = new List<int>();
        foreach (var item in arr.EnumerateArray()) list.Add(StringInt(item, what));
        return list;
    }

    /// <summary>Comma-separated id list; empty string → empty list (observed coreItems shape).</summary>
    private static IReadOnlyList<int> CommaInts(string text, string what)
    {
        var list = new List<int>();
        if (text.Length == 0) return list;
        // Each piece must be digits only. "1001,3006" gives [1001, 3006], while a trailing comma
        // or a space after a comma fails the whole list.
        foreach (var piece in text.Split(','))
        {
            if (!int.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                throw new SchemaException(what + " is not a comma-separated id list");
            list.Add(n);
        }
        return list;
    }

    /// <summary>
    /// Because this type is private, schema failures leave Decode only as an Error outcome. The
    /// message becomes the text after "schema: ".
    /// </summary>
    private sealed class SchemaException(string message) : Exception(message);
}
