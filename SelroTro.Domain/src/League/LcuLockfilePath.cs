/*
 * Turns a process image path into the lockfile path in its directory, or null when there is no
 * directory part.
 */
namespace SelroTro.Domain.League;

/// <summary>League Client writes <c>lockfile</c> beside <c>LeagueClientUx.exe</c>.</summary>
public static class LcuLockfilePath
{
    public static string? FromProcessImagePath(string? imagePath)
    {
        if (string.IsNullOrEmpty(imagePath))
            return null;

        var i = imagePath.LastIndexOfAny(['\\', '/']);
        if (i < 0)
            return null;

        var dir = imagePath[..i];
        // A separator at index zero, as in \app.exe, leaves an empty directory, so the result is
        // null.
        if (dir.Length == 0)
            return null;

        return dir + "\\lockfile";
    }
}
