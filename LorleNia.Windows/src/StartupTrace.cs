using System.Diagnostics;
using System.Windows.Threading;
using SelroTro.Domain.Diagnostics;

namespace LorleNia.Windows;

/// <summary>
/// Startup timing: spans and marks taken from <see cref="Begin"/> until the first render has been
/// flushed to the log. Outside that window <see cref="Start"/> returns 0 and every End call is a
/// no-op, so the probes cost nothing in steady state. Each entry carries a level (1 = top-level
/// step, higher = finer); <see cref="Detail"/> is the finest.
/// </summary>
public static class StartupTrace
{
    public const int Detail = 5;

    private static readonly object Gate = new();
    private static readonly List<string> Lines = new();
    private static Stopwatch? s_clock;
    private static volatile bool s_active;
    private static int s_imageObserverClaimed;

    /// <summary>Starts tracing; times are reported against <paramref name="clock"/>.</summary>
    public static void Begin(Stopwatch clock, Dispatcher dispatcher)
    {
        lock (Gate)
        {
            s_clock = clock;
            Lines.Clear();
        }
        s_active = true;
        Record($"begin thread={dispatcher.Thread.ManagedThreadId}");
    }

    /// <summary>The intervals before OnStartup: field initializers to constructor end to OnStartup entry.</summary>
    public static void AppIntervals(long fieldInitTs, long ctorEndTs, long onStartupTs)
    {
        if (!s_active) return;
        Record($"App.ctor {Ms(ctorEndTs - fieldInitTs)}ms, ctor→OnStartup {Ms(onStartupTs - ctorEndTs)}ms");
    }

    public static void Mark(string name)
    {
        if (!s_active) return;
        Record($"mark {name}");
    }

    /// <summary>A span start: the current timestamp while tracing, else 0.</summary>
    public static long Start() => s_active ? Stopwatch.GetTimestamp() : 0;

    public static void End(string tag, long start, int level = 1, string? detail = null)
    {
        if (start == 0 || !s_active) return;
        var elapsed = Ms(Stopwatch.GetTimestamp() - start);
        Record($"L{level} {tag} {elapsed}ms" + (detail is null ? "" : $" {detail}"));
    }

    /// <summary>Ends a span only for the first tick of a repeating loop (the flag goes 0 → 1 once).</summary>
    public static void EndTick(string tag, long start, ref int firstTickFlag)
    {
        if (start == 0) return;
        if (Interlocked.Exchange(ref firstTickFlag, 1) != 0) return;
        End(tag + ".first", start);
    }

    public static void EndCount(string tag, long start, int level, int count) =>
        End(tag, start, level, $"count={count}");

    /// <summary>Only the first caller gets to observe an image load to completion.</summary>
    public static bool TryClaimImageObserver() =>
        s_active && Interlocked.CompareExchange(ref s_imageObserverClaimed, 1, 0) == 0;

    public static void ImageCompleted(long start, int pixelWidth, int pixelHeight) =>
        End("Image.Completed", start, 2, $"{pixelWidth}x{pixelHeight}");

    public static void EndOfOnStartup(Dispatcher dispatcher) => Mark("OnStartup.end");

    /// <summary>
    /// Once the dispatcher has gone idle after the first render, writes the collected entries to
    /// the log and stops tracing.
    /// </summary>
    public static void FlushAfterFirstRender(Dispatcher dispatcher)
    {
        if (!s_active) return;
        dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            Mark("FirstRender.idle");
            s_active = false;
            string[] lines;
            lock (Gate)
            {
                lines = Lines.ToArray();
                Lines.Clear();
            }
            foreach (var line in lines)
                FileLog.Write("StartupTrace: " + line);
        }));
    }

    private static void Record(string text)
    {
        lock (Gate)
        {
            var t = s_clock is { } clock ? clock.Elapsed.TotalMilliseconds.ToString("F1") : "?";
            Lines.Add($"t={t}ms {text}");
        }
    }

    private static string Ms(long ticks) => (ticks * 1000.0 / Stopwatch.Frequency).ToString("F1");
}
