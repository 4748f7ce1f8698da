using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SelroTro.Domain.Phone.Presets;

namespace LorleNia.Windows.Phone.Presets;

/// <summary>
/// File-name and lock constants shared by the store and its tests. Kept in one place so the
/// classifier's temporary-output and unreadable-aside sweeps agree with the names the writer
/// uses, and so neither can drift into matching the other's files.
/// </summary>
public static partial class PresetStorageNames
{
    /// <summary>
    /// Prefix and suffix of a writer's temporary output. The 32-hex middle distinguishes a live
    /// or orphaned writer temp from any other dot-prefixed file.
    /// </summary>
    private const string TempPrefix = ".preset-library.json.";

    /// <summary>
    /// With the 32-character "N" form of a Guid, a full name looks like ".preset-library.json."
    /// followed by 32 lowercase hex digits and ".tmp".
    /// </summary>
    private const string TempSuffix = ".tmp";

    public static string TempFileName(Guid id) => TempPrefix + id.ToString("N") + TempSuffix;

    /// <summary>
    /// The "N" format emits lowercase hex, so the pattern accepts lowercase only, and \A and \z
    /// anchor the whole name.
    /// </summary>
    [GeneratedRegex(@"\A\.preset-library\.json\.[0-9a-f]{32}\.tmp\z", RegexOptions.CultureInvariant)]
    private static partial Regex TempNamePattern();

    /// <summary>
    /// A null name returns false rather than throwing, so callers can pass raw directory entries.
    /// </summary>
    public static bool IsTempFileName(string name) => name is not null && TempNamePattern().IsMatch(name);

    /// <summary>
    /// At most 19 digits bounds the counter to the length of a long; overflow past its maximum is
    /// caught by TryParse below.
    /// </summary>
    [GeneratedRegex(@"\Apreset-library\.unreadable-[0-9]{1,19}\.json\z", RegexOptions.CultureInvariant)]
    private static partial Regex UnreadablePattern();

    /// <summary>
    /// The unreadable-quarantine file-name shape (which decimal counter is a valid suffix), shared
    /// so the retry, read-only, and sweep paths all agree on which names are quarantine asides.
    /// </summary>
    public static bool IsUnreadableAsideName(string name) =>
        name is not null
        && UnreadablePattern().IsMatch(name)
        && long.TryParse(
                name.AsSpan("preset-library.unreadable-".Length,
                    name.Length - "preset-library.unreadable-".Length - ".json".Length),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out long counter)
        && counter >= 0
        && PresetLibraryStore.UnreadableFileName(counter) == name;

    /// <summary>.lock contention retry count: 25 attempts, 2 ms apart.</summary>
    public const int LockAttempts = 25;

    /// <summary>Delay between lock retries; <see cref="LockAttempts"/> sets how many waits can cost the caller.</summary>
    public static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(2);

    /// <summary>
    /// Cap on the preset library file's size. Checked against the file's metadata before its
    /// contents are read, so an oversized file (a planted or hand-edited library) is refused
    /// without being loaded into memory.
    /// </summary>
    public const int MaxFileBytes = 1_048_576;

    /// <summary>
    /// Name of the cross-store advisory lock file, shared with the classifier's temp-file sweep
    /// so the sweep can recognise the dot-prefixed file a concurrent writer is still using.
    /// </summary>
    public const string LockFileName = ".preset-library.lock";

    /// <summary>HRESULT SHARING_VIOLATION (0x80070020); REPLACE_LOCKED (0x80070021) kept for parity.</summary>
    public static bool IsSharingViolation(int hresult) =>
        (hresult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
        && ((hresult & 0xFFFF) is 0x20 or 0x21);
}
