// Stand-in for the NetSparkleUpdater package (not served by any registry here): the updater that
// LorleNia.Windows' Updates/ code subclasses, with only the members it calls. It checks the signed
// appcast, downloads and verifies the installer, and hands it to RunDownloadedInstaller.
using System.ComponentModel;
using System.Diagnostics;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater;

public class SparkleUpdater
{
    private readonly string _appcastUrl;
    private readonly ISignatureVerifier _verifier;

    public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
    {
        ArgumentException.ThrowIfNullOrEmpty(appcastUrl);
        _appcastUrl = appcastUrl;
        _verifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
    }

    public Configuration? Configuration { get; set; }
    public ILogger? LogWriter { get; set; }
    public IUIFactory? UIFactory { get; set; }
    public UserInteractionMode UserInteractionMode { get; set; } = UserInteractionMode.DownloadNoInstall;
    public bool RelaunchAfterUpdate { get; set; }
    /// <summary>When true, the downloader is asked for the server's file name before the URL's own leaf.</summary>
    public bool CheckServerFileName { get; set; }
    /// <summary>The folder installers are downloaded into (the system temp folder when unset).</summary>
    public string? TmpDownloadFilePath { get; set; }
    public IAppCastDataDownloader? AppCastDataDownloader { get; set; }
    public IUpdateDownloader? UpdateDownloader { get; set; }
    public AppCastHelper AppCastHelper { get; } = new();

    public event DownloadEvent? DownloadFinished;
    public event DownloadEvent? DownloadedFileIsCorrupt;
    public event DownloadEvent? DownloadCanceled;
    public event DownloadErrorEvent? DownloadHadError;
    public event InstallUpdateFailure? InstallUpdateFailed;

    /// <summary>Fetches the appcast and its detached signature (the feed URL + ".signature"), verifies
    /// the signature over the feed text, reads the items and filters them. A feed that could not be fetched
    /// reports UpdateNotAvailable; one that fails its signature or cannot be read reports CouldNotDetermine.</summary>
    public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions = false)
    {
        var downloader = AppCastDataDownloader ?? throw new InvalidOperationException("No appcast downloader is set.");
        try
        {
            var appcast = await downloader.DownloadAndGetAppCastDataAsync(_appcastUrl).ConfigureAwait(false);
            if (string.IsNullOrEmpty(appcast))
            {
                Log("appcast could not be fetched");
                return new UpdateInfo(UpdateStatus.UpdateNotAvailable);
            }

            var signature = await downloader.DownloadAndGetAppCastDataAsync(_appcastUrl + ".signature").ConfigureAwait(false);
            if (string.IsNullOrEmpty(signature)
                || _verifier.VerifySignatureOfString(signature.Trim(), appcast) != ValidationResult.Valid)
            {
                Log("appcast signature is missing or does not verify");
                return new UpdateInfo(UpdateStatus.CouldNotDetermine);
            }

            var items = AppCastHelper.ParseItems(appcast);
            if (items is null)
            {
                Log("appcast could not be read");
                return new UpdateInfo(UpdateStatus.CouldNotDetermine);
            }

            var offered = AppCastHelper.FilterItems(items, Configuration?.InstalledVersion,
                Configuration?.LastVersionSkipped, ignoreSkippedVersions);
            return new UpdateInfo(offered.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, offered);
        }
        finally
        {
            Configuration?.TouchCheckTime();
        }
    }

    /// <summary>Downloads the item's installer through <see cref="UpdateDownloader"/> into
    /// <see cref="TmpDownloadFilePath"/>, verifies its signature and raises DownloadFinished, or
    /// DownloadedFileIsCorrupt followed by DownloadHadError, DownloadCanceled or DownloadHadError.
    /// A file already at the path that verifies is reported finished without a new download.</summary>
    public async Task InitAndBeginDownload(AppCastItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var downloader = UpdateDownloader ?? throw new InvalidOperationException("No update downloader is set.");
        string? path = null;
        try
        {
            var uri = new Uri(item.DownloadLink ?? string.Empty, UriKind.Absolute);
            path = await DownloadPathAsync(item, uri).ConfigureAwait(false);

            if (File.Exists(path))
            {
                if (_verifier.VerifySignatureOfFile(item.DownloadSignature ?? string.Empty, path) == ValidationResult.Valid)
                {
                    Log("installer already downloaded and valid");
                    DownloadFinished?.Invoke(item, path);
                    return;
                }
                File.Delete(path);
            }

            var target = path;
            void Completed(object? sender, AsyncCompletedEventArgs e)
            {
                downloader.DownloadFileCompleted -= Completed;
                OnDownloadCompleted(item, target, e);
            }
            downloader.DownloadFileCompleted += Completed;
            try
            {
                await downloader.DownloadFile(uri, path).ConfigureAwait(false);
            }
            catch
            {
                downloader.DownloadFileCompleted -= Completed;
                throw;
            }
        }
        catch (Exception ex)
        {
            Log($"download failed: {ex.GetType().Name}");
            DownloadHadError?.Invoke(item, path, ex);
        }
    }

    /// <summary>Checks that the downloaded installer is present and verifies, then runs it.</summary>
    public async Task InstallUpdate(AppCastItem item, string? installPath = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        var path = installPath;
        if (string.IsNullOrEmpty(path) && Uri.TryCreate(item.DownloadLink, UriKind.Absolute, out var uri))
            path = await DownloadPathAsync(item, uri).ConfigureAwait(false);

        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            InstallUpdateFailed?.Invoke(InstallUpdateFailureReason.FileNotFound, path);
            return;
        }
        if (_verifier.VerifySignatureOfFile(item.DownloadSignature ?? string.Empty, path) != ValidationResult.Valid)
        {
            InstallUpdateFailed?.Invoke(InstallUpdateFailureReason.InvalidSignature, path);
            return;
        }
        await RunDownloadedInstaller(path).ConfigureAwait(false);
    }

    /// <summary>Starts the verified installer.</summary>
    protected virtual Task RunDownloadedInstaller(string downloadFilePath)
    {
        using var process = Process.Start(new ProcessStartInfo(downloadFilePath) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    private void OnDownloadCompleted(AppCastItem item, string path, AsyncCompletedEventArgs e)
    {
        if (e.Cancelled)
        {
            DownloadCanceled?.Invoke(item, path);
            return;
        }
        if (e.Error is { } error)
        {
            DownloadHadError?.Invoke(item, path, error);
            return;
        }
        if (_verifier.VerifySignatureOfFile(item.DownloadSignature ?? string.Empty, path) == ValidationResult.Valid)
        {
            DownloadFinished?.Invoke(item, path);
            return;
        }
        Log("downloaded installer failed its signature check");
        DownloadedFileIsCorrupt?.Invoke(item, path);
        DownloadHadError?.Invoke(item, path, new InvalidDataException("The downloaded file's signature does not verify."));
    }

    private async Task<string> DownloadPathAsync(AppCastItem item, Uri uri)
    {
        string? name = null;
        if (CheckServerFileName && UpdateDownloader is { } downloader)
            name = await downloader.RetrieveDestinationFileNameAsync(item).ConfigureAwait(false);
        if (string.IsNullOrEmpty(name)) name = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("The download link names no file.");
        var folder = string.IsNullOrEmpty(TmpDownloadFilePath) ? Path.GetTempPath() : TmpDownloadFilePath;
        return Path.Combine(folder, Path.GetFileName(name));
    }

    private void Log(string message) => LogWriter?.PrintMessage("[Sparkle] " + message);
}
