/*
 * Decides whether the program may start while an install may be under way, by reading two signals
 * up to a set number of times with a pause between reads. It returns true as soon as no install is
 * seen or the files are reported ready. A read that throws counts as Unknown, and Unknown never
 * permits a start on its own.
 */
using System;

namespace SelroTro.Domain.Updates;

public static class InstallStartupGuard
{
    public static readonly TimeSpan DefaultPause = TimeSpan.FromMilliseconds(100);
    public const int DefaultLooks = 3;

    public static bool MayStart(InstallSignal install, InstallSignal filesReady) =>
        install == InstallSignal.Absent || filesReady == InstallSignal.Present;

    public static bool ShouldStart(
        Func<InstallSignal> lookForInstall,
        Func<InstallSignal> lookForFilesReady,
        Action pause,
        int looks = DefaultLooks)
    {
        ArgumentNullException.ThrowIfNull(lookForInstall);
        ArgumentNullException.ThrowIfNull(lookForFilesReady);
        ArgumentNullException.ThrowIfNull(pause);
        ArgumentOutOfRangeException.ThrowIfLessThan(looks, 1);

        for (var look = 1; look <= looks; look++)
        {
            if (MayStart(Read(lookForInstall), Read(lookForFilesReady)))
                return true;
            // There is no pause after the last look, so three looks wait at most twice.
            if (look < looks) pause();
        }
        return false;
    }

    static InstallSignal Read(Func<InstallSignal> look)
    {
        try { return look(); }
        catch (Exception) { return InstallSignal.Unknown; }
    }
}
