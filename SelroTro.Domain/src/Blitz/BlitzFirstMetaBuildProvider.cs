using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Blitz;

/// <summary>
/// ALSO a <see cref="IMetaBuildProvider"/>: consumers ask Blitz FIRST.
/// A Blitz verdict needs ONLY Build(Boots+CoreItems) + Runes(page); without it
/// (<see cref="BlitzAdvice"/> returns null) the request falls back to op.gg.
/// Counters ⇐ op.gg, ALWAYS, merged into the Blitz build through
/// <see cref="WithCounters"/>.
/// </summary>
public sealed class BlitzFirstMetaBuildProvider : IMetaBuildProvider
{
    private readonly IBlitzBuildSource _blitz;
    private readonly IMetaBuildProvider _opgg;

    public BlitzFirstMetaBuildProvider(
        IBlitzBuildSource blitz, IMetaBuildProvider opgg, BlitzMetaSurface surface)
    {
        _blitz = blitz;
        _opgg = opgg;
        Surface = surface;
    }

    public BlitzMetaSurface Surface { get; }

    /// <inheritdoc />
    public Task<MetaBuildAdvice> FetchAsync(string championDisplayName, MetaQuery query)
        => FetchAsync(championDisplayName, query, CancellationToken.None);

    /// <inheritdoc />
    public async Task<MetaBuildAdvice> FetchAsync(
        string championDisplayName, MetaQuery query, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Only ARAM and Summoner's Rift queries with a role mappable to Blitz go to Blitz;
        // anything else goes straight to op.gg.
        var lookup = query switch
        {
            MetaQuery.AramQuery => new BlitzLookup(championDisplayName, BlitzQueue.Aram, null, null),
            MetaQuery.SummonersRiftQuery sr when BlitzScopeLiterals.FromMetaRole(sr.Role) is { } role
                => new BlitzLookup(championDisplayName, BlitzQueue.RankedSolo, role, null),
            _ => null
        };

        // With no Blitz lookup, the result is op.gg's alone, marked incomplete on request failure.
        if (lookup is null)
            return MarkTransient(
                await _opgg.FetchAsync(championDisplayName, query, ct).ConfigureAwait(false));

        // On ChampSelect op.gg runs in PARALLEL with Blitz.
        var opggTask = Surface == BlitzMetaSurface.ChampSelect
            ? _opgg.FetchAsync(championDisplayName, query, ct)
            : null;

        BlitzOutcome<BlitzSections> outcome;
        try { outcome = await _blitz.FetchAsync(lookup, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { Observe(opggTask); throw; }

        var advice = BlitzAdvice(outcome, query);
        // Falling back reuses the parallel op.gg task instead of issuing a second request.
        if (advice is null)
        {
            // No usable Blitz answer → op.gg, reusing the parallel request when there is one.
            ct.ThrowIfCancellationRequested();
            return MarkTransient(
                await (opggTask ?? _opgg.FetchAsync(championDisplayName, query, ct)).ConfigureAwait(false));
        }

        // Counters ALWAYS ⇐ op.gg.
        if (opggTask is null)
            return advice with { CountersStatus = SectionStatus.NotRequested };

        // Only op.gg's Result is used; its freshness and other fields are dropped in favour of the
        // Blitz advice.
        var opggOutcome = (await opggTask.ConfigureAwait(false)).Result;
        var (counters, status) = opggOutcome switch
        {
            MetaBuildResult.BuildCase { Build.WeakCounters.Count: > 0 } buildCase
                => (buildCase.Build.WeakCounters, SectionStatus.Usable),
            // A build without counter data is counters "no coverage" and keeps the Blitz verdict.
            MetaBuildResult.BuildCase => (Array.Empty<CounterEntry>(), SectionStatus.NoCoverage),
            // Request/transport failures are "failed" and keep the Blitz verdict.
            MetaBuildResult.UnavailableCase { Reason: { } reason } when OpggFailure.IsRequestFailure(reason)
                => (Array.Empty<CounterEntry>(), SectionStatus.Failed),
            // Any other op.gg outcome → NoCoverage.
            _ => (Array.Empty<CounterEntry>(), SectionStatus.NoCoverage)
        };

        // BlitzAdvice always builds a BuildCase, so this cast holds for any non-null advice.
        var blitzBuild = ((MetaBuildResult.BuildCase)advice.Result).Build;
        return advice with
        {
            Result = MetaBuildResult.FromBuild(WithCounters(blitzBuild, counters)),
            CountersStatus = status,
            AdviceComplete = status != SectionStatus.Failed
        };
    }

    /// <summary>
    /// The Blitz VERDICT or null (= fallback to op.gg): Ok outcome with usable
    /// Build AND usable Runes. Non-Summoner's Rift queries are built as ARAM with the Mid role.
    /// </summary>
    private static MetaBuildAdvice? BlitzAdvice(BlitzOutcome<BlitzSections> outcome, MetaQuery query)
    {
        // Blitz needs both item and rune sections Ok; any other outcome in either falls back to
        // op.gg.
        if (outcome is not BlitzOutcome<BlitzSections>.OkCase { Value: var sections }) return null;
        if (sections.Items is not BlitzOutcome<BlitzItems>.OkCase { Value: var items }) return null;
        if (sections.Runes is not BlitzOutcome<MetaRunePage>.OkCase { Value: var page }) return null;

        var (role, inferred, aram) = query is MetaQuery.SummonersRiftQuery sr
            ? (sr.Role, sr.RoleInferred, false)
            : (MetaRole.Mid, false, true);

        // Situational slots and counters start empty here; counters are merged later by
        // WithCounters.
        var build = new MetaBuild(
            items.Boots, items.Core, page.PrimaryPageName, role, inferred, items.Starter,
            null, aram, page, null, true);
        return new MetaBuildAdvice(
            MetaBuildResult.FromBuild(build),
            MetaFreshness.Fresh,
            "Blitz popular — not recommended")
        {
            Source = BuildDataSource.Blitz,
            ScopeLabel = sections.Scope.Label
        };
    }

    /// <summary>Only the op.gg REQUEST-failure cases stay transient.</summary>
    private static MetaBuildAdvice MarkTransient(MetaBuildAdvice advice)
        => advice.Result is MetaBuildResult.UnavailableCase { Reason: { } reason }
           && OpggFailure.IsRequestFailure(reason)
           ? advice with { AdviceComplete = false }
           : advice;

    /// <summary>
    /// Copies every field except counters, which are replaced.
    /// </summary>
    internal static MetaBuild WithCounters(MetaBuild b, IReadOnlyList<CounterEntry> counters)
        => new(b.Boots, b.CoreItems, b.PrimaryRune, b.Role, b.RoleInferred, b.StarterItems,
               b.SituationalSlots, b.Aram, b.RunePage, counters, b.LateItemsOmitted);

    /// <summary>Keeps a losing op.gg request from raising an unobserved-task fault.</summary>
    internal static void Observe(Task? task)
        => task?.ContinueWith(t => t.Exception, TaskScheduler.Default);
}

/// <summary>
/// op.gg request-failure classification: only the "unavailable" and
/// "data not recognized" reasons count as request failures.
/// </summary>
public static class OpggFailure
{
    /// <summary>
    /// Exact ordinal string match; any other reason text is not a request failure.
    /// </summary>
    public static bool IsRequestFailure(string reason)
        => reason == "op.gg unavailable" || reason == "op.gg data not recognized";
}
