/*
 * Defines the data passed when two sides sync preset libraries. A catalog holds display names by
 * game ID in four tables: champions, items, runes and spells. A snapshot record bundles the
 * schema, library ID, revision, digest, catalog and presets. There are also error and exception
 * types for failed syncs. Local snapshots come from Create, which fills in the digest from
 * PresetSyncCodec. Received ones come from FromJson and are then checked by ValidationErrors,
 * which also runs the catalog's own checks against the presets. Referencing trims a catalog to the
 * names the presets use, preferring names from a lookup over stored ones.
 */
namespace SelroTro.Domain.Phone.Protocol;

/// <summary>Name tables for a preset library's champions, items, runes, and spells, with display helpers and a JSON decoder.</summary>
public sealed class PresetCatalogMetadata : IEquatable<PresetCatalogMetadata>
{
    /// <summary>
    /// The order is load-bearing: Referencing and FromJson fill a four-slot array by this index and
    /// pass it to the constructor as champions, items, runes, spells.
    /// </summary>
    internal static readonly PresetNameKind[] AllKinds = [PresetNameKind.Champions, PresetNameKind.Items, PresetNameKind.Runes, PresetNameKind.Spells];
    /// <summary>
    /// This cap is checked only by ValidationErrors; the constructor accepts tables of any size.
    /// </summary>
    public const int MaxNamesPerTable = 512;
    public const int MaxNameLength = 60;
    /// <summary>
    /// The byte cap applies on top of the grapheme cap, so a name of multi-byte characters can be
    /// cut short of 60 graphemes.
    /// </summary>
    public const int MaxNameUtf8Bytes = 240;
    /// <summary>
    /// Each table is copied into a new SortedDictionary, so later changes to the caller's
    /// dictionaries don't reach the catalog, and a null table becomes empty; no names or IDs are
    /// checked here.
    /// </summary>
    public PresetCatalogMetadata(string label, IReadOnlyDictionary<long, string>? championNames = null,
        IReadOnlyDictionary<long, string>? itemNames = null, IReadOnlyDictionary<long, string>? runeNames = null,
        IReadOnlyDictionary<long, string>? spellNames = null)
    {
        Label = label;
        ChampionNames = Copy(championNames);
        ItemNames = Copy(itemNames);
        RuneNames = Copy(runeNames);
        SpellNames = Copy(spellNames);
    }
    public string Label { get; }
    public IReadOnlyDictionary<long, string> ChampionNames { get; }
    public IReadOnlyDictionary<long, string> ItemNames { get; }
    public IReadOnlyDictionary<long, string> RuneNames { get; }
    public IReadOnlyDictionary<long, string> SpellNames { get; }
    /// <summary>A table's name in the wire schema.</summary>
    public static string RawName(PresetNameKind kind) => kind switch
    {
        PresetNameKind.Champions => "champions",
        PresetNameKind.Items => "items",
        PresetNameKind.Runes => "runes",
        _ => "spells",
    };
    /// <summary>Names by ID for one kind of table.</summary>
    public IReadOnlyDictionary<long, string> Names(PresetNameKind kind) => kind switch
    {
        PresetNameKind.Champions => ChampionNames,
        PresetNameKind.Items => ItemNames,
        PresetNameKind.Runes => RuneNames,
        _ => SpellNames,
    };
    /// <summary>A name for display, or "#123" for an ID this catalog doesn't carry.</summary>
    public string DisplayName(PresetNameKind kind, long id) => Names(kind).TryGetValue(id, out var name) ? name : "#" + ProtocolBytes.ToInvariant(id);
    /// <summary>The IDs of one kind in a set of presets.</summary>
    public static IReadOnlySet<long> ReferencedIDs(PresetNameKind kind, IEnumerable<BuildPreset> entries)
    {
        // A set, so an ID used by several presets, or twice in one preset, is listed once.
        var ids = new HashSet<long>();
        foreach (var preset in entries)
        {
            switch (kind)
            {
                case PresetNameKind.Champions:
                    if (preset.ChampionID is { } id) ids.Add(id);
                    break;
                case PresetNameKind.Items:
                    // A preset with null Items contributes no item IDs.
                    foreach (var block in preset.Items ?? ProtocolList<PresetItemBlock>.Empty)
                        foreach (var item in block.Items)
                            ids.Add(item.Id);
                    break;
                case PresetNameKind.Runes:
                    // Both rune style IDs go into the same set as the perk IDs.
                    ids.Add(preset.Runes.PrimaryStyleID);
                    ids.Add(preset.Runes.SubStyleID);
                    ids.UnionWith(preset.Runes.PerkIDs);
                    break;
                // Any kind other than the first three is treated as spells, matching RawName and
                // Names.
                default:
                    ids.Add(preset.Spell1ID);
                    ids.Add(preset.Spell2ID);
                    break;
            }
        }
        return ids;
    }
    /// <summary>A catalog with only the names these presets use, names the <paramref name="lookup">lookup</paramref> knows over the ones this catalog carries.</summary>
    public PresetCatalogMetadata Referencing(IReadOnlyList<BuildPreset> entries, string? label = null, PresetNameLookup? lookup = null)
    {
        // None returns null for every ID, so only names this catalog already carries can survive.
        lookup ??= PresetNameLookup.None;
        var tables = new Dictionary<long, string>[4];
        for (var i = 0; i < AllKinds.Length; i++)
        {
            var kind = AllKinds[i];
            var current = Names(kind);
            var trimmed = new Dictionary<long, string>();
            foreach (var id in ReferencedIDs(kind, entries))
            {
                // A lookup name wins if it is non-empty after BoundedName. Otherwise the stored
                // name is kept only if NameError accepts it. Otherwise the ID gets no entry and
                // DisplayName shows "#id". Example: the lookup yields null for item 3031 and the
                // catalog has a valid name for it, so that stored name is kept.
                if (lookup.Name(kind, id) is { } fresh && BoundedName(fresh) is { Length: > 0 } bounded)
                    trimmed[id] = bounded;
                else if (current.TryGetValue(id, out var name) && NameError(name) is null)
                    trimmed[id] = name;
            }
            tables[i] = trimmed;
        }
        // A null label keeps this catalog's label.
        return new PresetCatalogMetadata(label ?? Label, tables[0], tables[1], tables[2], tables[3]);
    }
    /// <summary>A name cleaned up and cut back to wire bounds, or empty when nothing survives.</summary>
    public static string BoundedName(string raw)
    {
        var text = string.Empty;
        // Input is sanitized first, then grown one grapheme at a time, so a cut never splits a
        // grapheme.
        foreach (var character in ProtocolText.Graphemes(PresetSchema.SanitizedName(raw)))
        {
            var next = text + character;
            // The loop stops at the first grapheme that would overflow either cap. For example, a
            // 70-letter ASCII name keeps its first 60 letters.
            if (ProtocolText.GraphemeCount(next) > MaxNameLength) break;
            if (ProtocolText.Utf8Count(next) > MaxNameUtf8Bytes) break;
            text = next;
        }
        // The truncated text is passed through SanitizedName once more, the same form NameError
        // compares a name against.
        return PresetSchema.SanitizedName(text);
    }
    /// <summary>Why a name can't appear in a table, or null.</summary>
    internal static string? NameError(string name) =>
        name is { Length: 0 } || name != PresetSchema.SanitizedName(name) || ProtocolText.GraphemeCount(name) > MaxNameLength
            || ProtocolText.Utf8Count(name) > MaxNameUtf8Bytes
            ? $"Catalog names need 1 to {MaxNameLength} characters without control characters."
            : null;
    /// <summary>Findings about the catalog and a set of presets, worded for a person.</summary>
    public IReadOnlyList<string> ValidationErrors(IReadOnlyList<BuildPreset> entries)
    {
        // Every finding is collected rather than stopping at the first.
        var errors = new List<string>();
        if (!PresetSchema.IsLabel(Label)) errors.Add("Catalog label is too long or has control characters.");
        foreach (var kind in AllKinds)
        {
            var names = Names(kind);
            var raw = RawName(kind);
            if (names.Count > MaxNamesPerTable) errors.Add($"Too many {raw} names ({MaxNamesPerTable} at most).");
            // The check is PresetSchema.IsGameID on every key.
            if (!names.Keys.All(PresetSchema.IsGameID)) errors.Add($"Catalog {raw} IDs must be positive.");
            // Only the first failing name in a table is reported, so this message appears at most
            // once per table.
            if (names.Values.Select(NameError).FirstOrDefault(e => e is not null) is { } error) errors.Add(error);
            // Every catalog ID must be used by some preset, but a used ID with no name is not an
            // error.
            if (!ReferencedIDs(kind, entries).IsSupersetOf(names.Keys)) errors.Add($"The catalog names {raw} no preset uses.");
        }
        return errors;
    }
    /// <summary>
    /// Labels and names are compared with string equality, which is ordinal; tables are compared by
    /// content, not by reference.
    /// </summary>
    public bool Equals(PresetCatalogMetadata? other) =>
        other is not null && Label == other.Label
        && AllKinds.All(kind => SameTable(Names(kind), other.Names(kind)));
    public override bool Equals(object? obj) => Equals(obj as PresetCatalogMetadata);
    /// <summary>
    /// Only the label and the four table sizes are hashed. Catalogs that Equals treats as equal
    /// have equal labels and counts, so their hashes agree.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Label, StringComparer.Ordinal);
        foreach (var kind in AllKinds) hash.Add(Names(kind).Count);
        return hash.ToHashCode();
    }
    internal static PresetCatalogMetadata FromJson(System.Text.Json.JsonElement e)
    {
        WireRead.Object(e);
        var label = WireRead.Str(e, "label");
        var tables = new SortedDictionary<long, string>[4];
        for (var i = 0; i < AllKinds.Length; i++)
        {
            var table = new SortedDictionary<long, string>();
            // Each table's key is optional; a null result leaves the table empty.
            var entries = WireRead.OptList(e, RawName(AllKinds[i]), NameEntry);
            if (entries is not null)
            {
                // A table that is present must be non-empty.
                if (entries.Count == 0) throw new WireDecodeFailure("Names must be listed once each in ID order.");
                for (var j = 0; j < entries.Count; j++)
                {
                    // IDs must strictly increase, which also rules out duplicates. For example,
                    // [5, 5] and [7, 3] both throw at j = 1. Names are not checked here;
                    // ValidationErrors does that.
                    if (j > 0 && entries[j - 1].Id >= entries[j].Id) throw new WireDecodeFailure("Names must be listed once each in ID order.");
                    table[entries[j].Id] = entries[j].Name;
                }
            }
            tables[i] = table;
        }
        return new PresetCatalogMetadata(label, tables[0], tables[1], tables[2], tables[3]);
    }
    /// <summary>
    /// Each entry must be an object with an integer "id" and a string "name".
    /// </summary>
    private static (long Id, string Name) NameEntry(System.Text.Json.JsonElement e)
    {
        WireRead.Object(e);
        return (WireRead.Int(e, "id"), WireRead.Str(e, "name"));
    }
    private static SortedDictionary<long, string> Copy(IReadOnlyDictionary<long, string>? names) =>
        names is null ? new SortedDictionary<long, string>() : new(names.ToDictionary(p => p.Key, p => p.Value));
    /// <summary>
    /// Equal counts plus every left pair found with an equal value on the right means the tables
    /// hold the same pairs.
    /// </summary>
    private static bool SameTable(IReadOnlyDictionary<long, string> lhs, IReadOnlyDictionary<long, string> rhs) =>
        lhs.Count == rhs.Count && lhs.All(p => rhs.TryGetValue(p.Key, out var other) && other == p.Value);
}

/// <summary>Optional display-name lookup while the peer builds a library snapshot's catalog.</summary>
public sealed class PresetNameLookup
{
    /// <summary>
    /// One shared instance whose four delegates all return null.
    /// </summary>
    public static readonly PresetNameLookup None = new();
    public PresetNameLookup(Func<long, string?>? champion = null, Func<long, string?>? item = null,
        Func<long, string?>? rune = null, Func<long, string?>? spell = null)
    {
        // Null delegates are replaced with ones that return null, so Name never calls a null
        // delegate.
        Champion = champion ?? (_ => null);
        Item = item ?? (_ => null);
        Rune = rune ?? (_ => null);
        Spell = spell ?? (_ => null);
    }
    public Func<long, string?> Champion { get; }
    public Func<long, string?> Item { get; }
    public Func<long, string?> Rune { get; }
    public Func<long, string?> Spell { get; }
    public string? Name(PresetNameKind kind, long id) => kind switch
    {
        PresetNameKind.Champions => Champion(id),
        PresetNameKind.Items => Item(id),
        PresetNameKind.Runes => Rune(id),
        _ => Spell(id),
    };
}

/// <summary>A library's name, current revision, and content hash.</summary>
public sealed record PresetSyncTriple(Guid LibraryID, long Revision, string Digest);

/// <summary>Complete, self-validating contents of one side's preset library.</summary>
public sealed record PresetLibrarySnapshot
{
    /// <summary>
    /// Findings from the catalog and from each preset are merged into one list, so one call reports
    /// everything.
    /// </summary>
    public IReadOnlyList<string> ValidationErrors()
    {
        var errors = new List<string>();
        if (Schema != PresetSchema.Version) errors.Add("Unsupported preset schema " + ProtocolBytes.ToInvariant(Schema) + ".");
        // Revision zero is accepted; only negative values or values above
        // PresetSyncLimits.MaxRevision fail.
        if (Revision is < 0 or > PresetSyncLimits.MaxRevision) errors.Add("Library revision is out of range.");
        // Only the digest's form is checked here, not whether it matches the content.
        if (!IsLowercaseHexDigest(Digest)) errors.Add("Library digest is malformed.");
        errors.AddRange(Catalog.ValidationErrors(Entries));
        if (Entries.Count > PresetSyncLimits.MaxEntries) errors.Add("A library holds up to 50 presets.");
        // Compares the count of distinct IDs with the entry count, so any repeated ID triggers
        // this once.
        if (Entries.Select(e => e.Id).Distinct().Count() != Entries.Count) errors.Add("Two presets share one ID.");
        foreach (var preset in Entries)
        {
            // Each preset's schema errors are prefixed with its ID as a UUID string, to tell which
            // preset failed.
            var prefix = ProtocolText.UuidString(preset.Id) + ": ";
            errors.AddRange(preset.SchemaErrors().Select(e => prefix + e));
        }
        return errors;
    }
    public long Schema { get; }
    public Guid LibraryID { get; }
    public long Revision { get; }
    public string Digest { get; }
    public PresetCatalogMetadata Catalog { get; }
    public ProtocolList<BuildPreset> Entries { get; }
    /// <summary>
    /// Built on each access; as a record, it compares by value.
    /// </summary>
    public PresetSyncTriple Triple => new(LibraryID, Revision, Digest);
    /// <summary>A snapshot of these entries with its digest filled in.</summary>
    public static PresetLibrarySnapshot Create(Guid libraryID, long revision, PresetCatalogMetadata catalog, IEnumerable<BuildPreset> entries)
    {
        // The digest is computed from a snapshot whose Digest is still empty. WithDigest then
        // returns a copy carrying the result, and the schema is always the current version.
        var snapshot = new PresetLibrarySnapshot(PresetSchema.Version, libraryID, revision, string.Empty, catalog, new ProtocolList<BuildPreset>(entries));
        return snapshot.WithDigest(PresetSyncCodec.ComputeDigest(snapshot));
    }
    /// <summary>
    /// No checks are made here; FromJson builds through this constructor, and ValidationErrors is
    /// what rejects bad values.
    /// </summary>
    internal PresetLibrarySnapshot(long schema, Guid libraryID, long revision, string digest, PresetCatalogMetadata catalog,
        ProtocolList<BuildPreset> entries)
    {
        Schema = schema;
        LibraryID = libraryID;
        Revision = revision;
        Digest = digest;
        Catalog = catalog;
        Entries = entries;
    }
    /// <summary>A snapshot identical to this one but carrying a different digest.</summary>
    internal PresetLibrarySnapshot WithDigest(string digest) => new(Schema, LibraryID, Revision, digest, Catalog, Entries);
    /// <summary>
    /// Fields are read as-is without range checks, and "catalog" and "entries" are required.
    /// </summary>
    internal static PresetLibrarySnapshot FromJson(System.Text.Json.JsonElement e)
    {
        WireRead.Object(e);
        return new PresetLibrarySnapshot(
            WireRead.Int(e, "schema"),
            WireRead.Uuid(e, "libraryID"),
            WireRead.Int(e, "revision"),
            WireRead.Str(e, "digest"),
            PresetCatalogMetadata.FromJson(WireRead.Required(e, "catalog")),
            WireRead.List(e, "entries", BuildPreset.FromJson));
    }
    private static bool IsLowercaseHexDigest(string digest)
    {
        // Counted in graphemes, so a combined sequence counts as one character and fails the hex
        // test.
        var characters = ProtocolText.Graphemes(digest);
        // Requires exactly 64 hex digits with none uppercase. For example, 64 'a' characters pass,
        // but any 'F' fails.
        return characters.Count == 64
            && characters.All(c => ProtocolBytes.HexDigitValue(c) >= 0 && IsLowercase(c));
        static bool IsLowercase(string c) => !char.IsUpper(c[0]);
    }
}

/// <summary>One failure while building, validating, sending, or decoding a library.</summary>
public sealed record PresetSyncError
{
    /// <summary>
    /// Private, so errors come only from the factories below; fields a kind doesn't use keep their
    /// defaults.
    /// </summary>
    private PresetSyncError(PresetSyncErrorKind kind, string? part = null, ProtocolList<string>? errors = null,
        long bytes = 0, FrameErrorKind? frameKind = null, long frameLength = 0)
    {
        Kind = kind;
        Part = part;
        Errors = errors;
        Bytes = bytes;
        FrameKind = frameKind;
        FrameLength = frameLength;
    }
    public PresetSyncErrorKind Kind { get; }
    public string? Part { get; }
    public ProtocolList<string>? Errors { get; }
    public long Bytes { get; }
    public FrameErrorKind? FrameKind { get; }
    public long FrameLength { get; }
    /// <summary>
    /// The default arm covers Frame errors. For Invalid, the messages are joined with spaces, and a
    /// null list gives an empty text.
    /// </summary>
    public string Description => Kind switch
    {
        PresetSyncErrorKind.Malformed => "The preset library is malformed (" + Part + ").",
        PresetSyncErrorKind.Invalid => string.Join(" ", Errors ?? ProtocolList<string>.Empty),
        PresetSyncErrorKind.DigestMismatch => "The preset library doesn't match its digest.",
        PresetSyncErrorKind.TooLarge => "The preset library is too large to send (" + ProtocolBytes.ToInvariant(Bytes) + " bytes).",
        _ => "The preset library doesn't fit in one message.",
    };
    /// <summary>
    /// One shared instance, since this kind carries no data.
    /// </summary>
    public static PresetSyncError DigestMismatch { get; } = new(PresetSyncErrorKind.DigestMismatch);
    public static PresetSyncError Malformed(string part) => new(PresetSyncErrorKind.Malformed, part: part);
    public static PresetSyncError Invalid(IEnumerable<string> errors) => new(PresetSyncErrorKind.Invalid, errors: new ProtocolList<string>(errors));
    public static PresetSyncError TooLarge(long bytes) => new(PresetSyncErrorKind.TooLarge, bytes: bytes);
    /// <summary>
    /// Keeps only the frame error's kind and length.
    /// </summary>
    public static PresetSyncError Frame(FrameException error) => new(PresetSyncErrorKind.Frame, frameKind: error.Kind, frameLength: error.Length);
    public override string ToString() => Description;
}

/// <summary>An exception carrying one preset sync failure.</summary>
public sealed class PresetSyncException : Exception
{
    public PresetSyncError Error { get; }

    /// <summary>
    /// The exception message is the error's Description, so both read the same.
    /// </summary>
    public PresetSyncException(PresetSyncError error)
        : base(error.Description)
    {
        Error = error;
    }
}
