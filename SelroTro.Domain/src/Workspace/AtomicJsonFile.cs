using System.Text.Json;

namespace SelroTro.Domain.Workspace;

/// <summary>The two things every file-backed store in this namespace gets wrong when
/// done by hand: a crash mid-write leaves half a JSON document that every later read
/// treats as "no data", and "the file does not exist" and "the file is lying to us"
/// end up being the same answer.
///
/// A missing file and an unreadable file both come back as "absent", because there
/// really is nothing there either way — but the store decides what that means (a
/// fresh cache is a normal state; a failed download is not).
/// </summary>
internal static class AtomicJsonFile
{
    /// <summary>The last complete value, or null if there is no usable file.
    /// Never throws: a file the engine cannot read is a file that did not happen.</summary>
    public static T? TryRead<T>(string? path) where T : class
    {
        // A null path switches persistence off, so the store can run purely in memory.
        if (path == null) return null;
        try
        {
            if (!System.IO.File.Exists(path)) return null;
            // If the file contains the JSON literal null, this also returns null, and the caller
            // treats it the same as a missing file.
            return JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(path));
        }
        catch
        {
            // "Nothing was saved" and "something was saved but cannot be read" lead
            // to the same state here, and neither is allowed to break startup.
            return null;
        }
    }

    /// <summary>Returns true when the value is now the file's content.
    /// The value is written to a temp file first and only then moved over the target,
    /// so no name in the directory refers to a file that is not whole.</summary>
    public static bool TryWrite<T>(string? path, T value, Action<string>? log = null)
    {
        if (path == null) return false;
        try
        {
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            // Each write gets a unique temp name, so two concurrent writers never share a
            // half-written temp file. The last Move to finish wins.
            var temp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(value));
            // Move, not copy: on the same volume this is the rename the platform can
            // guarantee atomically, which is the whole point of writing to the temp
            // file first.
            System.IO.File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (System.Exception e)
        {
            // The temp file is not deleted on failure, so a failed write can leave a .tmp file
            // next to the target.
            log?.Invoke("Saving cache failed: " + e.Message);
            return false;
        }
    }
}
