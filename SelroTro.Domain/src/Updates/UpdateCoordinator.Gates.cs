using SelroTro.Domain.Relaunch;

namespace SelroTro.Domain.Updates;

public sealed partial class UpdateCoordinator
{
    /// <summary>
    /// An install gate changed (the app-updates setting, the beta lock, or game safety). A download
    /// in flight is deferred once the game is no longer safe; a download held for a safe phase
    /// resumes once it is; a downloaded update installs when every gate is open.
    /// </summary>
    public void NotifyGateChanged()
    {
        CancellationTokenSource? download;
        bool held;
        bool pending;
        lock (_gate)
        {
            if (!_started || _stopped || _committed) return;
            download = _download;
            held = _downloadHeld;
            pending = _pending is not null;
        }

        var safe = _options.Safety() == RelaunchDecision.Safe;
        if (download is not null)
        {
            if (!safe) Defer(download);
            return;
        }
        if (held && safe)
        {
            _ = CheckNowAsync(userInitiated: false);
            return;
        }
        if (pending) _ = InstallWhenAllowedAsync();
    }

    /// <summary>
    /// The user's "install now": installs a downloaded update, overriding the app-updates setting
    /// but never the beta lock or game safety.
    /// </summary>
    public Task<UpdateCheckReport> InstallNowAsync()
    {
        lock (_gate)
        {
            if (!_started || _stopped) return Task.FromResult(Unavailable());
        }
        return InstallOnRequestAsync();
    }

    /// <summary>
    /// Records one failed step: counts it for backoff, honours a server retry-after (a rate limit
    /// waits at least <see cref="UpdateCoordinatorOptions.MinRateLimitWait"/>), and shows the failure
    /// banner when the user asked or failures have persisted.
    /// </summary>
    private UpdateCheckReport Fail(UpdateFailureKind kind, TimeSpan? retryAfter = null, bool userRequested = false)
    {
        int failures;
        lock (_gate)
        {
            failures = ++_failures;
            var wait = kind == UpdateFailureKind.RateLimited
                ? (retryAfter is { } r && r > _options.MinRateLimitWait ? r : _options.MinRateLimitWait)
                : retryAfter;
            if (wait is { } w && w > TimeSpan.Zero)
                _notBeforeMs = _options.NowMs() + (long)w.TotalMilliseconds;
        }

        var message = UpdateMessages.For(kind);
        _options.Log($"[Updates] {kind} (failure {failures})");
        if (userRequested || failures >= PersistentFailureThreshold)
            Publish(UpdateUIState.Failed(message));

        var status = kind switch
        {
            UpdateFailureKind.RateLimited => UpdateCheckStatus.Throttled,
            UpdateFailureKind.Configuration => UpdateCheckStatus.Unavailable,
            _ => UpdateCheckStatus.Failed,
        };
        return new UpdateCheckReport(status, message, null);
    }
}
