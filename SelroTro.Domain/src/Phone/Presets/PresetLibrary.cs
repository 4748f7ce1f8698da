/*
 * Wraps a snapshot of the preset library and exposes its identity, revision, digest, entries and
 * sync triple by reading them from that snapshot. Failures are PresetLibraryError values: kinds
 * that carry no data are shared static instances, while Conflict, Invalid, TooLarge, StorageFailed
 * and ResetIncomplete are built by factories that fill only the field their message needs.
 * Description turns each kind into user-facing text. PresetLibraryException carries an error
 * through a throw so a catcher can recover the typed value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Presets;

/// <summary>
/// Record equality compares only Snapshot, because every other member is a computed property.
/// </summary>
public sealed record PresetLibrary(PresetLibrarySnapshot Snapshot)
{
    public PresetLibrarySnapshot Snapshot { get; init; } = Snapshot;

    public Guid LibraryID => Snapshot.LibraryID;
    public long Revision => Snapshot.Revision;
    public string Digest => Snapshot.Digest;
    public ProtocolList<BuildPreset> Entries => Snapshot.Entries;
    public PresetSyncTriple Triple => Snapshot.Triple;
    /// <summary>
    /// Linear scan that returns the first entry with a matching id, or null when none matches; with
    /// duplicate ids only the first is ever found.
    /// </summary>
    public BuildPreset? Entry(Guid id) => Entries.FirstOrDefault(e => e.Id == id);
}

public sealed record PresetLibraryError
{
    /// <summary>
    /// Private, so the static members below are the only way to build an error; each one sets just
    /// its own field and leaves the rest null or zero.
    /// </summary>
    PresetLibraryError(
        PresetLibraryErrorKind kind,
        PresetLibrary? current = null,
        ProtocolList<string>? errors = null,
        long bytes = 0,
        string? reason = null,
        string? archiveFileName = null)
    {
        this.Kind = kind;
        this.Current = current;
        this.Errors = errors;
        this.Bytes = bytes;
        this.Reason = reason;
        this.ArchiveFileName = archiveFileName;
    }

    public PresetLibraryErrorKind Kind { get; }
    public PresetLibrary? Current { get; }
    public ProtocolList<string>? Errors { get; }
    public long Bytes { get; }
    public string? Reason { get; }
    public string? ArchiveFileName { get; }

    /// <summary>
    /// Kinds without a payload share one instance each, so every Busy error is the same object.
    /// </summary>
    public static PresetLibraryError Busy { get; } = new(PresetLibraryErrorKind.Busy);
    public static PresetLibraryError Unreadable { get; } = new(PresetLibraryErrorKind.Unreadable);
    public static PresetLibraryError StorageUnsafe { get; } = new(PresetLibraryErrorKind.StorageUnsafe);
    public static PresetLibraryError StorageReadFailed { get; } = new(PresetLibraryErrorKind.StorageReadFailed);
    public static PresetLibraryError DuplicateName { get; } = new(PresetLibraryErrorKind.DuplicateName);
    public static PresetLibraryError TooMany { get; } = new(PresetLibraryErrorKind.TooMany);
    public static PresetLibraryError NotFound { get; } = new(PresetLibraryErrorKind.NotFound);
    public static PresetLibraryError RevisionOverflow { get; } = new(PresetLibraryErrorKind.RevisionOverflow);
    public static PresetLibraryError ResetNotNeeded { get; } = new(PresetLibraryErrorKind.ResetNotNeeded);

    public static PresetLibraryError Conflict(PresetLibrary current) =>
        new(PresetLibraryErrorKind.Conflict, current: current);
    /// <summary>
    /// Description joins these messages with single spaces, so two messages "A." and "B." become
    /// "A. B.".
    /// </summary>
    public static PresetLibraryError Invalid(IEnumerable<string> errors) =>
        new(PresetLibraryErrorKind.Invalid, errors: new ProtocolList<string>(errors));
    public static PresetLibraryError TooLarge(long bytes) =>
        new(PresetLibraryErrorKind.TooLarge, bytes: bytes);
    public static PresetLibraryError StorageFailed(string reason) =>
        new(PresetLibraryErrorKind.StorageFailed, reason: reason);
    /// <summary>
    /// Internal, so only code in this assembly can report a reset that archived the old file but
    /// failed to create a new one.
    /// </summary>
    internal static PresetLibraryError ResetIncomplete(string archiveFileName) =>
        new(PresetLibraryErrorKind.ResetIncomplete, archiveFileName: archiveFileName);

    /// <summary>
    /// Kinds not listed fall back to the enum name. For StorageFailed the reason is placed inside
    /// parentheses: StorageFailed("unknown") reads "couldn't be saved (unknown)", and a null reason
    /// leaves the parentheses empty.
    /// </summary>
    public string Description => Kind switch
    {
        PresetLibraryErrorKind.Busy => "The preset library is busy. Try again.",
        PresetLibraryErrorKind.Unreadable => "The preset library couldn't be read. Nothing was changed.",
        PresetLibraryErrorKind.Conflict =>
            "The preset library changed in another window. Review it and save again.",
        PresetLibraryErrorKind.Invalid => string.Join(" ", Errors ?? ProtocolList<string>.Empty),
        PresetLibraryErrorKind.DuplicateName => "Another preset already has this name.",
        PresetLibraryErrorKind.TooMany => "You can keep up to 50 presets.",
        PresetLibraryErrorKind.NotFound => "This preset is no longer in the library.",
        PresetLibraryErrorKind.RevisionOverflow =>
            "The preset library can't be changed any more. Reset it to continue.",
        PresetLibraryErrorKind.TooLarge =>
            "The preset library would be too large to send to your iPhone. Shorten or remove a preset.",
        PresetLibraryErrorKind.ResetNotNeeded => "The preset library is readable or missing. Reload it to continue.",
        PresetLibraryErrorKind.StorageFailed => "The preset library couldn't be saved (" + Reason + "). Nothing was changed.",
        PresetLibraryErrorKind.StorageUnsafe =>
            "The preset library may be a link or folder, or have incompatible ownership or permissions. Restore a private preset library file and reload.",
        PresetLibraryErrorKind.StorageReadFailed =>
            "The preset library couldn't be read. Close any program using it, check access to the preset folder, and reload.",
        PresetLibraryErrorKind.ResetIncomplete =>
            "The original preset library was moved to " + ArchiveFileName +
            ", but a new library couldn't be created. Reload to try creating a new library.",
        _ => Kind.ToString()
    };

    public override string ToString() => Description;
}

/// <summary>
/// The exception message is the error's Description, taken once when the exception is built.
/// </summary>
public sealed class PresetLibraryException(PresetLibraryError error) : Exception(error.Description)
{
    public PresetLibraryError Error { get; } = error;
}

/// <summary>
/// The message comes from the failure's own ToString.
/// </summary>
public sealed class PresetStorageException(PresetStorageFailure failure) : Exception(failure.ToString())
{
    public PresetStorageFailure Failure { get; } = failure;
}
