/*
 * Declares the preset library's storage seams and error enums. All storage work runs inside
 * Exclusive, which hands the body a transaction that can read, write durably or move a file aside.
 * Exclusive returns whatever the body returns.
 */
namespace SelroTro.Domain.Phone.Presets;

public static class BundledCatalog
{
    public const string Label = "Bundled offline catalog (2026-10 snapshot; may lag the current patch)";
}

public interface IPresetLibraryStorage
{
    /// <summary>
    /// Because T is generic, a body can pass any result, such as an outcome or an error value,
    /// straight back to the caller.
    /// </summary>
    T Exclusive<T>(Func<IPresetLibraryTransaction, T> body);
}

public interface IPresetLibraryTransaction
{
    PresetStorageRead Read();
    void WriteDurably(byte[] data);
    void MoveAside(string fileName);
}

public enum PresetItemEditError
{
    BlockFull,
    AlreadyInBlock,
    TooManyBlocks,
    NoSuchBlock,
}

public enum PresetLibraryErrorKind
{
    Busy,
    Unreadable,
    Conflict,
    Invalid,
    DuplicateName,
    TooMany,
    NotFound,
    RevisionOverflow,
    TooLarge,
    ResetNotNeeded,
    StorageFailed,
    StorageUnsafe,
    StorageReadFailed,
    ResetIncomplete,
}

/// <summary>
/// NotLoaded is the first member, so a default PresetLibraryLoadState reads as NotLoaded.
/// </summary>
public enum PresetLibraryLoadState
{
    NotLoaded,
    Loading,
    Ready,
    Unreadable,
    Failed,
}

public enum PresetLibraryOperationKind
{
    Load,
    Reset,
    Save,
    Delete,
}

public enum PresetSaveOutcomeKind
{
    Created,
    Updated,
    Deleted,
    Reset,
}

public enum PresetStorageFailure
{
    Busy,
    Directory,
    Lock,
    Read,
    Write,
    Move,
    Unsafe,
}

public enum RuneValidationErrorKind
{
    WrongPerkCount,
    UnknownStyle,
    SameStyleTwice,
    KeystoneNotInPrimary,
    PrimaryRowMismatch,
    SecondaryNotInSubStyle,
    SecondarySameRow,
    ShardRowMismatch,
}
