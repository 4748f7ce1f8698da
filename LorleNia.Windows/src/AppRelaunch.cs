using System;
using System.Diagnostics;
using System.Threading;
using SelroTro.Domain.Diagnostics;

namespace LorleNia.Windows;

/// <summary>
/// The restart that applies a language change: the running copy starts its replacement and
/// quits; the replacement waits for it to let go of the single-instance mutex instead of
/// taking itself for a second launch. The running copy's process id travels in an
/// environment variable, so the replacement's arguments stay those of a normal launch.
/// </summary>
public static class AppRelaunch
{
    /// <summary>Environment variable that carries the predecessor's process id to the replacement.</summary>
    public const string ParentPidVariable = "LORLENIA_RELAUNCH_PARENT_PID";

    /// <summary>How long the replacement waits for its predecessor to exit and release the mutex.</summary>
    public static readonly TimeSpan PredecessorTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The predecessor's process id when this process was started by <see cref="TryStartReplacement"/>,
    /// else null. The variable is cleared, so a process this one starts later does not inherit it.
    /// </summary>
    public static int? TakeParentPid()
    {
        var raw = Environment.GetEnvironmentVariable(ParentPidVariable);
        if (raw is null) return null;
        Environment.SetEnvironmentVariable(ParentPidVariable, null);
        return int.TryParse(raw, out var pid) && pid > 0 && pid != Environment.ProcessId ? pid : null;
    }

    /// <summary>
    /// Waits for the predecessor to exit, then takes <paramref name="singleInstanceMutex"/>.
    /// True when this process now owns it; false when the predecessor still holds it at the timeout.
    /// </summary>
    public static bool WaitForPredecessor(Mutex singleInstanceMutex, int parentPid)
        => WaitForPredecessor(singleInstanceMutex, parentPid, PredecessorTimeout);

    internal static bool WaitForPredecessor(Mutex singleInstanceMutex, int parentPid, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(singleInstanceMutex);
        var clock = Stopwatch.StartNew();
        try
        {
            using var parent = Process.GetProcessById(parentPid);
            parent.WaitForExit(timeout);
        }
        catch (ArgumentException)
        {
            // The predecessor has already exited.
        }
        catch (InvalidOperationException)
        {
            // The predecessor exited between the lookup and the wait.
        }

        var left = timeout - clock.Elapsed;
        try
        {
            return singleInstanceMutex.WaitOne(left > TimeSpan.Zero ? left : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // The predecessor ended without releasing the mutex; ownership passes to this process.
            return true;
        }
    }

    /// <summary>
    /// Starts a new copy of this executable that will wait for this process to exit. False
    /// (nothing started) when the executable path is unknown or the start fails.
    /// </summary>
    public static bool TryStartReplacement()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            FileLog.Write("AppRelaunch: executable path unknown — no replacement started");
            return false;
        }
        try
        {
            var start = new ProcessStartInfo(exe) { UseShellExecute = false };
            start.Environment[ParentPidVariable] = Environment.ProcessId.ToString();
            using var replacement = Process.Start(start);
            return replacement is not null;
        }
        catch (Exception exception)
        {
            FileLog.Write("AppRelaunch: replacement start failed: " + exception.GetType().Name);
            return false;
        }
    }
}
