/*
 * Builds matchup advice and summoner spell recommendations from Blitz data first and falls back to
 * the opgg providers. For a matchup, the opgg request starts before the Blitz read so both run at
 * once. Blitz wins only if its items, runes, skills and spells sections are all ok, and even then
 * the opgg result supplies the verdict, play style, opponent tip and editorial status. Spell
 * lookups need only Blitz's spell section before falling back to opgg, and each list is tagged
 * with its source. The factory wires these providers together.
 */
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Blitz;

public sealed class BlitzFirstMatchupProvider : IMatchupBuildProvider, ISummonerSpellRecProvider
{
    private readonly IBlitzBuildSource _blitz;
    private readonly IMatchupBuildProvider _opggMatchup;
    private readonly ISummonerSpellRecProvider _opggSpells;

    public BlitzFirstMatchupProvider(
        IBlitzBuildSource blitz,
        IMatchupBuildProvider opggMatchup,
        ISummonerSpellRecProvider opggSpells)
    {
        _blitz = blitz;
        _opggMatchup = opggMatchup;
        _opggSpells = opggSpells;
    }

    public Task<MatchupAdvice> FetchMatchupAsync(string myChampion, string opponentChampion, MetaRole role) =>
        FetchMatchupAsync(myChampion, opponentChampion, role, CancellationToken.None);

    public async Task<MatchupAdvice> FetchMatchupAsync(
        string myChampion, string opponentChampion, MetaRole role, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Roles that FromMetaRole cannot map have no Blitz scope, so the opgg advice is returned
        // through OpggWholesale with no Blitz request.
        if (BlitzScopeLiterals.FromMetaRole(role) is not { } blitzRole)
        {
            return OpggWholesale(
                await _opggMatchup.FetchMatchupAsync(myChampion, opponentChampion, role, ct)
                    .ConfigureAwait(false),
                myChampion);
        }

        // This task is not awaited yet, so the opgg fetch overlaps the Blitz fetch below; it is
        // awaited on every later path because its extras feed the Blitz result.
        var opggTask = _opggMatchup.FetchMatchupAsync(myChampion, opponentChampion, role, ct);
        BlitzOutcome<BlitzSections> blitz;
        try
        {
            blitz = await _blitz
                .FetchAsync(
                    new BlitzLookup(myChampion, BlitzQueue.RankedSolo, blitzRole, opponentChampion),
                    ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the pending opgg task is passed to Observe before rethrowing, since
            // this path never awaits it.
            BlitzFirstMetaBuildProvider.Observe(opggTask);
            throw;
        }

        var fallback = await opggTask.ConfigureAwait(false);
        // If any one of the four sections is not ok, the whole Blitz result is dropped and the
        // opgg advice is used as is.
        if (blitz is not BlitzOutcome<BlitzSections>.OkCase { Value: var sections } ||
            sections.Items is not BlitzOutcome<BlitzItems>.OkCase { Value: var items } ||
            sections.Runes is not BlitzOutcome<MetaRunePage>.OkCase { Value: var runes } ||
            sections.Skills is not BlitzOutcome<BlitzSkills>.OkCase { Value: var skills } ||
            sections.Spells is not BlitzOutcome<IReadOnlyList<SpellRec>>.OkCase { Value: var spells })
        {
            return OpggWholesale(fallback, myChampion);
        }

        MatchupResult.BuildCase? fallbackCase = fallback.Result as MatchupResult.BuildCase;
        var fallbackExtras = fallbackCase?.Extras;
        // A BuildCase gives Usable; an unavailable opgg result counts as Failed only when
        // OpggFailure calls its reason a request failure, and as NoCoverage otherwise.
        var status = fallback.Result switch
        {
            MatchupResult.BuildCase => SectionStatus.Usable,
            MatchupResult.UnavailableCase { Reason: var reason } when OpggFailure.IsRequestFailure(reason) => SectionStatus.Failed,
            _ => SectionStatus.NoCoverage
        };

        var build = new MetaBuild(
            items.Boots,
            items.Core,
            runes.PrimaryPageName,
            role,
            false,
            items.Starter,
            runePage: runes);

        // With no opgg build, the verdict is Even with VerdictKnown false, and play style and tip
        // are null; the keystone is the first primary rune, or null if there is none.
        var extras = new MatchupExtras(
            fallbackExtras?.Verdict ?? MatchupVerdict.Even,
            opponentChampion,
            Keystone: runes.PrimaryRuneNames.FirstOrDefault(),
            SkillOrder: skills.Priority,
            SummonerSpells: spells.Select(sp => sp.Name).ToList(),
            PlayStyle: fallbackExtras?.PlayStyle,
            OpponentTip: fallbackExtras?.OpponentTip,
            VerdictKnown: fallbackExtras?.VerdictKnown == true);

        // Advice stays complete when opgg had no coverage; only a failed opgg request marks it
        // incomplete.
        return new MatchupAdvice(
            MatchupResult.FromBuild(build, extras),
            MetaFreshness.Fresh,
            "Blitz matchup")
        {
            Source = BuildDataSource.Blitz,
            ScopeLabel = $"vs {opponentChampion} · {sections.Scope.Label}",
            EditorialStatus = status,
            AdviceComplete = status != SectionStatus.Failed,
        };
    }

    /// <summary>
    /// A failed opgg request is marked incomplete. For a build that has a skill order, the skill
    /// order is cleared when BlitzSkillKits has a non-default entry for the champion; any other
    /// advice passes through unchanged.
    /// </summary>
    private static MatchupAdvice OpggWholesale(MatchupAdvice advice, string myChampion)
    {
        if (advice.Result is MatchupResult.UnavailableCase { Reason: var reason } && OpggFailure.IsRequestFailure(reason))
            return advice with { AdviceComplete = false };

        if (advice.Result is MatchupResult.BuildCase { Build: var build, Extras.SkillOrder: not null } extras &&
            BlitzSkillKits.For(myChampion) != default)
        {
            return advice with { Result = MatchupResult.FromBuild(build, extras.Extras with { SkillOrder = null }) };
        }

        return advice;
    }

    public Task<IReadOnlyList<SpellRec>> FetchSummonerSpellsAsync(string my, string opponent, MetaRole role) =>
        FetchSummonerSpellsAsync(my, opponent, role, CancellationToken.None);

    public async Task<IReadOnlyList<SpellRec>> FetchSummonerSpellsAsync(
        string my, string opponent, MetaRole role, CancellationToken ct) =>
        (await FetchSummonerSpellOutcomeAsync(my, opponent, role, ct).ConfigureAwait(false)).SpellsOrNull;

    public async Task<SpellRecOutcome> FetchSummonerSpellOutcomeAsync(
        string my, string opponent, MetaRole role, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (BlitzScopeLiterals.FromMetaRole(role) is { } blitzRole)
        {
            var r = await _blitz.FetchAsync(
                new BlitzLookup(my, BlitzQueue.RankedSolo, blitzRole, opponent), ct).ConfigureAwait(false);
            // Unlike the matchup path, only the Spells section must be ok here; items, runes and
            // skills are ignored.
            if (r is BlitzOutcome<BlitzSections>.OkCase { Value: { Spells: BlitzOutcome<IReadOnlyList<SpellRec>>.OkCase { Value: var spells } } })
                return new SpellRecOutcome.SpellsCase(spells.Select(sp => sp with { Source = BuildDataSource.Blitz }).ToList());
            ct.ThrowIfCancellationRequested();    // never eat a cancel and pocket the fallback
        }
        // Opgg spell lists are re-tagged with the Opgg source; any outcome that is not a spells
        // list is returned unchanged.
        var sr = await _opggSpells.FetchSummonerSpellOutcomeAsync(my, opponent, role, ct).ConfigureAwait(false);
        return sr is SpellRecOutcome.SpellsCase f
            ? new SpellRecOutcome.SpellsCase(f.Spells.Select(sp => sp with { Source = BuildDataSource.Opgg }).ToList())
            : sr;
    }
}

public static class BlitzProviderFactory
{
    public static IMetaBuildProvider PopularMetaProvider(IBlitzBuildSource blitz, IMetaBuildProvider opgg)
        => new BlitzFirstMetaBuildProvider(blitz, opgg, BlitzMetaSurface.Popular);

    public static IMetaBuildProvider ChampSelectMetaProvider(IBlitzBuildSource blitz, IMetaBuildProvider opgg)
        => new BlitzFirstMetaBuildProvider(blitz, opgg, BlitzMetaSurface.ChampSelect);

    /// <summary>
    /// One opgg instance fills both the matchup and the spell fallback.
    /// </summary>
    public static BlitzFirstMatchupProvider MatchupProvider(IBlitzBuildSource blitz, OpggMatchupProvider opgg)
        => new(blitz, opgg, opgg);
}
