/*
 * Runs the WPF application's launch and exit. OnStartup refuses any recognized launch switch, then
 * uses a named mutex to decide whether this copy becomes the running instance. A later copy
 * forwards any account callback and signals the running copy to show its window, then shuts down.
 * The running instance starts a background listener for that signal, an activation pipe feeding an
 * inbox, and process-wide exception logging, then builds MainWindow and AppShell and attaches the
 * inbox once the shell has started. Timings are logged against a stopwatch started at OnStartup
 * entry, and OnExit disposes these resources unless the launch was refused.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using LorleNia.Windows.Localization;
using LorleNia.Windows.Phone.Activation;
using LorleNia.Windows.Simulation;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Diagnostics;
using SelroTro.Domain.Updates;
using System.Windows;
using System.Windows.Threading;

namespace LorleNia.Windows;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the name to the current logon session, so copies running in other
    /// sessions do not count as this instance.
    /// </summary>
    private const string SingleInstanceMutexName =
        @"Local\LorleNia.Windows.PublicBeta.SingleInstance";
    /// <summary>
    /// The same name is opened by SignalFirstInstanceToShow in a later copy and waited on by the
    /// listener in the running copy.
    /// </summary>
    private const string ShowWindowEventName =
        @"Local\LorleNia.Windows.PublicBeta.ShowWindow";

    // Timestamp taken at the end of the constructor; reported from OnStartup.
    private readonly long _rawCtorEndTs;
    // Timestamp taken while fields are initialized, before the constructor body.
    private readonly long _rawFieldInitTs = Stopwatch.GetTimestamp();

    private AppShell? _appShell;
    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _showWindowEvent;
    private AccountActivationInbox? _activationInbox;
    private AccountActivationPipeServer? _activationServer;
    /// <summary>
    /// Set at the end of OnStartup, or by the first dispatcher exception, so the startup error
    /// dialog appears at most once and only before startup finishes.
    /// </summary>
    private bool _startupCompleted;
    /// <summary>
    /// When true, OnExit skips all cleanup because none of the resources were created.
    /// </summary>
    private bool _launchRefused;
    private int _suppressedDispatcherExceptions;
    /// <summary>
    /// MinValue makes the first dispatcher exception always pass the one-minute check and be
    /// logged.
    /// </summary>
    private DateTime _lastDispatcherExceptionLogAt = DateTime.MinValue;

    public App()
    {
        _rawCtorEndTs = Stopwatch.GetTimestamp();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        var onStartupEnteredTs = Stopwatch.GetTimestamp();
        base.OnStartup(e);
        var launch = LaunchSwitchRecognizer.Classify(e.Args, Environment.ProcessPath);
        // The language fallback is only announced for a normal launch; a refused launch still
        // needs the language for its message.
        AppLanguage.InitializeOnce(announceFallback: launch == LaunchSwitch.None);
        // Only a normal launch reads a parent id; null here means a later copy will not wait for a
        // predecessor below.
        var spawningParent = launch == LaunchSwitch.None ? AppRelaunch.TakeParentPid() : null;
        if (launch != LaunchSwitch.None)
        {
            // OnStartup returns right after the refusal, so no window, mutex or listener is
            // created.
            RefuseLaunch(launch, "is only available in local-development builds, " +
                                 "so nothing was started");
            return;
        }
        var wallClockStart = DateTimeOffset.UtcNow;
        var startupClock = Stopwatch.StartNew();
        // An account link in the arguments (the sign-in or billing callback) is handed to the
        // phone companion: by this copy when it starts, else forwarded to the running copy.
        var phoneLaunch = PhoneAppLaunch.Classify(e.Args);
        FileLog.Write($"App: startup — version {AppVersionInfo.Current}, " +
                      $"OS {Environment.OSVersion}");
        LogTiming(
            $"App: timing OnStartup entered utc={wallClockStart:O} " +
            $"pid={Environment.ProcessId} firstLogWriteMs={Ms(startupClock)} " +
            "(clock t=0 is OnStartup entry; process creation time is NOT in-app)");

        bool createdNew;
        try
        {
            // With initial ownership requested, this thread owns the mutex only when createdNew is
            // true; otherwise another process created it and this copy does not own it.
            _singleInstanceMutex = new Mutex(
                true, SingleInstanceMutexName, out createdNew);
            if (!createdNew && spawningParent is { } parent)
            {
                // A relaunched instance waits for its predecessor to release
                // the single-instance mutex.
                createdNew = AppRelaunch.WaitForPredecessor(_singleInstanceMutex, parent);
            }
            BuildIdentity.HasExclusiveInstance = createdNew;
        }
        catch (Exception mutexError)
        {
            FileLog.Write(
                "App: single-instance mutex unavailable — continuing without " +
                "single-instancing: " + mutexError.Message);
            // If the mutex cannot be created, the copy behaves as the only instance, so the app
            // still starts.
            createdNew = true;
        }

        // Only a copy that would actually run checks the installer mutexes; a later copy just
        // signals and exits.
        if (createdNew && !InstallAllowsStart())
        {
            FileLog.Write("App: an installer or uninstaller is changing this app's " +
                          "files — not starting");
            // The mutex is released before shutting down so a later launch can claim it.
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
            Shutdown();
            return;
        }

        if (!createdNew)
        {
            if (phoneLaunch.Kind == PhoneAppLaunchKind.Callback && phoneLaunch.Activation is { } callback)
            {
                FileLog.Write("App: second instance with an account callback — forwarding it");
                // Only a Callback-kind launch that carries an activation is forwarded, and the
                // user sees a dialog only when delivery reports NotDelivered.
                if (PhoneAppNative.ForwardCallback(callback) == PhoneAppForwardOutcome.NotDelivered)
                {
                    MessageBox.Show(TExtension.Translate(PhoneAppCallbackForwarder.NotDeliveredText),
                        "LorleNia", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            FileLog.Write(
                "App: second instance — signaling the running instance to " +
                "open its window");
            // The running copy is asked to show its window even after a callback was forwarded.
            SignalFirstInstanceToShow();
            Shutdown();
            return;
        }

        StartupTrace.Begin(startupClock, Dispatcher);
        StartupTrace.AppIntervals(_rawFieldInitTs, _rawCtorEndTs, onStartupEnteredTs);

        try
        {
            // AutoReset means each Set releases one wait and resets, so every later launch
            // triggers one OpenMainWindow call.
            _showWindowEvent = new EventWaitHandle(
                initialState: false, EventResetMode.AutoReset, ShowWindowEventName);
            StartShowWindowListener(_showWindowEvent);
        }
        catch (Exception eventError)
        {
            FileLog.Write(
                "App: show-window listener unavailable — a second launch won't " +
                "surface this instance: " + eventError.Message);
        }

        // Account callbacks that later launches forward arrive through the pipe; they wait in the
        // inbox until the shell attaches to it, as does this launch's own activation.
        try
        {
            // The inbox is created before the server that posts into it, and this launch's own
            // activation is posted right away to wait for the shell.
            _activationInbox = new AccountActivationInbox();
            _activationServer = new AccountActivationPipeServer(_activationInbox);
            FileLog.Write($"App: account activation pipe {_activationServer.Start()}");
            if (phoneLaunch.Activation is { } activation)
            {
                _activationInbox.Post(activation);
            }
        }
        catch (Exception activationError)
        {
            FileLog.Write("App: account activation pipe unavailable: " + activationError.GetType().Name);
        }

        DispatcherUnhandledException += (_, args) =>
        {
            // Example: exceptions at 0:00, 0:20, 0:50 and 1:05 log the first, count the next two,
            // then log the fourth with a note of 2 suppressed.
            var now = DateTime.Now;
            // Log at most one exception per minute and count the rest, so a
            // repeating failure doesn't flood the log.
            if (now - _lastDispatcherExceptionLogAt >= TimeSpan.FromMinutes(1))
            {
                var suppressed = _suppressedDispatcherExceptions;
                _suppressedDispatcherExceptions = 0;
                _lastDispatcherExceptionLogAt = now;
                var note = suppressed > 0
                    ? $" ({suppressed} more suppressed since the last logged one)"
                    : string.Empty;
                FileLog.Write(
                    $"App: unhandled dispatcher exception{note}: {args.Exception}");
            }
            else
            {
                _suppressedDispatcherExceptions++;
            }

            // Keep the app running; the details are recorded in FileLog.
            args.Handled = true;
            // A dialog appears only for the first exception raised before startup completes; later
            // ones are only logged.
            if (!_startupCompleted)
            {
                _startupCompleted = true;
                MessageBox.Show(
                    TExtension.Translate(
                        "LorleNia hit an error while starting and may not be " +
                        "fully functional.\n\nDetails were written to:\n{0}",
                        FileLog.CurrentLogPath ?? TExtension.Translate("(log unavailable)")),
                    "LorleNia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            FileLog.Write($"App: unobserved task exception: {args.Exception}");
            // Marking it observed stops the runtime from escalating the exception.
            args.SetObserved();
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // This handler only records the failure; it cannot keep the process from terminating.
            FileLog.Write(
                $"App: fatal unhandled exception (process terminating=" +
                $"{args.IsTerminating}): {args.ExceptionObject}");
        };

        LogTiming($"App: timing pre-construct (mutex/listener/nets) t={Ms(startupClock)}ms");
        // Each snapshot of Elapsed lets Ms(startupClock, sw) report how long the following step
        // took.
        var sw = startupClock.Elapsed;
        var mainWindow = new MainWindow();
        LogTiming($"App: timing new MainWindow() took {Ms(startupClock, sw)}ms t={Ms(startupClock)}ms");

        EventHandler? onContentRendered = null;
        // The handler removes itself, so only the first render is logged; it is declared null
        // first so the lambda can refer to itself.
        onContentRendered = (_, __) =>
        {
            mainWindow.ContentRendered -= onContentRendered;
            var utc = DateTimeOffset.UtcNow;
            var pid = Environment.ProcessId;
            var line = $"App: timing MainWindow ContentRendered t={Ms(startupClock)}ms " +
                       $"utc={utc:O} pid={pid}";
            StartupTrace.Mark("ContentRendered.anchor");
            LogTiming(line);
            StartupTrace.FlushAfterFirstRender(Dispatcher);
        };
        mainWindow.ContentRendered += onContentRendered;

        sw = startupClock.Elapsed;
        _appShell = new AppShell(mainWindow);
        LogTiming($"App: timing new AppShell() took {Ms(startupClock, sw)}ms t={Ms(startupClock)}ms");

        sw = startupClock.Elapsed;
        _appShell.Start();
        LogTiming($"App: timing AppShell.Start() took {Ms(startupClock, sw)}ms t={Ms(startupClock)}ms");
        if (_activationInbox is not null)
        {
            // The inbox is attached after Start, so activations posted earlier wait in the inbox
            // until this point.
            _appShell.AttachActivationInbox(_activationInbox);
        }

        // From here on, dispatcher exceptions are logged without showing the startup dialog.
        _startupCompleted = true;
        StartupTrace.EndOfOnStartup(Dispatcher);
        FileLog.Write("App: startup complete");
    }

    private static string Ms(Stopwatch clock, TimeSpan since = default)
        => (clock.Elapsed - since).TotalMilliseconds.ToString("F1");

    private static void LogTiming(string message)
    {
        // Any logging failure is swallowed so timing lines can never break startup.
        try { FileLog.Write(message); } catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_launchRefused)
        {
            base.OnExit(e);
            return;
        }

        FileLog.Write("App: exiting");
        // The pipe server is disposed before the inbox it posts into is closed.
        _activationServer?.Dispose();
        _activationInbox?.Close();
        _appShell?.Dispose();
        _showWindowEvent?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Exits without starting the app, with the distinct non-zero exit code 64:
    /// nothing ran, so it must not read as a normal exit or, to a deploy script,
    /// as a successful launch.
    /// </summary>
    private void RefuseLaunch(LaunchSwitch launch, string reason)
    {
        // Set first so OnExit, reached through Shutdown below, skips cleanup of resources that
        // were never created.
        _launchRefused = true;
        var message =
            $"LorleNia: {LaunchSwitchRecognizer.Describe(launch)} {reason}.";

        // Report the refusal to a console caller, if there is one.
        try
        {
            Console.Error.WriteLine(message);
        }
        catch
        {
            // No console: the dialog is the only receiver left.
        }

        // The dialog stands until a person dismisses it; the deadline keeps an
        // unattended launch from hanging, and the exit code reports the refusal.
        var refuseDeadline = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // If nobody dismisses the dialog within 20 seconds, the process exits at once with the
        // refused exit code.
        refuseDeadline.Tick += (_, __) => Environment.Exit(LaunchSwitchRecognizer.RefusedExitCode);
        refuseDeadline.Start();

        MessageBox.Show(message, "LorleNia",
            MessageBoxButton.OK, MessageBoxImage.Error);
        // Stopping the timer once the dialog is closed lets Shutdown below set the exit code
        // instead.
        refuseDeadline.Stop();

        // Passing the code keeps the process from exiting with 0.
        Shutdown(LaunchSwitchRecognizer.RefusedExitCode);
    }

    /// <summary>
    /// Whether no installer or uninstaller owns this app's files right now,
    /// judged by the setup mutexes. See <see cref="InstallStartupGuard"/>.
    /// </summary>
    private static bool InstallAllowsStart()
        => InstallStartupGuard.ShouldStart(
            () => LookForMutex(@"Local\LorleNia.Windows.PublicBeta.Setup"),
            () => LookForMutex(@"Local\LorleNia.Windows.PublicBeta.Setup.FilesReady"),
            () => Thread.Sleep(InstallStartupGuard.DefaultPause),
            3);

    private static InstallSignal LookForMutex(string name)
    {
        try
        {
            // The check only tests whether the named mutex exists; the opened handle is disposed
            // right away without waiting on it.
            if (!Mutex.TryOpenExisting(name, out var mutex))
            {
                return InstallSignal.Absent;
            }

            mutex.Dispose();
            return InstallSignal.Present;
        }
        catch (Exception)
        {
            // Any open failure, for example access denied, is passed on as Unknown for
            // InstallStartupGuard to weigh.
            return InstallSignal.Unknown;
        }
    }

    /// <summary>
    /// Tells the already-running window process to surface itself.
    /// </summary>
    private static void SignalFirstInstanceToShow()
    {
        try
        {
            // If no running copy has created the event, nothing is signaled and nothing is logged.
            if (EventWaitHandle.TryOpenExisting(ShowWindowEventName, out var running))
            {
                using (running)
                {
                    running.Set();
                }
            }
        }
        catch (Exception ex)
        {
            FileLog.Write(
                "App: failed to signal the running instance: " + ex.Message);
        }
    }

    private void StartShowWindowListener(EventWaitHandle handle)
    {
        var listener = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Blocks until a later launch calls Set on the same named event.
                    handle.WaitOne();
                }
                catch (ObjectDisposedException)
                {
                    // The loop ends when the wait throws ObjectDisposedException because the
                    // handle has been disposed.
                    break;
                }

                // The window is opened on the UI thread; if the shell does not exist yet, the null
                // check skips the call.
                Dispatcher.BeginInvoke(() =>
                {
                    FileLog.Write(
                        "App: show-window signal received from a second launch");
                    _appShell?.OpenMainWindow();
                });
            }
        })
        {
            // As a background thread, the listener does not keep the process alive at exit.
            IsBackground = true,
            Name = "LorleNia.ShowWindowListener",
        };
        listener.Start();
    }
}
