/*
 * Keeps the preset library as one file in an absolute folder and runs every access inside
 * Exclusive. Exclusive first takes an in-process monitor, then opens a lock file with no sharing,
 * so threads and other processes touch the file one at a time. The Transaction passed to the body
 * is the only path to the file. Its Read reports absent, oversized or present bytes, WriteDurably
 * replaces the file through a temp file, and MoveAside renames it. Every failure surfaces as a
 * PresetStorageException whose PresetStorageFailure separates folder, lock, read, write and move
 * problems.
 */
using LorleNia.Windows.Phone.Platform;
using SelroTro.Domain.Phone.Presets;

namespace LorleNia.Windows.Phone.Presets;

/// <summary>
/// The preset library file on this PC: one <c>preset-library.json</c> in the presets folder,
/// read and written under the cross-process <c>.preset-library.lock</c>, replaced through a
/// flushed temporary file so a crash leaves the old or the new library, and moved aside (never
/// deleted) when it can't be read. File names come from <see cref="PresetStorageNames"/>.
/// </summary>
public sealed class NativePresetLibraryStorage : IPresetLibraryStorage
{
    /// <summary>
    /// Checked to be absolute in the constructor; the library, its lock and every temp file live
    /// directly inside it.
    /// </summary>
    private readonly string directory;
    /// <summary>
    /// Serializes callers within this process before any of them opens the lock file, so
    /// same-process threads wait on the monitor instead of using up lock-file retries.
    /// </summary>
    private readonly object gate = new();

    public NativePresetLibraryStorage(string directory)
    {
        // A relative path would resolve against the current directory, so null, empty and relative
        // values are all refused.
        if (string.IsNullOrEmpty(directory) || !Path.IsPathFullyQualified(directory))
            throw new ArgumentException("The presets folder must be an absolute path.", nameof(directory));
        this.directory = directory;
    }

    public static string DirectoryForThisBuild() => Path.Combine(PhonePrivateFile.AppDataDirectory(), "Presets");

    public static NativePresetLibraryStorage ForThisBuild() => new(DirectoryForThisBuild());

    private string LibraryPath => Path.Combine(directory, PresetLibraryStore.FileName);

    /// <summary>Creates the folder and removes temporary files a stopped writer left behind.</summary>
    public void Initialize()
    {
        // Runs under the same locks as a write, so a temp file is deleted only while no writer
        // here or in another process holds it. A file that still can't be deleted is left for a
        // later call.
        Exclusive(_ =>
        {
            foreach (var path in Directory.EnumerateFiles(directory))
            {
                if (PresetStorageNames.IsTempFileName(Path.GetFileName(path)))
                {
                    try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            return true;
        });
    }

    /// <summary>
    /// Creates the folder, checks that it is a plain directory, takes the lock file, and only then
    /// runs body. The lock stream is disposed when body returns or throws, which lets other
    /// processes in.
    /// </summary>
    public T Exclusive<T>(Func<IPresetLibraryTransaction, T> body)
    {
        ArgumentNullException.ThrowIfNull(body);
        lock (gate)
        {
            DirectoryInfo folder;
            try
            {
                folder = Directory.CreateDirectory(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new PresetStorageException(PresetStorageFailure.Directory);
            }
            if (!PhonePrivateFile.IsPlainDirectory(folder)) throw new PresetStorageException(PresetStorageFailure.Unsafe);

            using var held = TakeLock();
            return body(new Transaction(this));
        }
    }

    private FileStream TakeLock()
    {
        var path = Path.Combine(directory, PresetStorageNames.LockFileName);
        // A sharing failure is retried with a LockRetryDelay sleep until LockAttempts tries have
        // failed, which gives Busy. Access denied gives Unsafe and any other IO error gives Lock.
        // The lock file itself is never deleted.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when (PresetStorageNames.IsSharingViolation(ex.HResult) || ex.HResult == 32 || ex.HResult == 33)
            {
                if (attempt >= PresetStorageNames.LockAttempts) throw new PresetStorageException(PresetStorageFailure.Busy);
                Thread.Sleep(PresetStorageNames.LockRetryDelay);
            }
            catch (UnauthorizedAccessException)
            {
                throw new PresetStorageException(PresetStorageFailure.Unsafe);
            }
            catch (IOException)
            {
                throw new PresetStorageException(PresetStorageFailure.Lock);
            }
        }
    }

    /// <summary>
    /// Exclusive creates one for each body call, while both locks are held.
    /// </summary>
    private sealed class Transaction(NativePresetLibraryStorage owner) : IPresetLibraryTransaction
    {
        public PresetStorageRead Read()
        {
            try
            {
                var file = new FileInfo(owner.LibraryPath);
                if (!file.Exists) return PresetStorageRead.Absent.Instance;
                if (!PhonePrivateFile.IsPlainFile(file)) throw new PresetStorageException(PresetStorageFailure.Unsafe);
                // The size is checked before reading, so an oversized file is never loaded.
                if (file.Length > PresetStorageNames.MaxFileBytes) return PresetStorageRead.Oversized.Instance;
                // The length is checked again on the bytes actually read, in case the file grew
                // after the FileInfo was taken.
                var data = File.ReadAllBytes(file.FullName);
                return data.Length > PresetStorageNames.MaxFileBytes
                    ? PresetStorageRead.Oversized.Instance
                    : new PresetStorageRead.Present(data);
            }
            catch (FileNotFoundException)
            {
                // The file can vanish between the Exists check and the read, and that still counts
                // as absent.
                return PresetStorageRead.Absent.Instance;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new PresetStorageException(PresetStorageFailure.Read);
            }
        }

        public void WriteDurably(byte[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            // Each write uses a new Guid name opened with CreateNew, so it never opens an existing
            // file. IsTempFileName lets Initialize recognise these files when a writer stopped
            // halfway.
            var temp = Path.Combine(owner.directory, PresetStorageNames.TempFileName(Guid.NewGuid()));
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(data);
                    stream.Flush(flushToDisk: true);
                }
                // The rename runs only after the flush to disk, so the library path always names
                // either the old complete bytes or the new ones.
                File.Move(temp, owner.LibraryPath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The temp file is removed on a best-effort basis; if that also fails, Initialize
                // clears it later.
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw new PresetStorageException(PresetStorageFailure.Write);
            }
        }

        public void MoveAside(string fileName)
        {
            // The name is checked before any file operation, so a name outside the aside pattern
            // moves nothing.
            if (!PresetStorageNames.IsUnreadableAsideName(fileName)) throw new PresetStorageException(PresetStorageFailure.Move);
            try
            {
                // With overwrite false, an existing file of that name makes the move fail,
                // reported as Move, instead of replacing an earlier aside copy.
                File.Move(owner.LibraryPath, Path.Combine(owner.directory, fileName), overwrite: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new PresetStorageException(PresetStorageFailure.Move);
            }
        }
    }
}
