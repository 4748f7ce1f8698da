/*
 * Runs silent update checks, installer downloads and the installer hand-off through a NetSparkle
 * updater whose appcast fetch, installer download and signature checks are replaced by local
 * components that share one transport and one verifier. CheckAsync asks NetSparkle for updates and
 * narrows the answer to the newest candidate the feed profile accepts, turning a recorded
 * transport failure into a failure kind. DownloadAsync allows one download at a time: it arms the
 * downloader and the verifier's file guard for one candidate and waits for NetSparkle's download
 * events to settle a single outcome. LaunchInstallerAsync likewise allows one hand-off at a time
 * and returns the launch result recorded on the updater.
 */
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

public sealed class NetSparkleUpdateEngine : IUpdateEngine, IDisposable
{
    private readonly UpdateFeedProfile _profile;
    private readonly StrictUpdateSignatureVerifier _verifier;
    private readonly UpdateTransport _transport;
    private readonly AuthenticatedInstallerDownloader _downloader;
    /// <summary>
    /// Allows one download at a time: the event handlers and the verifier's file guard set up in
    /// DownloadAsync belong to a single attempt, and two overlapping attempts would each receive
    /// the other's events.
    /// </summary>
    private readonly SemaphoreSlim _downloadLock = new(1, 1);
    /// <summary>
    /// Allows one hand-off at a time, so that Prepare, the failure handler and LastLaunchResult on
    /// the shared updater all belong to the same hand-off.
    /// </summary>
    private readonly SemaphoreSlim _launchLock = new(1, 1);
    private readonly RiftSparkleUpdater _sparkle;
    /// <summary>
    /// Called on every use through SafeInstalledVersion, so later checks see a changed installed
    /// version.
    /// </summary>
    private readonly Func<string> _installedVersion;
    private readonly string _directory;
    private readonly Action<string> _log;

    /// <summary>
    /// Passes a null handler and a null start delegate, which makes the internal constructor use
    /// the default HTTP handling and VerifiedInstallerLauncher.StartProcess.
    /// </summary>
    public NetSparkleUpdateEngine(string? publicKey, Func<string>? credential,
        Func<string> installedVersion, string downloadDirectory,
        Action<string>? log = null, UpdateFeedProfile? profile = null)
        : this(publicKey, credential, installedVersion, downloadDirectory, log, null, null, profile)
    {
    }

    /// <summary>
    /// A null profile selects PrivateBeta. It is assigned before the argument checks, which throw
    /// for a null version delegate or a null or empty directory.
    /// </summary>
    internal NetSparkleUpdateEngine(string? publicKey, Func<string>? credential,
        Func<string> installedVersion, string downloadDirectory,
        Action<string>? log, HttpMessageHandler? handler,
        Func<InstallerStartRequest, bool>? start, UpdateFeedProfile? profile = null)
    {
        _profile = profile ?? UpdateFeedProfile.PrivateBeta;
        ArgumentNullException.ThrowIfNull(installedVersion);
        ArgumentException.ThrowIfNullOrEmpty(downloadDirectory);

        _installedVersion = installedVersion;
        _directory = downloadDirectory;
        // A no-op logger means later code never has to check for null.
        _log = log ?? (_ => { });
        _verifier = new StrictUpdateSignatureVerifier(publicKey);
        _transport = new UpdateTransport(credential, handler, _profile);
        _downloader = new AuthenticatedInstallerDownloader(_transport);

        // The launcher checks installers with the same verifier that NetSparkle uses for
        // downloads.
        var launcher = new VerifiedInstallerLauncher(
            _verifier, start ?? VerifiedInstallerLauncher.StartProcess, _log, _profile);

        // NetSparkle downloads without installing, shows no UI and does not relaunch. The appcast
        // fetch and the installer download both go through _transport, so its cancellation and
        // last-failure state covers both. The configuration takes the installed version once,
        // here, while the filter reads it again on every call.
        _sparkle = new RiftSparkleUpdater(_verifier, launcher, _profile.AppcastUrl)
        {
            // The host configuration and assembly accessor keep NetSparkle
            // away from the calling assembly's metadata.
            Configuration = new SparkleHostConfiguration(new SparkleHostAssemblyAccessor(SafeInstalledVersion())),
            LogWriter = new QuietSparkleLogger(),
            UIFactory = null,
            UserInteractionMode = UserInteractionMode.DownloadNoInstall,
            RelaunchAfterUpdate = false,
            CheckServerFileName = false,
            TmpDownloadFilePath = downloadDirectory,
            AppCastDataDownloader = new AuthenticatedAppCastDownloader(_transport),
            UpdateDownloader = _downloader
        };
        _sparkle.AppCastHelper.AppCastFilter = new RiftAppCastFilter(SafeInstalledVersion, _profile);
    }

    /// <summary>
    /// The engine counts as configured only when the verifier built a checker from a well-formed
    /// key.
    /// </summary>
    public bool IsConfigured => _verifier.HasValidKeyInformation();

    /// <summary>
    /// Counts full installer reads, which happen only after the verifier's name, deferral and size
    /// checks pass.
    /// </summary>
    internal int InstallerFileReads => _verifier.FileReads;

    public async Task<UpdateCheckResult> CheckAsync()
    {
        var installed = SafeInstalledVersion();
        // An unparsable installed version, including the empty string returned when the delegate
        // fails, is a configuration failure and not "up to date".
        if (!IsConfigured || !UpdateVersion.TryParse(installed, out _))
            return UpdateCheckResult.Failed(UpdateFailureKind.Configuration);

        // Clears the previous failure so that the UpdateNotAvailable branch below judges only this
        // check.
        _transport.ResetFailure();
        NetSparkleUpdater.UpdateInfo result;
        try
        {
            // Silent mode down to NetSparkle itself: nothing here may become UI.
            result = await _sparkle.CheckForUpdatesQuietly(true).ConfigureAwait(false);
        }
        catch (Exception ex) { _log($"[Updates] check threw {ex.GetType().Name}"); return FeedFailure(); }

        switch (result.Status)
        {
            case UpdateStatus.UpdateAvailable:
                // NetSparkle may report an update, but the profile still picks the newest
                // candidate; if no candidate qualifies, the result is UpToDate.
                var candidate = _profile.SelectNewest(
                    result.Updates.Select(RiftAppCastFilter.ToCandidate), installed);
                return candidate is null
                    ? UpdateCheckResult.UpToDate
                    : UpdateCheckResult.Available(candidate);

            case UpdateStatus.UpdateNotAvailable:
            {
                // UpdateNotAvailable means up to date only when the transport recorded no failure
                // during this check; otherwise the recorded failure is reported.
                if (_transport.LastFailure is null) return UpdateCheckResult.UpToDate;
                return FeedFailure();
            }

            // Any other status is reported as the recorded transport failure, or as InvalidFeed
            // when none was recorded.
            default:
                return FeedFailure();
        }
    }

    public async Task<UpdateDownloadResult> DownloadAsync(UpdateCandidate candidate, CancellationToken deferral)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        if (!IsConfigured) return UpdateDownloadResult.Failed(UpdateFailureKind.Configuration);
        // The candidate is checked again against the current installed version before anything
        // touches the disk; if the profile rejects it, the result is InvalidFeed.
        if (_profile.Evaluate(candidate, SafeInstalledVersion()) is not UpdateRejection.None)
            return UpdateDownloadResult.Failed(UpdateFailureKind.InvalidFeed);

        // A failure becomes Deferred only when the caller's token has fired and the transport has
        // not been cancelled. If the token fired and Cancel() was also called, the result is
        // Failed(otherwise).
        UpdateDownloadResult FailedUnlessDeferred(UpdateFailureKind otherwise)
        {
            if (!deferral.IsCancellationRequested || _transport.IsCancelled)
                return UpdateDownloadResult.Failed(otherwise);
            return UpdateDownloadResult.Deferred;
        }

        // No token is passed here, so a deferred caller still waits for the lock and then returns
        // Deferred below.
        await _downloadLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Transport cancellation is checked before deferral, so Cancel() outranks a deferral.
            if (_transport.IsCancelled) return UpdateDownloadResult.Failed(UpdateFailureKind.Download);
            if (deferral.IsCancellationRequested) return UpdateDownloadResult.Deferred;

            var fileName = _profile.InstallerFileName(candidate.Version);
            // Installers of other versions are not kept beside the one verified here.
            RemoveStaleInstallers(fileName);

            var item = ToItem(candidate);
            // RunContinuationsAsynchronously keeps the await below from running inline on the
            // thread that raises NetSparkle's events.
            var completion = new TaskCompletionSource<UpdateDownloadResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Corrupt sets this flag and Errored reads it; it is an int so that Volatile can be
            // used across threads.
            var corrupt = 0;

            void Finished(AppCastItem a, string path)
            {
                // Only the first TrySetResult takes effect, so a later event cannot replace an
                // outcome that is already settled.
                completion.TrySetResult(UpdateDownloadResult.Ready(path));
            }

            // This only marks the file; the error event that follows decides the result.
            void Corrupt(AppCastItem a, string _) => Volatile.Write(ref corrupt, 1);

            void Canceled(AppCastItem a, string _) => completion.TrySetResult(FailedUnlessDeferred(UpdateFailureKind.Download));

            void Errored(AppCastItem a, string path, Exception exception)
            {
                // A transport failure keeps its kind and retry-after time even when the download
                // was deferred.
                if (exception is UpdateTransportException carried)
                    completion.TrySetResult(UpdateDownloadResult.Failed(carried.Failure.Kind, carried.Failure.RetryAfter));
                else if (Volatile.Read(ref corrupt) != 0)
                {
                    // The file failed verification: it is removed and never presented.
                    if (!string.IsNullOrEmpty(path)) UpdateTransport.TryDelete(path);
                    completion.TrySetResult(FailedUnlessDeferred(UpdateFailureKind.InvalidInstaller));
                }
                else
                    completion.TrySetResult(FailedUnlessDeferred(UpdateFailureKind.Download));
            }

            // The handlers are subscribed before the download starts so that no event is missed.
            _sparkle.DownloadFinished += Finished;
            _sparkle.DownloadedFileIsCorrupt += Corrupt;
            _sparkle.DownloadCanceled += Canceled;
            _sparkle.DownloadHadError += Errored;

            // The verifier's file-level methods are only legitimate while NetSparkle
            // is verifying this one file with this one candidate's signature.
            _verifier.GuardFile(fileName, deferral);
            try
            {
                // Arms the downloader with the expected length and the caller's deferral token for
                // this attempt.
                _downloader.Arm(candidate.Length, deferral);
                try
                {
                    Directory.CreateDirectory(_directory);
                    await _sparkle.InitAndBeginDownload(item).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log($"[Updates] download start threw {ex.GetType().Name}");
                    // If the download fails to start, that still settles the outcome, so the await
                    // below cannot hang.
                    completion.TrySetResult(FailedUnlessDeferred(UpdateFailureKind.Download));
                }

                // Some failures (cancellation during the verification of a file
                // that already exists from a deferred earlier version) never
                // reach NetSparkle's download task at all.
                if (!completion.Task.IsCompleted && !_downloader.WasInvoked)
                    completion.TrySetResult(UpdateDownloadResult.Failed(UpdateFailureKind.Download));

                // After the outcome, the engine also waits for the downloader's own completion, so
                // its work ends before the guard is released and the lock is freed.
                var result = await completion.Task.ConfigureAwait(false);
                await _downloader.Completion.ConfigureAwait(false);

                if (result is UpdateDownloadResult.ReadyResult)
                    _log($"[Updates] downloaded {candidate.Version} ({candidate.Length} bytes), enclosure signature valid");
                else if (result is UpdateDownloadResult.DeferredResult)
                    _log($"[Updates] download of {candidate.Version} deferred; nothing was kept");
                return result;
            }
            finally
            {
                // Clears the guard first, so later file checks are no longer tied to this file
                // name and deferral token.
                _verifier.ReleaseFile();
                // One registration per local, forever, would root every attempt's
                // completion source on RiftSparkleUpdater's invocation list after
                // this call returns.
                _sparkle.DownloadFinished -= Finished;
                _sparkle.DownloadedFileIsCorrupt -= Corrupt;
                _sparkle.DownloadCanceled -= Canceled;
                _sparkle.DownloadHadError -= Errored;
            }
        }
        finally
        {
            _downloadLock.Release();
        }
    }

    /// <summary>
    /// Hands the verified file to the installer.
    /// </summary>
    public async Task<UpdateLaunchResult> LaunchInstallerAsync(
        UpdateCandidate candidate, string installerPath, Func<bool> finalGate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(finalGate);
        // A missing path or an unconfigured verifier counts as an invalid installer, not as a
        // launch failure.
        if (!IsConfigured || string.IsNullOrEmpty(installerPath))
            return UpdateLaunchResult.InvalidInstaller;
        if (_profile.Evaluate(candidate, SafeInstalledVersion()) is not UpdateRejection.None)
            return UpdateLaunchResult.InvalidInstaller;

        // The lock is taken before the failure handler is attached, so only one hand-off's handler
        // is ever on the updater.
        await _launchLock.WaitAsync().ConfigureAwait(false);
        // Maps the two reasons FileNotFound and InvalidSignature to InvalidInstaller and every
        // other reason to Failed, recording the result on the updater for the read below.
        bool OnFailed(InstallUpdateFailureReason reason, string _)
        {
            _sparkle.Record(reason is InstallUpdateFailureReason.FileNotFound or InstallUpdateFailureReason.InvalidSignature
                ? UpdateLaunchResult.InvalidInstaller
                : UpdateLaunchResult.Failed);
            return false;
        }
        _sparkle.InstallUpdateFailed += OnFailed;
        try
        {
            // The gate, the version pin and the verification service must belong
            // only to this hand-off.
            _sparkle.Prepare(candidate, finalGate);
            // The catch below is for a host defect, which is still an incomplete hand-off.
            await _sparkle.InstallUpdate(ToItem(candidate), installerPath).ConfigureAwait(false);
            // The updater holds the result, whether it was recorded by OnFailed or by the updater
            // itself during InstallUpdate.
            var result = _sparkle.LastLaunchResult;
            // A verification refusal removes the file rather than leave it on
            // disk under a name that says it is the product.
            if (result == UpdateLaunchResult.InvalidInstaller) UpdateTransport.TryDelete(installerPath);
            return result;
        }
        catch (Exception ex)
        {
            _log($"[Updates] installer hand-off threw {ex.GetType().Name}");
            return UpdateLaunchResult.Failed;
        }
        finally
        {
            // The handler is removed before the lock is released, so the next hand-off starts with
            // none attached.
            _sparkle.InstallUpdateFailed -= OnFailed;
            _launchLock.Release();
        }
    }

    /// <summary>
    /// Marks the shared transport as cancelled, which DownloadAsync checks both before starting and
    /// when it classifies a failure.
    /// </summary>
    public void Cancel() => _transport.Cancel();

    public void Dispose() => _transport.Dispose();

    private UpdateCheckResult FeedFailure()
    {
        // Reads the failure recorded during the current check, because CheckAsync reset it
        // beforehand.
        var failure = _transport.LastFailure;
        // Without a recorded transport failure, a failed check is reported as InvalidFeed.
        return UpdateCheckResult.Failed(failure?.Kind ?? UpdateFailureKind.InvalidFeed, failure?.RetryAfter);
    }

    /// <summary>
    /// Turns a null result or an exception from the delegate into an empty string, which fails
    /// version parsing downstream.
    /// </summary>
    private string SafeInstalledVersion()
    {
        try
        {
            return _installedVersion() ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Rebuilds a NetSparkle item from a candidate, the reverse of RiftAppCastFilter.ToCandidate,
    /// with a fixed title.
    /// </summary>
    private static AppCastItem ToItem(UpdateCandidate candidate) => new()
    {
        Title = "LorleNia Beta " + candidate.Version,
        Version = candidate.Version,
        Channel = candidate.Channel,
        OperatingSystem = candidate.OperatingSystem,
        DownloadLink = candidate.DownloadUrl,
        DownloadSignature = candidate.Signature,
        UpdateSize = candidate.Length,
        IsCriticalUpdate = candidate.IsCritical,
    };

    /// <summary>
    /// Deletes only files whose names the profile parses as an installer of some version, and skips
    /// the kept name without regard to case; other files are left alone. I/O and access errors are
    /// ignored, so cleanup never stops the download.
    /// </summary>
    private void RemoveStaleInstallers(string keep)
    {
        try
        {
            if (!Directory.Exists(_directory)) return;
            foreach (var file in Directory.EnumerateFiles(_directory))
            {
                var name = Path.GetFileName(file);
                if (string.Equals(name, keep, StringComparison.OrdinalIgnoreCase)) continue;
                if (_profile.VersionFromInstallerFileName(name) is not null) UpdateTransport.TryDelete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
