/*
 * Answers a candidate query in stages. It resolves a lane from the assigned position, or else
 * infers one from the champion's class tags. It then fetches a popular build from the meta
 * provider and maps it into a CandidateAnswer holding at most one loadout candidate. Cancellation
 * is checked on entry, after each await and before returning, and any hit yields the shared
 * Cancelled answer. Exceptions from the tags delegate or the meta fetch are caught and turned into
 * abstaining or unavailable answers instead of propagating. Source text passes through BoundedText
 * before reaching the answer, and the rune page must resolve against the bundled catalog or the
 * build is reported as no coverage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Recommendations;

/// <summary>
/// The bridge's own candidate source: a popular build fetched for a bare champion name and mapped into a phone
/// answer. Only a complete rune page crosses; a page the source lacks abstains the build.
/// </summary>
public sealed class SelroTroCandidateProvider : IPreparationCandidateProvider
{
    private const string Source = "op.gg";
    /// <summary>
    /// Every mapped answer reports this queue and its label, whichever of the accepted queues was
    /// asked for.
    /// </summary>
    private const int SourceQueueID = 420;
    private const string TagsUnavailable = "No lane is assigned and the champion's typical lane couldn't be checked.";
    private const string SourceUnavailable = "op.gg unavailable";

    /// <summary>
    /// One shared instance, marked incomplete, returned for every cancellation path.
    /// </summary>
    private static readonly CandidateAnswer Cancelled = Abstain(CandidateStatus.Failed, "Cancelled.", false);

    private readonly IMetaBuildProvider _meta;

    /// <summary>Class tags for a champion name, used to infer a lane when none is assigned. A failure or a null
    /// answer means the lane couldn't be checked.</summary>
    private readonly Func<string, CancellationToken, Task<IReadOnlyCollection<string>>> _championTags;

    public SelroTroCandidateProvider(IMetaBuildProvider meta,
        Func<string, CancellationToken, Task<IReadOnlyCollection<string>>> championTags)
    {
        _meta = meta ?? throw new ArgumentNullException(nameof(meta));
        _championTags = championTags ?? throw new ArgumentNullException(nameof(championTags));
    }

    public async Task<CandidateAnswer> CandidatesAsync(CandidateQuery query, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Cancelled;
        }

        // Only queues 400, 420 and 440 pass. Any other queue abstains as unsupported with the
        // answer marked complete.
        if (query.QueueID is not (400 or SourceQueueID or 440))
        {
            return Abstain(CandidateStatus.Unsupported, "Recommendations cover Summoner's Rift draft queues only.", true);
        }

        // The champion's own lane when its assignment is known; otherwise the lane inferred from its class tags.
        var role = query.AssignedPosition.FromLivePosition();
        var basis = CandidateRoleBasis.Assigned;
        if (role == MetaRole.Unknown)
        {
            IReadOnlyCollection<string>? tags;
            // WaitAsync ends the wait on cancellation even if the delegate ignores the token.
            // Every exception, including the cancellation one, becomes null tags. The check that
            // follows then distinguishes cancellation from a real failure.
            try { tags = await _championTags(query.ChampionName, cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception) { tags = null; }

            if (cancellationToken.IsCancellationRequested)
            {
                return Cancelled;
            }
            if (tags is null)
            {
                return Abstain(CandidateStatus.Unsupported, TagsUnavailable, true);
            }

            role = tags.Inferred();
            if (role == MetaRole.Unknown)
            {
                return Abstain(CandidateStatus.Unsupported, "No lane is assigned and this champion has no typical lane.", true);
            }
            basis = CandidateRoleBasis.ClassInferred;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return Cancelled;
        }

        MetaBuildAdvice advice;
        try
        {
            // The query's flag is true only when the lane was inferred from tags rather than
            // assigned.
            advice = await _meta.FetchAsync(query.ChampionName,
                    MetaQuery.SummonersRift(role, basis == CandidateRoleBasis.ClassInferred), cancellationToken)
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failed fetch becomes unavailable advice flagged incomplete. If Map reaches the
            // unavailable case, that flag selects Unsupported with SourceUnavailable as the
            // fallback detail, rather than NoCoverage.
            advice = MetaBuildAdvice.Unavailable(SourceUnavailable) with { AdviceComplete = false };
        }

        // A result that arrives after cancellation is discarded in favour of Cancelled.
        return cancellationToken.IsCancellationRequested ? Cancelled : Map(advice, role, basis);
    }

    private static CandidateAnswer Map(MetaBuildAdvice advice, MetaRole role, CandidateRoleBasis basis)
    {
        // Advice from any source other than op.gg abstains before any of its fields are read.
        if (advice.Source != BuildDataSource.Opgg)
        {
            return Abstain(CandidateStatus.Unsupported, "This recommendation source is unavailable for Phone.", true);
        }

        // Any freshness value other than fresh or stale, including null, maps to Unverified.
        var (freshness, freshnessDetail) = advice.Freshness switch
        {
            MetaFreshness.FreshState => (CandidateFreshness.Fresh, "Matches op.gg's current reference patch; not checked against your League client."),
            MetaFreshness.StaleState stale => (CandidateFreshness.Stale, StaleDetail(stale.Patch)),
            _ => (CandidateFreshness.Unverified, "op.gg data carries no patch stamp."),
        };

        string provenance = BoundedText(advice.Provenance) ?? "op.gg popular — not recommended";
        string? scope = BoundedText(advice.ScopeLabel);
        if (advice.Result is MetaBuildResult.UnavailableCase unavailable)
        {
            // A complete answer with no build means op.gg had nothing for the pick, so NoCoverage.
            // An incomplete one means the source itself failed, so Unsupported.
            return Answer(advice.AdviceComplete ? CandidateStatus.NoCoverage : CandidateStatus.Unsupported,
                BoundedText(unavailable.Reason) ?? (advice.AdviceComplete ? "op.gg had no build for this pick." : SourceUnavailable),
                scope, Array.Empty<LoadoutCandidate>());
        }

        // Any result that is not the unavailable case is read as a build case.
        var build = ((MetaBuildResult.BuildCase)advice.Result).Build;
        var (page, pageReason) = RunePage(build.RunePage);
        if (page is null)
        {
            // No scope is attached when the page can't be used, unlike the other answers built
            // here.
            return Answer(CandidateStatus.NoCoverage, "op.gg had no rune page or spells this app can use.", null, Array.Empty<LoadoutCandidate>());
        }

        // The id is the first 32 characters of Sha256Hex over "single|opgg|" plus the page's
        // canonical form. Identical pages therefore always get identical ids. Spell and other
        // slots stay null, and the fixed note explains the missing spells.
        var candidate = new LoadoutCandidate(
            ProtocolBytes.Sha256Hex("single|opgg|" + page.Canonical)[..32],
            BoundedText(build.PrimaryRune) ?? "Popular build",
            page,
            null,
            null,
            null,
            "op.gg build data has no summoner spells.",
            provenance,
            scope,
            null);
        return Answer(CandidateStatus.Available, null, scope, new[] { candidate });

        // Shares the freshness, provenance, completeness, queue, lane and role basis captured
        // above across every mapped answer. Only status, detail, scope and rows vary.
        CandidateAnswer Answer(CandidateStatus status, string? detail, string? answerScope, IReadOnlyList<LoadoutCandidate> rows)
            => new(status, detail, Source, provenance, answerScope, null, freshness, freshnessDetail,
                advice.AdviceComplete, 0, SourceQueueID, QueueLabels.Label(SourceQueueID), Lane(role), basis, rows);
    }

    /// <summary>
    /// Abstentions name no source or provenance and carry no queue, lane or basis. Most pass
    /// complete as true, but Cancelled passes false.
    /// </summary>
    private static CandidateAnswer Abstain(CandidateStatus status, string detail, bool complete = true)
        => new(status, detail, "", "", null, null, CandidateFreshness.Unverified, null,
            complete, 0, null, null, null, null, Array.Empty<LoadoutCandidate>());

    /// <summary>The stale-data detail, naming the patch when it is usable text.</summary>
    private static string StaleDetail(string? patch)
    {
        string? version = BoundedText(patch);
        if (version is null)
        {
            return "op.gg data is from an older patch.";
        }
        // The composed sentence is checked again because it can exceed the limits even when the
        // patch text alone passes. In that case the generic sentence is used.
        return BoundedText($"op.gg data is from an older patch ({version}).") ?? "op.gg data is from an older patch.";
    }

    /// <summary>A source's text passes only when it is non-blank, within the text limits and free of control
    /// characters; otherwise null.</summary>
    private static string? BoundedText(string? text)
        => string.IsNullOrWhiteSpace(text) || ProtocolText.Utf8Count(text) > 480 || ProtocolText.GraphemeCount(text) > PreparationCandidates.MaxTextLength || ProtocolText.ContainsControl(text)
            ? null
            : text;

    /// <summary>The wire's lane word for a resolved role.</summary>
    private static string? Lane(MetaRole role) => role switch
    {
        MetaRole.Top => "top",
        MetaRole.Jungle => "jungle",
        MetaRole.Mid => "middle",
        MetaRole.Adc => "bottom",
        MetaRole.Support => "utility",
        _ => null,
    };

    /// <summary>The source's rune chain (keystone, three minors, two secondary minors, three stat mods) as a wire page.
    /// Both paths are identified from the bundled rune catalog; an incomplete, ambiguous or invalid page yields no
    /// page and a reason.</summary>
    internal static (RunePageSpec? page, string? reason) RunePage(MetaRunePage? page)
    {
        if (page is null)
        {
            return (null, "The source has no full rune page for this pick.");
        }
        // A page the source built up itself, rather than observed, is refused even if complete.
        if (page.Constructed)
        {
            return (null, "The source has no observed full rune page for this pick.");
        }
        // Exactly four primary IDs (keystone and three minors), two secondary IDs and three stat
        // mods are required.
        if (page.PrimaryRuneIds.Count != 4
            || page.SecondaryRuneIds.Count != 2
            || page.StatModIds.Count != 3)
        {
            return (null, "The source's rune page is incomplete.");
        }

        var keystone = page.PrimaryRuneIds[0];
        var minors = page.PrimaryRuneIds.Skip(1).ToArray();
        // A style matches when its first row holds the keystone and every minor lies in one of its
        // minor rows. Zero matches fail, and so do two or more.
        var primary = BundledRuneCatalog.Styles.Where(style =>
            BundledRuneCatalog.RowContains(style.Rows[0], keystone) && minors.All(id => BundledRuneCatalog.MinorRow(style, id) is not null)).ToArray();
        RuneStyle primaryStyle;
        if (primary is { Length: 1 })
        {
            primaryStyle = primary[0];
        }
        else
        {
            return (null, "The primary rune path couldn't be identified from the rune IDs.");
        }

        // The primary style is excluded, and both secondary IDs must lie in minor rows of the
        // candidate. Again, exactly one style must match.
        var secondary = BundledRuneCatalog.Styles.Where(style => style.Id != primaryStyle.Id
            && page.SecondaryRuneIds.All(id => BundledRuneCatalog.MinorRow(style, id) is not null)).ToArray();
        RuneStyle secondaryStyle;
        if (secondary is { Length: 1 })
        {
            secondaryStyle = secondary[0];
        }
        else
        {
            return (null, "The secondary rune path couldn't be identified from the rune IDs.");
        }

        // Minors are sorted by catalog row, so minors given as rows 3, 1, 2 come out as rows 1, 2,
        // 3. The keystone goes first, then the sorted secondaries, then the stat mods in source
        // order.
        var ordered = minors.OrderBy(id => BundledRuneCatalog.MinorRow(primaryStyle, id))
            .Prepend(keystone)
            .Concat(page.SecondaryRuneIds.OrderBy(id => BundledRuneCatalog.MinorRow(secondaryStyle, id)))
            .Concat(page.StatModIds);
        var spec = new RunePageSpec(primaryStyle.Id, secondaryStyle.Id, new ProtocolList<long>(ordered.Select(static id => (long)id)));
        // Any validation message at all rejects the page, even after both styles were identified.
        return BundledRuneCatalog.Validate(spec).Count == 0
            ? (spec, null)
            : (null, "The rune page isn't valid in this bridge's rune catalog.");
    }
}
