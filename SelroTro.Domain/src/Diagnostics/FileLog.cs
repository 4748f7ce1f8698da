using System.Globalization;

namespace SelroTro.Domain.Diagnostics;

/// <summary>
/// A tiny, dependency-free file logger for field diagnostics.
/// <para>Storage: <c>%LocalAppData%\LorleNia\logs\app-YYYYMMDD.log</c> unless a directory
/// is configured first through <see cref="TryConfigureDirectory"/>. Until then the logger
/// initialises itself lazily on first use.</para>
/// <para>Daily rotation: a day's entries land in that day's <c>app-YYYYMMDD.log</c> until the
/// date rolls. Each file is capped at 5 MB (checked every <see cref="LengthCheckEvery"/>
/// writes); once the cap is reached a single notice is written and further entries for that
/// day are dropped. Each (re)open prunes log files older than 7 days.
/// All entry points are best effort and non-throwing.</para>
/// </summary>
public static class FileLog
{
    /// <summary>
    /// 5 MB is 5 × 1024 × 1024 = 5,242,880 bytes; a file counts as full only once its length
    /// exceeds this.
    /// </summary>
    private const long MaxBytesPerFile = 5 * 1024 * 1024;

    /// <summary>
    /// The retention window: each (re)open deletes <c>app-*.log</c> files whose last write
    /// is older than this.
    /// </summary>
    private const int PruneAfterDays = 7;

    /// <summary>
    /// Probing the file size on every write would cost a stat per line, so the cap can overshoot by
    /// up to this many entries.
    /// </summary>
    private const int LengthCheckEvery = 200;

    private static readonly object Gate = new();
    /// <summary>
    /// An empty string marks a directory that could not be used, which keeps later calls from
    /// retrying the setup.
    /// </summary>
    private static string? _directory; // null until configured or lazily initialised
    private static string? _path;
    private static DateTime _fileDate;
    private static bool _capReached;
    private static int _writesSinceLengthCheck;

    /// <summary>TODAY's log path (rolling to a new date's file first, so this is the file
    /// now receiving lines); null when the file log couldn't be placed at all.</summary>
    public static string CurrentLogPath
    {
        // The getter may roll to a new date's file, so it takes the same lock as the writer.
        get { lock (Gate) { EnsureInitialized(); return _path!; } }
    }

    /// <summary>
    /// Sets the log directory, creating it if needed. Applied once; false (no change) when a
    /// directory is already set. A path problem leaves the logger without a file.
    /// </summary>
    public static bool TryConfigureDirectory(string directory)
    {
        lock (Gate)
        {
            // Any non-null value counts as already set, including the empty-string failure marker,
            // so a failed lazy bootstrap also blocks later configuration.
            if (_directory is not null)
                return false;
            try
            {
                string dir = Path.GetFullPath(directory);
                Directory.CreateDirectory(dir);
                // The field is assigned after CreateDirectory so a throwing path never leaves a
                // half-set directory behind.
                _directory = dir; // applied only once the path proved good
                RollToDate(DateTime.Now.Date);
                return true;
            }
            catch
            {
                // Marks the directory as unusable; EnsureInitialized then returns early and Write
                // drops entries instead of retrying.
                _directory = string.Empty;
                _path = null;
                return false;
            }
        }
    }

    /// <summary>Appends one timestamped line. Never throws (IO failures are swallowed —
    /// this must not be able to crash a hot path).</summary>
    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                EnsureInitialized(); // first write ever bootstraps itself if still unset
                if (_path is null || _capReached)
                    return;
                // The counter is pre-incremented, so the first size probe happens on the 200th
                // write after a roll.
                if (++_writesSinceLengthCheck >= LengthCheckEvery)
                {
                    _writesSinceLengthCheck = 0;
                    var info = new FileInfo(_path);
                    if (info.Exists && info.Length > MaxBytesPerFile)
                    {
                        // The flag is set before the notice is appended, so the notice is written
                        // at most once per file, and every later call returns early until the date
                        // rolls.
                        _capReached = true;
                        File.AppendAllText(_path, Stamp("FileLog: daily 5 MB cap reached — further entries dropped"));
                        return;
                    }
                }
                File.AppendAllText(_path, Stamp(message));
            }
        }
        catch
        {
            // Diagnostics must never take the overlay down.
        }
    }

    /// <summary>
    /// The per-entry text: the local timestamp (<c>yyyy-MM-dd HH:mm:ss.fff</c>, invariant
    /// formatting), one space, the message and a newline.
    /// </summary>
    private static string Stamp(string message) =>
        $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {message}{Environment.NewLine}";

    /// <summary>
    /// Lazy bootstrap when no directory was configured: uses
    /// <c>%LocalAppData%\LorleNia\logs</c>. Once a directory is set, rolls to TODAY's
    /// dated file whenever the date has changed, so a process that stays up across midnight
    /// keeps logging into the new day's file.
    /// </summary>
    private static void EnsureInitialized()
    {
        // The date is read once, so the comparison and the new file name use the same day even at
        // midnight.
        DateTime today = DateTime.Now.Date;
        if (_directory is not null)
        {
            if (_directory.Length == 0)
                return; // no usable directory
            // Checking the date here is what makes a process running past midnight switch to the
            // new day's file.
            if (today == _fileDate && _path is not null)
                return; // still the right day's file — the cheapest common path
            RollToDate(today);
            return;
        }

        try
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Without a local app-data folder there is nowhere to log, so the logger disables
            // itself.
            if (string.IsNullOrEmpty(local))
            {
                _directory = string.Empty;
                return;
            }
            string dir = Path.Combine(local, "LorleNia", "logs");
            Directory.CreateDirectory(dir);
            _directory = dir;
            RollToDate(today);
        }
        catch
        {
            _directory = string.Empty;
            _path = null;
        }
    }

    // Caller holds Gate. Points the log at today's dated file and resets the per-file
    // bookkeeping (cap state and write counter).
    private static void RollToDate(DateTime today)
    {
        string dir = _directory!;
        _path = Path.Combine(dir, "app-" + today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
        _fileDate = today;
        // A new day's file starts uncapped; the probe below restores the cap when reopening a file
        // that is already over the limit.
        _capReached = false;
        _writesSinceLengthCheck = 0;
        try
        {
            var info = new FileInfo(_path);
            if (info.Exists && info.Length > MaxBytesPerFile)
                _capReached = true;
        }
        catch
        {
            // a failed size probe must not stop logging
        }
        // Pruning runs on every roll, so a long-lived process also cleans up once per day.
        Prune(dir);
    }

    // Deletes app-*.log files whose last write is older than the retention window.
    // Swallowed as a whole: cleanup must never block startup or the writer.
    private static void Prune(string dir)
    {
        try
        {
            // The cutoff is relative to the current time, not midnight, so a file is deleted once
            // its last write is more than 7 × 24 hours old.
            DateTime cutoff = DateTime.Now.AddDays(-PruneAfterDays);
            foreach (string file in Directory.EnumerateFiles(dir, "app-*.log"))
                if (File.GetLastWriteTime(file) < cutoff)
                    File.Delete(file);
        }
        catch
        {
            // logging must never become the thing that breaks startup
        }
    }
}
