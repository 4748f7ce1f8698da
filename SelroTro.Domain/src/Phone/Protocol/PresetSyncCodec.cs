/*
 * Converts preset-library snapshots and their receipts between model objects and JSON byte
 * envelopes shaped as {"body":…,"type":…}. Encoding writes each body by hand with keys in sorted
 * ordinal order and no optional null members, so one snapshot always yields the same bytes and the
 * SHA-256 digest over the body without its digest member is reproducible. Decoding a snapshot
 * takes three steps: exact checks on the raw JsonElement shape, projection through
 * PresetLibrarySnapshot.FromJson, then a full re-encode through EncodeSnapshotEnvelope that
 * rejects invalid content, a stale digest or oversize output. Snapshot failures surface as
 * PresetSyncException or an Invalid inspection, while receipt failures become text inside a
 * PresetAckFrame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// Encodes and decodes the preset-library payload and its receipt. The library type sends one
/// full body while the receipt sends <c>{type, body:{detail?, digest, libraryID, result, revision}}</c>.
///
/// <para>Every body is decoded completely before it is returned. The raw JSON shape is
/// checked for exact keys and integer fields first; the decoded model is then re-encoded so
/// that its digest and size limits are verified.</para></summary>
public static class PresetSyncCodec
{
    /// <summary>The envelope type of a library snapshot.</summary>
    public const string SnapshotType = "presetLibrary";

    /// <summary>The envelope type of a receipt.</summary>
    public const string AckType = "presetLibraryAck";

    /// <summary>The digest over the body's canonical byte encoding without its digest member.</summary>
    public static string ComputeDigest(PresetLibrarySnapshot snapshot)
        => ProtocolBytes.Sha256Hex(CanonicalBody(snapshot, false));

    /// <summary>
    /// With includingDigest false these are exactly the bytes ComputeDigest hashes; with true they
    /// are the body embedded in the snapshot envelope.
    /// </summary>
    public static byte[] CanonicalBody(PresetLibrarySnapshot snapshot, bool includingDigest)
        => Encoding.UTF8.GetBytes(CanonicalBodyText(snapshot, includingDigest));

    // -- encoding ----------------------------------------------------

    public static byte[] EncodeSnapshotEnvelope(PresetLibrarySnapshot snapshot)
    {
        // Model validation runs before the digest comparison, so a structurally invalid snapshot
        // reports its faults as Invalid rather than as DigestMismatch.
        var faults = snapshot.ValidationErrors();
        if (faults.Count != 0)
            throw new PresetSyncException(PresetSyncError.Invalid(faults));
        // Ordinal comparison means the stored digest must match the recomputed one character for
        // character, so a differently cased hex string counts as a mismatch.
        if (!string.Equals(ComputeDigest(snapshot), snapshot.Digest, StringComparison.Ordinal))
            throw new PresetSyncException(PresetSyncError.DigestMismatch);

        // The envelope keeps sorted key order as well, with "body" ahead of "type"; the size limit
        // can only be checked once the whole text has been turned into bytes.
        var data = Encoding.UTF8.GetBytes(
            $"{{\"body\":{CanonicalBodyText(snapshot, true)},\"type\":\"{SnapshotType}\"}}");
        if (data.Length > PresetSyncLimits.MaxEnvelopeBytes)
            throw new PresetSyncException(PresetSyncError.TooLarge(data.Length));
        // Besides the envelope limit, the bytes must also fit one frame under
        // RiftProtocol.MaxFrameBytes, or a Frame error is thrown.
        CheckFrame(data);
        return data;
    }

    // -- body decoding -----------------------------------------------

    /// <summary>Decodes a complete body from its JSON bytes.</summary>
    public static PresetLibrarySnapshot DecodeSnapshotBody(ReadOnlyMemory<byte> data)
    {
        // Oversize input is refused before any JSON parsing is attempted.
        if (data.Length > PresetSyncLimits.MaxEnvelopeBytes)
            throw new PresetSyncException(PresetSyncError.TooLarge(data.Length));
        // A null document stands for input that could not be parsed as valid JSON text.
        using var document = WireJson.TryParseValidText(data);
        if (document is null
            || document.RootElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
            throw new PresetSyncException(PresetSyncError.Malformed("json"));
        // The root still has to pass the exact shape checks in DecodeSnapshot.
        return DecodeSnapshot(document.RootElement);
    }

    /// <summary>
    /// Also the path InspectEnvelope takes once it has located the body element of an already
    /// parsed envelope.
    /// </summary>
    public static PresetLibrarySnapshot DecodeSnapshot(JsonElement body)
    {
        if (!WireJson.HasValidText(body))
            throw new PresetSyncException(PresetSyncError.Malformed("body"));
        // Raw keys are checked before projection because FromJson may drop fields it does not
        // know, which would otherwise let them slip through unnoticed.
        CheckRawBody(body);
        PresetLibrarySnapshot snapshot;
        // Only these exception kinds are mapped to Malformed("body"); any other exception type
        // propagates unchanged.
        try { snapshot = PresetLibrarySnapshot.FromJson(body); }
        catch (Exception exception) when (exception is WireDecodeFailure or InvalidOperationException
                                              or FormatException or ArgumentException)
        {
            throw new PresetSyncException(PresetSyncError.Malformed("body"));
        }
        // Errors raised during the re-encode (Invalid, DigestMismatch, TooLarge, Frame) propagate
        // with their own error instead of being turned into Malformed.
        return Verified(snapshot);
    }

    /// <summary>Decodes a complete envelope, raising the failure for any other body type.</summary>
    public static PresetLibrarySnapshot DecodeSnapshotEnvelope(ReadOnlyMemory<byte> data)
    {
        // A snapshot is returned, an Invalid inspection is rethrown with its own error, and a
        // recognised but different type becomes Malformed("type").
        var inspection = InspectEnvelope(data);
        if (inspection is PresetEnvelopeInspection.Snapshot value) return value.Value;
        if (inspection is PresetEnvelopeInspection.Invalid invalid)
            throw new PresetSyncException(invalid.Error);
        throw new PresetSyncException(PresetSyncError.Malformed("type"));
    }

    /// <summary>
    /// Classifies a complete envelope without giving an unknown type any meaning. Oversized
    /// messages are rejected before their JSON shape is examined.
    /// </summary>
    public static PresetEnvelopeInspection InspectEnvelope(ReadOnlyMemory<byte> data)
    {
        // Returns a result instead of throwing, so callers can classify every message without
        // exception handling.
        if (data.Length > PresetSyncLimits.MaxEnvelopeBytes)
            return new PresetEnvelopeInspection.Invalid(
                PresetSyncError.TooLarge(data.Length));

        using var document = WireJson.TryParseValidText(data);
        // A root that is not an object, or a missing or non-string "type", is reported as
        // Malformed("tag").
        if (document is null
            || document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("type", out var kindValue)
            || kindValue.ValueKind != JsonValueKind.String)
        {
            return new PresetEnvelopeInspection.Invalid(PresetSyncError.Malformed("tag"));
        }

        var kind = kindValue.GetString();
        // Any other type string is handed back untouched; neither its body nor its envelope keys
        // are examined.
        if (!string.Equals(kind, SnapshotType, StringComparison.Ordinal))
            return new PresetEnvelopeInspection.OtherType(kind!);

        try
        {
            var root = document.RootElement;
            // A snapshot envelope must hold exactly "body" and "type"; for example an extra "id"
            // key gives Malformed("envelope").
            if (!WireRead.Keys(root).SetEquals(EnvelopeKeys)
                || !root.TryGetProperty("body", out var bodyElement))
            {
                throw new PresetSyncException(PresetSyncError.Malformed("envelope"));
            }
            return new PresetEnvelopeInspection.Snapshot(DecodeSnapshot(bodyElement));
        }
        catch (PresetSyncException exception)
        {
            return new PresetEnvelopeInspection.Invalid(exception.Error);
        }
    }

    /// <summary>
    /// Inspects one message, capturing its checksum triple if the body carries a legible one,
    /// together with the decoded snapshot or the failure.
    /// </summary>
    public static PresetLibraryFrame InspectFrame(ReadOnlyMemory<byte> data)
    {
        // The header is read from a separate parse, so a frame whose body holds a legible triple
        // but, say, a bad catalog still reports which library state it referred to.
        PresetSyncTriple? header = HeaderOfFrame(data);
        return InspectEnvelope(data) switch
        {
            PresetEnvelopeInspection.Snapshot envelope => new PresetLibraryFrame(header, envelope.Value),
            PresetEnvelopeInspection.Invalid invalid => new PresetLibraryFrame(header, invalid.Error),
            _ => new PresetLibraryFrame(header, PresetSyncError.Malformed("type"))
        };
    }

    // -- receipt -----------------------------------------------------

    public static byte[] EncodeAckEnvelope(PresetLibraryAck ack)
    {
        // Receipt keys are also written in sorted order: detail, digest, libraryID, result,
        // revision, then type.
        var json = new StringBuilder("{\"body\":{");
        // Detail is optional and is left out entirely when null; when present it passes through
        // BoundedDetail before being written.
        if (ack.Detail is { } detail)
        {
            json.Append("\"detail\":");
            WireJson.WriteString(json, PresetLibraryAck.BoundedDetail(detail));
            json.Append(',');
        }
        json.Append("\"digest\":");
        WireJson.WriteString(json, ack.Triple.Digest);
        json.Append(",\"libraryID\":");
        WireJson.WriteString(json, ProtocolText.UuidString(ack.Triple.LibraryID));
        json.Append(",\"result\":");
        WireJson.WriteString(json, WireEnum.Name(ack.Result));
        // Revision is written as a bare number, while the library ID goes out in the
        // ProtocolText.UuidString spelling that TripleIn requires on input.
        json.Append(",\"revision\":").Append(ProtocolBytes.ToInvariant(ack.Triple.Revision));
        json.Append("},\"type\":");
        WireJson.WriteString(json, AckType);
        json.Append('}');

        var data = Encoding.UTF8.GetBytes(json.ToString());
        // Only the frame limit is checked here, and a failure raises PresetSyncException.
        CheckFrame(data);
        return data;
    }

    /// <summary>
    /// Interprets a peer's receipt frame, reporting why it is rejected when its envelope,
    /// fields, library state, result or detail are malformed.
    /// </summary>
    public static PresetAckFrame InspectAckFrame(ReadOnlyMemory<byte> data)
    {
        // Every rejection below is returned as a frame with a message, never thrown.
        using var document = WireJson.TryParseValidText(data);
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Object)
            return new PresetAckFrame(null, "The receipt isn't JSON.");

        var root = document.RootElement;
        // The body counts only when it is a JSON object; any other kind is treated as absent.
        var bodyValue = root.TryGetProperty("body", out var candidate)
            && candidate.ValueKind == JsonValueKind.Object
            ? candidate
            : (JsonElement?)null;
        // The triple is read before the envelope is validated, so even a malformed receipt carries
        // the library state it named when that part is legible.
        var sourceTriple = bodyValue is { } body ? TripleIn(body) : null;
        // The envelope must have exactly "body" and "type", the type must equal AckType exactly,
        // and the body must be an object.
        if (!WireRead.Keys(root).SetEquals(EnvelopeKeys)
            || !root.TryGetProperty("type", out var kindValue)
            || kindValue.ValueKind != JsonValueKind.String
            || !string.Equals(kindValue.GetString(), AckType, StringComparison.Ordinal)
            || bodyValue is not { } reportedBody)
        {
            return new PresetAckFrame(sourceTriple, "The receipt is malformed.");
        }

        var bodyKeys = WireRead.Keys(reportedBody);
        // All four required keys must be present and nothing outside the five allowed: a body with
        // an extra "note" fails, and so does one lacking "result".
        if (!AckRequiredKeys.IsSubsetOf(bodyKeys) || !bodyKeys.IsSubsetOf(AckAllKeys))
            return new PresetAckFrame(sourceTriple, "The receipt has unexpected fields.");
        // Reaching here with no triple means the keys exist but their values are illegible, for
        // example an uppercase digest, so the frame names no state.
        if (sourceTriple is null)
            return new PresetAckFrame(null, "The receipt names no library state.");
        // The result must be a string that WireEnum parses as a PresetAckResult.
        if (!reportedBody.TryGetProperty("result", out var resultValue)
            || resultValue.ValueKind != JsonValueKind.String
            || !WireEnum.TryParse<PresetAckResult>(resultValue.GetString(), out var result))
        {
            return new PresetAckFrame(sourceTriple, "The receipt's result is unknown.");
        }
        string? detail = null;
        if (reportedBody.TryGetProperty("detail", out var detailValue))
        {
            if (detailValue.ValueKind != JsonValueKind.String
                || ProtocolText.GraphemeCount(detailValue.GetString()!) > PresetLibraryAck.MaxDetailLength)
            {
                return new PresetAckFrame(sourceTriple, "The receipt's detail is malformed.");
            }
            detail = detailValue.GetString();
        }
        // Only this path yields a receipt value; every earlier return carries a message instead.
        return new PresetAckFrame(new PresetLibraryAck(sourceTriple, result, detail));
    }

    // -- canonical serialisation -------------------------------------

    private static string CanonicalBodyText(PresetLibrarySnapshot snapshot, bool includingDigest)
    {
        // Keys are appended in sorted order by hand, which is what makes the digest reproducible.
        var json = new StringBuilder();
        json.Append("{\"catalog\":");
        WriteCatalog(json, snapshot.Catalog);
        // The digest sits between catalog and entries to keep the sorted order when it is
        // included.
        if (includingDigest)
        {
            json.Append(",\"digest\":");
            Str(json, snapshot.Digest);
        }
        json.Append(",\"entries\":[");
        // Entries are written in list order without sorting, so reordering entries changes the
        // digest.
        for (var i = 0; i < snapshot.Entries.Count; i++)
        {
            if (i > 0) json.Append(',');
            WriteEntry(json, snapshot.Entries[i]);
        }
        json.Append("],\"libraryID\":");
        Str(json, ProtocolText.UuidString(snapshot.LibraryID));
        // Numbers are formatted through ProtocolBytes.ToInvariant, keeping the output identical
        // regardless of the current culture.
        json.Append(",\"revision\":").Append(ProtocolBytes.ToInvariant(snapshot.Revision));
        json.Append(",\"schema\":").Append(ProtocolBytes.ToInvariant(snapshot.Schema));
        json.Append('}');
        return json.ToString();
    }

    private static void Str(StringBuilder json, string value) => WireJson.WriteString(json, value);

    /// <summary>Catalog table order is generated: champions, items, label, runes, spells.</summary>
    private static void WriteCatalog(StringBuilder json, PresetCatalogMetadata catalog)
    {
        json.Append('{');
        // Tracks whether a comma is needed before the next member, since tables may be skipped.
        var first = true;

        void Table(PresetNameKind kind)
        {
            var names = catalog.Names(kind);
            // Empty tables are omitted entirely, which matches CheckRawBody rejecting a present
            // but zero-length table.
            if (names.Count == 0) return;
            if (!first) json.Append(',');
            first = false;
            Str(json, PresetCatalogMetadata.RawName(kind));
            json.Append(":[");
            var inner = 0;
            // Ids are written in ascending order to satisfy the strictly increasing rule in
            // CheckRawBody; names keyed {7, 3} come out as 3 then 7.
            foreach (var key in names.Keys.OrderBy(k => k))
            {
                if (inner++ > 0) json.Append(',');
                json.Append("{\"id\":").Append(ProtocolBytes.ToInvariant(key));
                json.Append(",\"name\":");
                Str(json, names[key]);
                json.Append('}');
            }
            json.Append(']');
        }

        Table(PresetNameKind.Champions);
        Table(PresetNameKind.Items);
        // The label is always written, preceded by a comma only if a table came before it; setting
        // first afterwards gives the runes table its leading comma.
        if (!first) json.Append(',');
        first = false;
        json.Append("\"label\":");
        Str(json, catalog.Label);
        Table(PresetNameKind.Runes);
        Table(PresetNameKind.Spells);
        json.Append('}');
    }

    /// <summary>
    /// Optional members are skipped when null rather than written as null, matching HasNull
    /// rejecting nulls on decode.
    /// </summary>
    private static void WriteEntry(StringBuilder json, BuildPreset entry)
    {
        json.Append("{\"catalogLabel\":");
        Str(json, entry.CatalogLabel);
        if (entry.ChampionID is { } championID)
            json.Append(",\"championID\":").Append(ProtocolBytes.ToInvariant(championID));
        json.Append(",\"id\":");
        Str(json, ProtocolText.UuidString(entry.Id));
        if (entry.Items is { } blocks)
        {
            json.Append(",\"items\":[");
            for (var i = 0; i < blocks.Count; i++)
            {
                if (i > 0) json.Append(',');
                var block = blocks[i];
                json.Append("{\"items\":[");
                for (var j = 0; j < block.Items.Count; j++)
                {
                    if (j > 0) json.Append(',');
                    // Within a selection, "count" precedes "id" to keep key order sorted.
                    json.Append("{\"count\":").Append(ProtocolBytes.ToInvariant(block.Items[j].Count));
                    json.Append(",\"id\":").Append(ProtocolBytes.ToInvariant(block.Items[j].Id));
                    json.Append('}');
                }
                json.Append("],\"kind\":");
                Str(json, block.Kind);
                if (block.Label is { } label)
                {
                    json.Append(",\"label\":");
                    Str(json, label);
                }
                json.Append('}');
            }
            json.Append(']');
        }
        json.Append(",\"name\":");
        Str(json, entry.Name);
        if (entry.Queue is { } queue)
        {
            json.Append(",\"queue\":");
            Str(json, queue);
        }
        if (entry.Role is { } role)
        {
            json.Append(",\"role\":");
            Str(json, role);
        }
        // Runes are always present; perk IDs keep their list order and are joined with commas
        // without spaces.
        json.Append(",\"runes\":{\"perkIDs\":[")
            .Append(string.Join(",", entry.Runes.PerkIDs.Select(id => ProtocolBytes.ToInvariant(id))))
            .Append("],\"primaryStyleID\":").Append(ProtocolBytes.ToInvariant(entry.Runes.PrimaryStyleID))
            .Append(",\"subStyleID\":").Append(ProtocolBytes.ToInvariant(entry.Runes.SubStyleID))
            .Append('}');
        // Skills are optional, but when present both lists are always written, possibly as empty
        // arrays.
        if (entry.Skills is { } skills)
        {
            json.Append(",\"skills\":{\"maxOrder\":");
            StringList(json, skills.MaxOrder);
            json.Append(",\"opening\":");
            StringList(json, skills.Opening);
            json.Append('}');
        }
        json.Append(",\"spell1ID\":").Append(ProtocolBytes.ToInvariant(entry.Spell1ID));
        json.Append(",\"spell2ID\":").Append(ProtocolBytes.ToInvariant(entry.Spell2ID));
        json.Append(",\"updatedAt\":").Append(ProtocolBytes.ToInvariant(entry.UpdatedAtMs));
        json.Append('}');
    }

    /// <summary>
    /// Writes a JSON array of strings in list order, producing [] for an empty list.
    /// </summary>
    private static void StringList(StringBuilder json, IReadOnlyList<string> values)
    {
        json.Append('[');
        for (var i = 0; i < values.Count; i++)
        {
            if (i > 0) json.Append(',');
            Str(json, values[i]);
        }
        json.Append(']');
    }

    // -- framing -----------------------------------------------------

    private static void CheckFrame(byte[] data)
    {
        // The encoded frame itself is discarded; only a FrameException matters, and it is rethrown
        // as a PresetSyncException carrying a Frame error.
        try { FrameEncoder.Encode(data, RiftProtocol.MaxFrameBytes); }
        catch (FrameException exception) { throw new PresetSyncException(PresetSyncError.Frame(exception)); }
    }

    /// <summary>
    /// Produces a value only after the canonical encoding inside
    /// <see cref="EncodeSnapshotEnvelope"/> succeeds. Content that fails validation, the digest
    /// or the size limit is therefore not returned as a decoded snapshot.
    /// </summary>
    private static PresetLibrarySnapshot Verified(PresetLibrarySnapshot snapshot)
    {
        // The encoded bytes are thrown away; only the exceptions raised by the encode count here.
        EncodeSnapshotEnvelope(snapshot);
        return snapshot;
    }

    private static PresetSyncTriple? HeaderOfFrame(ReadOnlyMemory<byte> data)
    {
        // Input above the frame limit yields no header instead of being parsed.
        if (data.Length > RiftProtocol.MaxFrameBytes) return null;
        using var document = WireJson.TryParseValidText(data);
        if (document is null
            || document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("body", out var body)
            || body.ValueKind != JsonValueKind.Object)
        {
            // Without an object body there is no triple to report.
            return null;
        }
        return TripleIn(body);
    }

    /// <summary>
    /// Returns null as soon as any of the three parts is missing or illegible.
    /// </summary>
    private static PresetSyncTriple? TripleIn(JsonElement body)
    {
        if (!body.TryGetProperty("libraryID", out var idValue)
            || idValue.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var libraryText = idValue.GetString()!;
        // The text must parse and also equal its own re-formatted spelling, so any text that
        // parses but formats differently is refused.
        if (!ProtocolText.TryParseUuid(libraryText, out var libraryId)
            || !string.Equals(ProtocolText.UuidString(libraryId), libraryText,
                StringComparison.Ordinal))
        {
            return null;
        }
        // Revision must be a whole number from 0 to PresetSyncLimits.MaxRevision inclusive.
        if (!body.TryGetProperty("revision", out var revisionValue)
            || !TryInteger(revisionValue, out var revision)
            || revision < 0L
            || revision > PresetSyncLimits.MaxRevision)
        {
            return null;
        }
        if (!body.TryGetProperty("digest", out var digestValue)
            || digestValue.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var digest = digestValue.GetString()!;
        // Exactly 64 lowercase hex characters, the length of a SHA-256 hex string; a single 'A'
        // rejects it.
        if (digest.Length != 64 || !digest.All(character => character is
                >= 'a' and <= 'f' or >= '0' and <= '9'))
        {
            return null;
        }
        return new PresetSyncTriple(libraryId, revision, digest);
    }

    /// <summary>
    /// Accepts a JSON number only when it is a whole value that fits a signed 64-bit integer,
    /// trying the integer path first and falling back to a decimal reading.
    /// </summary>
    private static bool TryInteger(JsonElement value, out long integer)
    {
        integer = 0;
        if (value.ValueKind != JsonValueKind.Number) return false;
        if (value.TryGetInt64(out integer)) return true;
        // When the integer read fails but the decimal read succeeds, a value of 5.0 truncates to
        // itself and yields 5, while 5.5 truncates to 5, differs, and is rejected.
        if (value.TryGetDecimal(out var decimalValue)
            && decimal.Truncate(decimalValue) == decimalValue
            && decimalValue >= long.MinValue
            && decimalValue <= long.MaxValue)
        {
            // The range checks above keep this cast within long.
            integer = (long)decimalValue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Wraps TryInteger as a plain predicate for LINQ calls such as All.
    /// </summary>
    private static bool IsInteger(JsonElement value) => TryInteger(value, out _);

    /// <summary>Exact key membership before lossy model projection; unknown fields cannot be discarded.</summary>
    private static void CheckRawBody(JsonElement body)
    {
        // The body must have exactly its six keys, with no null values.
        Exact(body, BodyKeys, null, "body");
        var catalog = body.GetProperty("catalog");
        // The catalog requires "label", while each of the four tables is optional.
        Exact(catalog, LabelKey, CatalogTableKeys, "catalog");
        foreach (var key in CatalogTableKeys)
        {
            if (!catalog.TryGetProperty(key, out var table)) continue;
            // A table that is present must be a non-empty array of at most
            // PresetCatalogMetadata.MaxNamesPerTable entries.
            if (table.ValueKind != JsonValueKind.Array || table.GetArrayLength() == 0
                || table.GetArrayLength() > PresetCatalogMetadata.MaxNamesPerTable)
            {
                throw Malformed("catalog");
            }
            // Starting below every real id accepts the first entry, and the strictly increasing
            // check then rejects duplicates: ids [3, 3] fail, [3, 7] pass.
            var previousId = long.MinValue;
            foreach (var entry in table.EnumerateArray())
            {
                Exact(entry, NameEntryKeys, null, "catalog");
                if (!TryInteger(entry.GetProperty("id"), out var entryId))
                    throw Malformed("catalog");
                if (entry.GetProperty("name").ValueKind != JsonValueKind.String
                    || entryId <= previousId)
                {
                    throw Malformed("catalog");
                }
                previousId = entryId;
            }
        }
        // Only whole-number form is checked here; the ranges are left to model validation.
        Integers(body, "body", "revision", "schema");
        var entries = body.GetProperty("entries");
        // Entries must be an array of at most PresetSyncLimits.MaxEntries items, and an empty
        // array is accepted.
        if (entries.ValueKind != JsonValueKind.Array
            || entries.GetArrayLength() > PresetSyncLimits.MaxEntries)
        {
            throw Malformed("entries");
        }
        foreach (var entryValue in entries.EnumerateArray())
        {
            if (entryValue.ValueKind != JsonValueKind.Object) throw Malformed("entry");
            var keys = WireRead.Keys(entryValue);
            // Each entry needs every required key, may add only the listed optional keys, and may
            // hold no null member.
            if (!RequiredEntryKeys.IsSubsetOf(keys)
                || !keys.All(k => RequiredEntryKeys.Contains(k) || OptionalEntryKeys.Contains(k))
                || HasNull(entryValue))
            {
                throw Malformed("entry");
            }
            Integers(entryValue, "entry", "spell1ID", "spell2ID", "updatedAt");
            // championID is optional but must be an integer when present.
            if (keys.Contains("championID")) Integers(entryValue, "entry", "championID");
            var runes = entryValue.GetProperty("runes");
            Exact(runes, RuneKeys, null, "runes");
            Integers(runes, "runes", "primaryStyleID", "subStyleID");
            var perks = runes.GetProperty("perkIDs");
            // Every perk ID must be an integer; an empty list passes this check.
            if (perks.ValueKind != JsonValueKind.Array || !perks.EnumerateArray().All(IsInteger))
                throw Malformed("runes");
            if (entryValue.TryGetProperty("items", out var blocks))
            {
                if (blocks.ValueKind != JsonValueKind.Array) throw Malformed("items");
                foreach (var block in blocks.EnumerateArray())
                {
                    // Each block needs "items" and "kind", and may also carry "label".
                    Exact(block, BlockKeys, BlockOptionalKeys, "items");
                    var selections = block.GetProperty("items");
                    if (selections.ValueKind != JsonValueKind.Array)
                        throw Malformed("items");
                    foreach (var selection in selections.EnumerateArray())
                    {
                        Exact(selection, SelectionKeys, null, "items");
                        Integers(selection, "items", "count", "id");
                    }
                }
            }
            // Only the key set of skills is checked here; the contents of its lists are left to
            // FromJson.
            if (entryValue.TryGetProperty("skills", out var skills))
                Exact(skills, SkillKeys, null, "skills");
        }
    }

    /// <summary>
    /// Throws Malformed(part) unless value is an object holding every key in keys, nothing outside
    /// keys and optional, and no null member. For example, with keys {id, name} and no optional
    /// set, {"id":1} and {"id":1,"name":"x","x":0} both fail.
    /// </summary>
    private static void Exact(JsonElement value, HashSet<string> keys,
        HashSet<string>? optional, string part)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Malformed(part);
        var present = WireRead.Keys(value);
        if (!keys.IsSubsetOf(present) || !present.All(k => keys.Contains(k) || (optional?.Contains(k) ?? false))
            || HasNull(value))
        {
            throw Malformed(part);
        }
    }

    /// <summary>
    /// Looks only at direct members; nulls nested deeper are checked by the caller's own Exact
    /// calls.
    /// </summary>
    private static bool HasNull(JsonElement obj)
        => obj.EnumerateObject().Any(p => p.Value.ValueKind == JsonValueKind.Null);

    /// <summary>
    /// A missing key fails just like a non-integer value does, both raising Malformed(part).
    /// </summary>
    private static void Integers(JsonElement obj, string part, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!obj.TryGetProperty(key, out var value) || !IsInteger(value))
                throw Malformed(part);
        }
    }

    /// <summary>
    /// Helper that builds the exception; callers still have to throw it.
    /// </summary>
    private static PresetSyncException Malformed(string part)
        => new(PresetSyncError.Malformed(part));

    /// <summary>
    /// All key sets use ordinal comparison, so matching is case-sensitive and "Digest" does not
    /// match "digest".
    /// </summary>
    private static readonly HashSet<string> BodyKeys = new(StringComparer.Ordinal)
        { "catalog", "digest", "entries", "libraryID", "revision", "schema" };
    private static readonly HashSet<string> CatalogTableKeys = new(StringComparer.Ordinal)
        { "champions", "items", "runes", "spells" };
    /// <summary>
    /// Used as the required set for the catalog, with CatalogTableKeys passed as the optional set.
    /// </summary>
    private static readonly HashSet<string> LabelKey = new(StringComparer.Ordinal) { "label" };
    private static readonly HashSet<string> NameEntryKeys = new(StringComparer.Ordinal)
        { "id", "name" };
    private static readonly HashSet<string> RequiredEntryKeys = new(StringComparer.Ordinal)
        { "catalogLabel", "id", "name", "runes", "spell1ID", "spell2ID", "updatedAt" };
    private static readonly HashSet<string> OptionalEntryKeys = new(StringComparer.Ordinal)
        { "championID", "items", "queue", "role", "skills" };
    private static readonly HashSet<string> RuneKeys = new(StringComparer.Ordinal)
        { "perkIDs", "primaryStyleID", "subStyleID" };
    private static readonly HashSet<string> BlockKeys = new(StringComparer.Ordinal)
        { "items", "kind" };
    private static readonly HashSet<string> BlockOptionalKeys = new(StringComparer.Ordinal)
        { "label" };
    private static readonly HashSet<string> SelectionKeys = new(StringComparer.Ordinal)
        { "count", "id" };
    private static readonly HashSet<string> SkillKeys = new(StringComparer.Ordinal)
        { "maxOrder", "opening" };
    /// <summary>
    /// Shared by the snapshot and receipt paths, since both envelopes have exactly these two keys.
    /// </summary>
    private static readonly HashSet<string> EnvelopeKeys = new(StringComparer.Ordinal)
        { "body", "type" };
    /// <summary>
    /// These differ from AckAllKeys only by "detail", the single optional receipt member.
    /// </summary>
    private static readonly HashSet<string> AckRequiredKeys = new(StringComparer.Ordinal)
        { "digest", "libraryID", "result", "revision" };
    private static readonly HashSet<string> AckAllKeys = new(StringComparer.Ordinal)
        { "detail", "digest", "libraryID", "result", "revision" };
}
