/*
 * Keeps a local JSON preset library file, reading, creating, editing and repairing it under an
 * exclusive storage lock. Each public operation runs through Locked, which hands a transaction to
 * storage and turns storage failures into library errors. Inside, Commit and Delete read the
 * current file (writing a fresh empty library when it is absent), compare it with the caller's
 * base library, apply the change, bump the revision, trial-encode the result and write it durably.
 * The file is a two-key object wrapping the canonical sync body. DecodeFile returns null for
 * anything else, which readers report as Unreadable, and ResetUnreadableLibrary moves such a file
 * aside before starting over.
 */
namespace SelroTro.Domain.Phone.Presets;

using System.Text.Json;
using SelroTro.Domain.Phone.Protocol;

/// <summary>The outcome of reading the library file from storage.</summary>
public abstract record PresetStorageRead
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type, so Absent,
    /// Present and Oversized are the only outcomes.
    /// </summary>
    private PresetStorageRead() { }

    public sealed record Absent : PresetStorageRead
    {
        /// <summary>Gets the single absent-file outcome.</summary>
        public static Absent Instance { get; } = new();
    }

    /// <summary>
    /// Carries the raw file bytes, which ReadCurrent passes to DecodeFile.
    /// </summary>
    public sealed record Present(byte[] Data) : PresetStorageRead;

    public sealed record Oversized : PresetStorageRead
    {
        /// <summary>Gets the single too-large-file outcome.</summary>
        public static Oversized Instance { get; } = new();
    }
}

/// <summary>The use-case service over the local preset library file.</summary>
public sealed class PresetLibraryStore
{
    /// <summary>The catalog metadata bundled with this app build.</summary>
    public PresetCatalogMetadata Catalog { get; }

    /// <summary>
    /// Commit checks this only when adding a new entry, so an existing entry can still be replaced
    /// when the library holds 50 presets.
    /// </summary>
    public const int MaxPresets = 50;
    public const string FileName = "preset-library.json";
    /// <summary>
    /// Written into the file header, and DecodeFile requires this exact value; any other format
    /// number makes the file unreadable.
    /// </summary>
    public const int Format = 1;

    private readonly IPresetLibraryStorage _storage;
    private readonly Func<DateTimeOffset> _now;

    public PresetLibraryStore(
        IPresetLibraryStorage storage,
        PresetCatalogMetadata? catalog = null,
        Func<DateTimeOffset>? now = null)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        Catalog = catalog ?? new PresetCatalogMetadata(
            "Bundled offline catalog (2026-10 snapshot; may lag the current patch)");
        // The injectable clock supplies commit timestamps, draft timestamps and the move-aside
        // file name.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The timestamped move-aside name.</summary>
    public static string UnreadableFileName(long milliseconds) =>
        "preset-library.unreadable-" +
        milliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".json";

    /// <summary>
    /// If no file exists yet, this writes and returns an empty library at revision 0 as a side
    /// effect of loading.
    /// </summary>
    public PresetLibrary Load() => Locked(ReadOrInitialize);

    public BuildPreset NewDraft(PresetLibrary library)
    {
        var existing = library.Entries.Select(static e => e.Name);
        var id = Guid.NewGuid();
        var now = DraftMilliseconds();
        // The draft is not saved here; it only reaches the file through Commit.
        return PresetRules.Blank(PresetNames.Unique("New preset", existing), id, now, Catalog.Label);
    }

    public BuildPreset TemplateDraft(BuildPreset source, PresetLibrary library)
    {
        var existing = library.Entries.Select(static e => e.Name);
        // Every field is copied except the Id, which is new so that Commit adds an entry rather
        // than replacing the source.
        return source with
        {
            Id = Guid.NewGuid(),
            Name = PresetNames.Unique(source.Name, existing),
            CatalogLabel = Catalog.Label,
        };
    }

    /// <summary>Create or replace one preset under externally supplied publication names.</summary>
    public PresetLibrary Commit(BuildPreset draft, PresetLibrary baseLibrary, PresetNameLookup? names = null) =>
        Locked(transaction =>
        {
            var current = ReadOrInitialize(transaction);
            // Optimistic concurrency: if the file changed since the caller loaded baseLibrary, the
            // Conflict error carries the current library so the caller can retry against it.
            if (current.Triple != baseLibrary.Triple)
            {
                throw Fail(PresetLibraryError.Conflict(current));
            }

            // Name, label and timestamp are set before validation, so the rules check exactly what
            // would be stored.
            var entry = draft with
            {
                Name = SelroTro.Domain.Phone.Protocol.PresetSchema.SanitizedName(draft.Name),
                CatalogLabel = Catalog.Label,
                UpdatedAtMs = SelroTro.Domain.Phone.Protocol.PresetSchema.Milliseconds(_now()),
            };
            var errors = PresetRules.AllErrors(entry);
            if (errors.Count > 0)
            {
                throw Fail(PresetLibraryError.Invalid(errors));
            }

            var lookupName = PresetNames.Key(entry.Name);
            // Entries with the same Id are skipped, so re-saving or renaming a preset does not
            // collide with its own stored copy.
            if (current.Entries.Any(e => e.Id != entry.Id && PresetNames.Key(e.Name) == lookupName))
            {
                throw Fail(PresetLibraryError.DuplicateName);
            }

            var entries = current.Entries.ToList();
            // A matching Id is replaced in place and keeps its position; otherwise the entry is
            // appended. Example: at 50 entries, editing an existing preset succeeds but a new
            // draft fails with TooMany.
            var index = entries.FindIndex(e => e.Id == entry.Id);
            if (index >= 0)
            {
                entries[index] = entry;
            }
            else if (entries.Count >= MaxPresets)
            {
                throw Fail(PresetLibraryError.TooMany);
            }
            else
            {
                entries.Add(entry);
            }

            return Publish(transaction, entries, current, names);
        });

    public PresetLibrary Delete(Guid id, PresetLibrary baseLibrary, PresetNameLookup? names = null) =>
        Locked(transaction =>
        {
            var current = ReadOrInitialize(transaction);
            if (current.Triple != baseLibrary.Triple)
            {
                throw Fail(PresetLibraryError.Conflict(current));
            }

            // Failing here keeps the revision unchanged when there is nothing to delete.
            if (current.Entry(id) is null)
            {
                throw Fail(PresetLibraryError.NotFound);
            }

            return Publish(transaction, current.Entries.Where(e => e.Id != id).ToList(), current, names);
        });

    public PresetLibrary ResetUnreadableLibrary() =>
        Locked(transaction =>
        {
            try
            {
                // A successful read, including an absent file that yields null, means there is
                // nothing to reset. Only an Unreadable error is swallowed; ResetNotNeeded and
                // every other library error propagate.
                ReadCurrent(transaction);
                throw Fail(PresetLibraryError.ResetNotNeeded);
            }
            catch (PresetLibraryException ex) when (ex.Error.Kind == PresetLibraryErrorKind.Unreadable)
            {
            }

            var fileName = UnreadableFileName(
                SelroTro.Domain.Phone.Protocol.PresetSchema.Milliseconds(_now()));
            // The old file is moved rather than deleted, so its contents stay on disk under the
            // timestamped name.
            try { transaction.MoveAside(fileName); }
            catch (Exception ex) when (ex is not PresetLibraryException)
            { throw Fail(PresetLibraryError.StorageFailed("couldn't move the unreadable library aside")); }

            // Once the move has happened, any failure to write the new library is reported with
            // the moved-aside file name.
            try { return Initialize(transaction); }
            catch (Exception)
            { throw Fail(PresetLibraryError.ResetIncomplete(fileName)); }
        });

    /// <summary>The exact UTF-8 local file bytes.</summary>
    public static byte[] FileData(PresetLibrarySnapshot snapshot)
    {
        // The output is the header, then the canonical body, then a closing brace; for example the
        // header is {"format":1,"library": and the final byte closes that outer object.
        var header = System.Text.Encoding.UTF8.GetBytes(
            "{\"format\":" + Format + ",\"library\":");
        var body = PresetSyncCodec.CanonicalBody(snapshot, true);
        var bytes = new byte[header.Length + body.Length + 1];
        header.CopyTo(bytes, 0);
        body.CopyTo(bytes, header.Length);
        bytes[^1] = (byte)'}';
        return bytes;
    }

    /// <summary>Total decoder; null means corrupt rather than trusted.</summary>
    public static PresetLibrarySnapshot? DecodeFile(ReadOnlyMemory<byte> data)
    {
        using var document = WireJson.TryParseValidText(data);
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var root = document.RootElement;
        var keys = WireRead.Keys(root);
        // Exactly these two keys are accepted; an extra or missing key makes the file corrupt.
        if (keys.Count != 2 || !keys.Contains("format") || !keys.Contains("library"))
        {
            return null;
        }

        // Only the listed decoding exception types become null; any other exception propagates to
        // the caller.
        try
        {
            if (WireRead.Int(root.GetProperty("format")) != Format)
            {
                return null;
            }

            return PresetSyncCodec.DecodeSnapshot(root.GetProperty("library"));
        }
        catch (Exception ex) when (
            ex is PresetSyncException or WireDecodeFailure or JsonException or
            InvalidOperationException or FormatException or ArgumentException or
            KeyNotFoundException or OverflowException)
        {
            return null;
        }
    }

    private T Locked<T>(Func<IPresetLibraryTransaction, T> body)
    {
        try
        {
            return _storage.Exclusive(body);
        }
        catch (PresetStorageException ex)
        {
            // Storage failure kinds not listed here are reported as a lock failure.
            var error = ex.Failure switch
            {
                PresetStorageFailure.Busy => PresetLibraryError.Busy,
                PresetStorageFailure.Directory => PresetLibraryError.StorageFailed("directory"),
                PresetStorageFailure.Read => PresetLibraryError.StorageReadFailed,
                PresetStorageFailure.Unsafe => PresetLibraryError.StorageUnsafe,
                PresetStorageFailure.Write => PresetLibraryError.StorageFailed("write"),
                PresetStorageFailure.Move => PresetLibraryError.StorageFailed("couldn't move the unreadable library aside"),
                _ => PresetLibraryError.StorageFailed("lock"),
            };
            throw Fail(error);
        }
    }

    /// <summary>
    /// An absent file is created, but an unreadable one throws instead of being overwritten,
    /// leaving repair to ResetUnreadableLibrary.
    /// </summary>
    private PresetLibrary ReadOrInitialize(IPresetLibraryTransaction transaction) =>
        ReadCurrent(transaction) ?? Initialize(transaction);

    private static PresetLibrary? ReadCurrent(IPresetLibraryTransaction transaction)
    {
        PresetStorageRead read;
        // Storage and library exceptions pass through unchanged so Locked can map them; anything
        // else thrown by Read becomes StorageReadFailed.
        try { read = transaction.Read(); }
        catch (Exception ex) when (ex is not PresetStorageException and not PresetLibraryException)
        { throw Fail(PresetLibraryError.StorageReadFailed); }

        return read switch
        {
            PresetStorageRead.Absent => null,
            PresetStorageRead.Oversized => throw Fail(PresetLibraryError.Unreadable),
            PresetStorageRead.Present(var data) =>
                DecodeFile(data) is { } snapshot
                    ? new PresetLibrary(snapshot)
                    : throw Fail(PresetLibraryError.Unreadable),
            _ => throw Fail(PresetLibraryError.StorageReadFailed),
        };
    }

    private PresetLibrary Initialize(IPresetLibraryTransaction transaction)
    {
        // A new library gets a fresh LibraryID, revision 0, no entries and only the current
        // catalog label.
        var snapshot = PresetLibrarySnapshot.Create(
            Guid.NewGuid(), 0, new PresetCatalogMetadata(Catalog.Label),
            Array.Empty<BuildPreset>());
        Write(transaction, snapshot);
        return new PresetLibrary(snapshot);
    }

    private PresetLibrary Publish(
        IPresetLibraryTransaction transaction,
        IReadOnlyList<BuildPreset> entries,
        PresetLibrary current,
        PresetNameLookup? names)
    {
        // Refusing at the limit keeps Revision + 1 from going past MaxRevision.
        if (current.Revision >= PresetSyncLimits.MaxRevision)
        {
            throw Fail(PresetLibraryError.RevisionOverflow);
        }

        // Catalog metadata is rebuilt from the new entry list, with PresetNameLookup.None when the
        // caller gives no names.
        var catalog = current.Snapshot.Catalog.Referencing(
            entries,
            Catalog.Label,
            names ?? PresetNameLookup.None);
        var next = PresetLibrarySnapshot.Create(
            current.LibraryID,
            current.Revision + 1,
            catalog,
            entries);
        try
        {
            // This trial encoding is discarded; it exists so that a snapshot which fails to encode
            // for sync is not written. Size failures become TooLarge with their byte or frame
            // length, and other failures become Invalid.
            _ = PresetSyncCodec.EncodeSnapshotEnvelope(next);
        }
        catch (PresetSyncException ex)
        {
            throw Fail(ex.Error switch
            {
                { Kind: PresetSyncErrorKind.TooLarge } error => PresetLibraryError.TooLarge(error.Bytes),
                { Kind: PresetSyncErrorKind.Frame, FrameKind: FrameErrorKind.FrameTooLarge } error =>
                    PresetLibraryError.TooLarge(error.FrameLength),
                var error => PresetLibraryError.Invalid(new[] { error.Description }),
            });
        }

        Write(transaction, next);
        return new PresetLibrary(next);
    }

    private static void Write(IPresetLibraryTransaction transaction, PresetLibrarySnapshot snapshot)
    {
        // The whole file is rewritten from the snapshot; any non-library exception becomes a write
        // failure.
        try { transaction.WriteDurably(FileData(snapshot)); }
        catch (Exception ex) when (ex is not PresetLibraryException)
        { throw Fail(PresetLibraryError.StorageFailed("write")); }
    }

    private long DraftMilliseconds()
    {
        var now = SelroTro.Domain.Phone.Protocol.PresetSchema.Milliseconds(_now());
        // A clock value outside the accepted millisecond range is replaced with 0.
        return SelroTro.Domain.Phone.Protocol.PresetSchema.IsMilliseconds(now) ? now : 0;
    }

    private static PresetLibraryException Fail(PresetLibraryError error) => new(error);
}
