/*
 * A SparkleUpdater subclass that allows at most one installer launch per Prepare call and records
 * how it ended. Prepare resets the result to Failed and stores the candidate and final gate. When
 * the base updater runs the downloaded installer, the override takes that context and passes it to
 * VerifiedInstallerLauncher. LastLaunchResult then exposes whatever was recorded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

internal sealed class RiftSparkleUpdater : SparkleUpdater
{
    private VerifiedInstallerLauncher? _launcher;
    private LaunchContext? _context;
    private int _result;

    public RiftSparkleUpdater(ISignatureVerifier verifier,
        VerifiedInstallerLauncher launcher, string appcastUrl)
        : base(appcastUrl, verifier)
    {
        _launcher = launcher;
        // Starts as Failed, so reading the result before any launch reports failure.
        _result = (int)UpdateLaunchResult.Failed;
    }

    /// <summary>
    /// Stored as an int so Volatile can be used; a value written by Record on another thread is
    /// seen here.
    /// </summary>
    public UpdateLaunchResult LastLaunchResult => (UpdateLaunchResult)Volatile.Read(ref _result);
    public void Prepare(UpdateCandidate candidate, Func<bool> finalGate)
    {
        // The result is reset before the new context is published, so an earlier outcome cannot be
        // mistaken for this attempt's.
        Volatile.Write(ref _result, (int)UpdateLaunchResult.Failed);
        Volatile.Write(ref _context, new LaunchContext(candidate, finalGate));
    }
    public void Record(UpdateLaunchResult result) => Volatile.Write(ref _result, (int)result);
    protected override Task RunDownloadedInstaller(string downloadFilePath)
    {
        // The context is taken out atomically and cleared, so each Prepare allows at most one
        // launch. A second call, or a call with no Prepare, records Failed.
        LaunchContext? context = Interlocked.Exchange(ref _context, null);
        Record(context is null ? UpdateLaunchResult.Failed
            : _launcher!.Launch(downloadFilePath, context.Candidate, context.FinalGate));
        // The launcher's result is recorded synchronously, so the returned task is already
        // complete.
        return Task.CompletedTask;
    }

    private sealed record LaunchContext(UpdateCandidate Candidate, Func<bool> FinalGate);
}
