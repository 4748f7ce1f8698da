namespace SelroTro.Domain.Blitz;

internal static class BlitzBoundedAwait
{
    public static async Task<T> Bounded<T>(Task<T> operation, CancellationToken token)
    {
        // WaitAsync stops only the wait; the underlying operation keeps running after the token
        // fires.
        try { return await operation.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!operation.IsCompleted)
        {
            Abandon(operation);
            throw;
        }
    }

    public static Task<int> Bounded(ValueTask<int> operation, CancellationToken token)
        => Bounded(operation.AsTask(), token);

    // HttpClient and Stream.ReadAsync do not promise that cancelling this wait returns them to
    // quiescence. Dispose a late response, and observe a late network error, so neither leaks nor
    // becomes an unobserved Task exception after the caller has moved on.
    private static void Abandon<T>(Task<T> operation)
        => operation.ContinueWith(static completed =>
        {
            // Only a successfully completed result is disposed; a faulted or cancelled task has no
            // Result to read and would throw here.
            if (completed.Status == TaskStatus.RanToCompletion && completed.Result is IDisposable disposable)
                disposable.Dispose();
            // Reading Exception marks a fault as observed so it is not raised as an unobserved
            // task exception later.
            _ = completed.Exception;
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
}

/// <summary>
/// The user's current selection for one Blitz lookup: the champion, the queue, an optional role
/// and an optional matchup opponent.
/// </summary>
public sealed record BlitzLookup(
    string ChampionName,
    BlitzQueue Queue,
    BlitzRole? Role,
    string? MatchupChampionName = null);

/// <summary>
/// The Blitz build source: reference lookup → request construction → fetch → strict decode →
/// one selected <see cref="BlitzSections"/>. It never fabricates: miss/failure/decode-reject are
/// the source-agnostic <see cref="BlitzOutcome"/> taxonomy (missing coverage ≠ failure).
/// </summary>
public sealed class BlitzBuildSource : IBlitzBuildSource
{
    private readonly IBlitzTransport _transport;
    private readonly IBlitzReferenceProvider _reference;
    private readonly BlitzCooldown _cooldown;
    private readonly BlitzSelectionPolicy _policy;

    public BlitzBuildSource(
        IBlitzTransport transport,
        IBlitzReferenceProvider reference,
        BlitzCooldown cooldown,
        BlitzSelectionPolicy? policy = null)
    {
        _transport = transport;
        _reference = reference;
        _cooldown = cooldown;
        _policy = policy ?? BlitzSelectionPolicy.Default;
    }

    public async Task<BlitzOutcome<BlitzSections>> FetchAsync(BlitzLookup lookup, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // While cooling down, no reference lookup or HTTP call is made at all.
        if (_cooldown.IsCoolingDown)
            return BlitzOutcome.Error<BlitzSections>("Blitz cooling down");

        var reference = await _reference.GetAsync(ct).ConfigureAwait(false);
        if (reference is null)
            return BlitzOutcome.Error<BlitzSections>("reference unavailable");

        if (!reference.ChampionIdByName.TryGetValue(lookup.ChampionName, out var championId))
            return BlitzOutcome.NoCoverage<BlitzSections>("champion not in reference");

        int? againstChampionId = null;
        if (lookup.MatchupChampionName is { } opponentName)
        {
            // An unknown opponent fails the lookup as no coverage instead of silently falling back
            // to a non-matchup request.
            if (!reference.ChampionIdByName.TryGetValue(opponentName, out var opponentId))
                return BlitzOutcome.NoCoverage<BlitzSections>("opponent not in reference");
            againstChampionId = opponentId;
        }

        var request = BlitzBuildRequest.Create(championId, lookup.Queue, lookup.Role, againstChampionId);
        if (request is null)
            return BlitzOutcome.NoCoverage<BlitzSections>("scope not requestable");

        var fetched = await _transport.GetAsync(request.Url, ct).ConfigureAwait(false);
        // Every transport result, success or failure, is recorded before it is inspected, so the
        // cooldown sees each call.
        _cooldown.Record(fetched); // the cooldown is this source's own bookkeeping
        if (fetched is not BlitzTransportResult.Success success)
        {
            // The cast assumes a transport result is either Success or Failure; any other case
            // throws InvalidCastException here.
            var failure = (BlitzTransportResult.Failure)fetched;
            return BlitzOutcome.Error<BlitzSections>(
                failure.Status is { } code ? $"Blitz HTTP {code}" : $"Blitz {failure.Kind.ToString().ToLowerInvariant()}");
        }

        var decoded = BlitzDecoder.Decode(success.Body, request);
        // Decode misses and errors are passed through unchanged in kind, only retyped to the
        // sections result.
        if (decoded is not BlitzOutcome<IReadOnlyList<BlitzRow>>.OkCase rows)
            return BlitzOutcome.Propagate<IReadOnlyList<BlitzRow>, BlitzSections>(decoded);

        return BlitzSelector.Select(rows.Value, request, reference, _policy, lookup.ChampionName);
    }
}
