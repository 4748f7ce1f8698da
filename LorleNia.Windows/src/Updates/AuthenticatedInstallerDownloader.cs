using System;
using System.Threading;
using System.Threading.Tasks;
using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;
using LorleNia.Windows.Updates;

namespace LorleNia.Windows.Updates;

/// <summary>NetSparkle's file-download seam bridged onto this feed's update transport. The seam names no length, so the
/// previously fetched candidate's length and the deferral token arrive from outside (set in <see cref="Arm"/>); the
/// file the seam hands over is then verified by <see cref="VerifiedInstallerLauncher"/> before it is handed to the OS.
/// Only one download runs at a time; a duplicate request is ignored.</summary>
public sealed class AuthenticatedInstallerDownloader : IUpdateDownloader
{
    /// <summary>
    /// Field order matters to DownloadFile: _invoked is set before the _downloading exchange, so
    /// WasInvoked turns true even for an ignored duplicate request.
    /// </summary>
    private UpdateTransport _transport;
    private int _downloading;
    private int _invoked;
    private Armed _armed;
    private Task _run;

    public AuthenticatedInstallerDownloader(UpdateTransport transport)
    {
        _transport = transport;
        // A zero expected length with no deferral is what the transport receives if DownloadFile
        // runs before any Arm call.
        _armed = new Armed(0, CancellationToken.None);
        _run = Task.CompletedTask;
    }

    /// <summary>No progress events are ever raised; handlers are accepted and dropped deliberately.</summary>
    public event DownloadProgressEvent DownloadProgressChanged
    {
        add { }
        remove { }
    }

    public event DownloadFromPathToPathEvent DownloadStarted;
    public event System.ComponentModel.AsyncCompletedEventHandler DownloadFileCompleted;

    public bool IsDownloading => Volatile.Read(ref _downloading) != 0;

    /// <summary>True once <see cref="DownloadFile"/> has been called since the last <see cref="Arm"/>
    /// (set synchronously, before the background task starts).</summary>
    public bool WasInvoked => Volatile.Read(ref _invoked) != 0;

    /// <summary>The in-flight download task (completed after the completion event has been raised).</summary>
    public Task Completion => Volatile.Read(ref _run);

    /// <summary>Per-request parameters the seam does not carry: the exact expected length of the previously fetched
    /// candidate and the deferral token of the foreground operation.</summary>
    public void Arm(long expectedLength, CancellationToken deferral = default)
    {
        Volatile.Write(ref _armed, new Armed(expectedLength, deferral));
        // Resetting to a completed task means Completion never reports the task of a previous
        // request once a new one has been armed.
        Volatile.Write(ref _run, Task.CompletedTask);
        Volatile.Write(ref _invoked, 0); // this intent has not been seam-started yet
    }

    public Task DownloadFile(Uri uri, string downloadFilePath)
    {
        Volatile.Write(ref _invoked, 1);
        // The exchange both tests and claims the single download slot, so two concurrent calls
        // cannot both start RunAsync.
        if (Interlocked.Exchange(ref _downloading, 1) != 0)
        {
            // A download is already running: ignore the duplicate request.
            return Task.CompletedTask;
        }

        // The armed parameters are snapshotted here; a later Arm call does not change the bounds
        // of the request already running.
        var run = RunAsync(uri, downloadFilePath, Volatile.Read(ref _armed));
        Volatile.Write(ref _run, run);
        return run;
    }

    public void CancelDownload()
    {
        // Cancel the transport so an in-flight transfer stops.
        _transport.Cancel();
    }

    public void Dispose()
    {
    }

    public Task<string> RetrieveDestinationFileNameAsync(AppCastItem item) =>
        // No destination file name is proposed.
        Task.FromResult<string>(null);

    private async Task RunAsync(Uri uri, string path, Armed armed)
    {
        UpdateTransportFailure failure;
        try
        {
            string downloadedFileName;
            try
            {
                var started = DownloadStarted;
                // Any fault from a DownloadStarted handler is swallowed so it cannot stop the
                // transfer from starting.
                started?.Invoke(this, "https://updates.example", System.IO.Path.GetFileName(path));
            }
            catch (Exception)
            {
            }

            // A relative or null URI is passed on as an empty string rather than as a partial
            // address.
            failure = await _transport.DownloadInstallerAsync(uri?.IsAbsoluteUri == true ? uri.AbsoluteUri : string.Empty,
                path, armed.ExpectedLength, armed.Deferral).ConfigureAwait(false);
            // The check on _transport.IsCancelled separates a deferral from an explicit CancelDownload,
            // which is reported through the transport's own cancelled state.
            if (failure == null && armed.Deferral.IsCancellationRequested && !_transport.IsCancelled)
            {
                // The deferral token stopped the operation although the body had just finished: the staged file is
                // discarded and the result is reported as deferred.
                UpdateTransport.TryDelete(path);
                // The third argument marks this failure as deferred, which later turns it into a
                // cancelled completion with no error.
                failure = new UpdateTransportFailure(SelroTro.Domain.Updates.UpdateFailureKind.Network, null, true);
            }
        }
        catch (Exception)
        {
            // Defensive: the seam runs on a host-owned background task, so any escape is converted into a generic
            // failure and the completion is still delivered.
            failure = new UpdateTransportFailure(SelroTro.Domain.Updates.UpdateFailureKind.Network);
        }
        finally
        {
            // The slot is released before the completion event is raised, so a handler may start
            // the next download.
            Volatile.Write(ref _downloading, 0);
        }

        // A cancelled transport or a deferred failure is reported as a cancelled completion without an error.
        var deferred = failure != null && (_transport.IsCancelled || failure.Deferred);
        // Only a real, non-deferred failure carries an exception; success and cancellation both
        // complete with a null error.
        var completedException = failure == null || deferred
            ? (Exception)null
            : new UpdateTransportException(failure);
        try
        {
            var completed = DownloadFileCompleted;
            completed?.Invoke(this, new System.ComponentModel.AsyncCompletedEventArgs(completedException, deferred, null));
        }
        catch (Exception)
        {
            // The outcome is already delivered, so a handler fault must never become an unobserved task exception.
        }
    }

    /// <summary>The per-request bounds handed to the transport.</summary>
    private sealed record Armed(long ExpectedLength, CancellationToken Deferral);
}
