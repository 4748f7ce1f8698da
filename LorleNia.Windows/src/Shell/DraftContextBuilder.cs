using System;
using System.Collections.Generic;
using System.Linq;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Localization;
using SelroTro.Domain.PublicActions;

namespace LorleNia.Windows.Shell;

/// <summary>
/// The window's already-aggregated champ-select inputs, from which the draft-action context,
/// snapshot and notices are built.
/// </summary>
public sealed record DraftInputs(
    bool InSelect,
    bool ModeConfirmed,
    MetaModeRoute Mode,
    int Generation,
    int ChampionId,
    string ChampionName,
    MetaRole Role,
    MetaBuildAdvice? Popular,
    string? Opponent,
    MatchupLoadState Matchup,
    MatchupAdvice? MatchupAdvice,
    RuneApplyTiming.Decision Timing);

/// <summary>
/// View -> context plumbing for the confirmed draft-action bridge. Gates and payload only:
/// no WPF, no file IO, no network.
/// </summary>
public static class DraftContextBuilder
{
    // The exact bytes the shell may rebuild from the build on screen.
    public static ExportBuildPayload PayloadOf(MetaBuild build) => new(
        RunePageId: null,
        StarterItemIds: build.StarterItems.Select(i => i.Id).ToList(),
        CoreItemIds: build.CoreItems.Select(i => i.Id).ToList(),
        BootsItemId: build.Boots?.Id,
        RunePage: build.RunePage is { } page ? RuneRecommendation.From(page) : null);

    /// <summary>
    /// Every source other than op.gg, Blitz included, is exported as Other.
    /// </summary>
    public static ExportProvider ProviderOf(BuildDataSource source) => source switch
    {
        BuildDataSource.Opgg => ExportProvider.Opgg,
        _ => ExportProvider.Other,
    };

    // "draft:" + generation, used as the draft-action session id.
    public static string SessionId(int generation) => "draft:" + generation;

    /// <summary>
    /// This is the largest epoch millisecond value that DateTimeOffset can represent; ServerStamp
    /// rejects anything above it.
    /// </summary>
    private static readonly long MaxEpochMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    // Ages the observed time left in the phase by the time elapsed since the observation and
    // hands it to RuneApplyTiming.Decide. A missing or inconsistent observation moment yields
    // StageUnknown.
    public static RuneApplyTiming.Decision AgedTiming(
        string? timerPhase,
        int? adjustedTimeLeftInPhaseMs,
        bool? isInfinite,
        long? internalNowInEpochMs,
        DateTimeOffset observedAt,
        DateTimeOffset now)
    {
        // An unset time on either side, or an observation that lies in the future, cannot be aged,
        // so no sample is reported.
        if (observedAt == default || now == default || observedAt > now)
        {
            return RuneApplyTiming.Decision.StageUnknown;
        }
        // Anything but a finite FINALIZATION reading is aged from the observation moment alone.
        if (timerPhase != "FINALIZATION" || isInfinite == true || adjustedTimeLeftInPhaseMs is null)
        {
            // When adjustedTimeLeftInPhaseMs is null the lifted arithmetic yields a null reading,
            // which is passed on as it is.
            var observedReading = adjustedTimeLeftInPhaseMs / 1000.0
                - (now - observedAt).TotalSeconds;
            return RuneApplyTiming.Decide(timerPhase, observedReading, isInfinite);
        }
        // A finite FINALIZATION reading is realigned through the server's stamped clock: the
        // earlier of the stamp and the observation. A missing, non-positive or unrepresentable
        // stamp, or one later than now, leaves no usable realignment.
        var serverNow = ServerStamp(internalNowInEpochMs);
        // A stamp later than the local now would make the elapsed time negative and add seconds to
        // the readout, so it is treated as no sample.
        if (serverNow is not { } stampedNow || stampedNow > now)
        {
            return RuneApplyTiming.Decision.StageUnknown;
        }
        // Aging from the earlier moment never shortens the elapsed time. With 20000 ms left, a
        // stamp 1 s before the observation and now 3 s after it, the reading is 20 - 4 = 16 s.
        var realignedTo = stampedNow < observedAt ? stampedNow : observedAt;
        var reading = adjustedTimeLeftInPhaseMs!.Value / 1000.0
            - (now - realignedTo).TotalSeconds;
        return RuneApplyTiming.Decide(
            timerPhase,
            reading,
            isInfinite);
    }

    /// <summary>
    /// Only a positive stamp that fits within the DateTimeOffset range becomes a time, so
    /// FromUnixTimeMilliseconds cannot throw here; zero, negative and oversized values give null.
    /// </summary>
    private static DateTimeOffset? ServerStamp(long? epochMs) =>
        epochMs is > 0 and var value && value <= MaxEpochMs
            ? DateTimeOffset.FromUnixTimeMilliseconds(value)
            : null;

    /// <summary>
    /// The build on screen: a served matchup page when there is one, otherwise the popular
    /// build for None/NoData; null while the matchup is still Loading/Transient.
    /// </summary>
    public static MetaBuild? DisplayedBuild(DraftInputs i) => i.Matchup switch
    {
        MatchupLoadState.Served when i.MatchupAdvice?.Result is MatchupResult.BuildCase cached => cached.Build,
        MatchupLoadState.None or MatchupLoadState.NoData when i.Popular?.Result is MetaBuildResult.BuildCase popular => popular.Build,
        _ => null,
    };

    public static DraftSnapshot Snapshot(DraftInputs i)
    {
        // The opponent name is carried only while the matchup is loading. In every other state it
        // is null.
        var loadingOpponent = i.Matchup == MatchupLoadState.Loading ? i.Opponent : null;
        var matchupTransient = i.Matchup == MatchupLoadState.Transient;
        return new DraftSnapshot(
            InSelect: i.InSelect,
            ModeConfirmed: i.ModeConfirmed,
            Timing: i.Timing,
            LoadingOpponent: loadingOpponent,
            Retrying: matchupTransient,
            Context: Context(i),
            Route: i.Mode);
    }

    // Derives the draft-action context from the champ-select inputs, or null when no action
    // context can be built.
    public static DraftActionContext? Context(DraftInputs i)
    {
        // Only the Summoner's Rift route needs a known role. Other modes go ahead with
        // MetaRole.Unknown.
        if (!i.InSelect || i.ChampionId <= 0 || i.ChampionName is null
            || (i.Role == MetaRole.Unknown && i.Mode is MetaModeRoute.SummonersRiftRoute))
        {
            return null;
        }

        // Returning here, before DisplayedBuild is read, keeps a Loading or Transient state from
        // composing a context. DisplayedBuild also returns null for those states.
        switch (i.Matchup)
        {
            // A pending matchup answer is not a stable build either way, so the action
            // context stays uncomposed while it is pending.
            case MatchupLoadState.Loading:
            case MatchupLoadState.Transient:
                return null;
        }

        var build = DisplayedBuild(i);
        if (build is null)
        {
            return null;
        }

        // This stays true only for NoData. The popular build then stands in for a matchup that was
        // asked for, and the opponent is kept for the confirmation text.
        var matchupFell = false;
        string? opponent = i.Opponent;
        RecommendationBasis basis;
        BuildDataSource source;
        switch (i.Matchup)
        {
            case MatchupLoadState.NoData:
                basis = RecommendationBasis.PopularFallback;
                // DisplayedBuild returned a popular build for NoData, so Popular is non-null here.
                source = i.Popular.Source;
                matchupFell = true;
                break;
            // Served with null advice never gets here, because DisplayedBuild returns null in that
            // case. The guard only binds the advice.
            case MatchupLoadState.Served when i.MatchupAdvice is { } matchup:
                basis = RecommendationBasis.Matchup;
                source = matchup.Source;
                break;
            // None lands here. The opponent is dropped so that a plain popular context carries no
            // lane opponent.
            default:
                basis = RecommendationBasis.Popular;
                source = i.Popular.Source;
                opponent = null;
                break;
        }

        return new DraftActionContext(
            SessionId(i.Generation),
            i.ChampionId,
            i.ChampionName,
            i.Role.ToString(),
            i.Mode,
            PayloadOf(build),
            basis,
            opponent,
            ProviderOf(source),
            matchupFell);
    }

    /// <summary>
    /// Each matchup state gets its own notice. None has no notice at all.
    /// </summary>
    public static string? SourceNotice(DraftInputs i) => i.Matchup switch
    {
        MatchupLoadState.Served => RiftLocalization.T("Tuned vs {0} · your choice", Champ(i.Opponent)),
        MatchupLoadState.NoData => RiftLocalization.T("Popular build — no matchup data for {0}", Champ(i.Opponent)),
        MatchupLoadState.Transient => RiftLocalization.T("Matchup vs {0} unavailable right now — apply and export wait for it", Champ(i.Opponent)),
        MatchupLoadState.Loading => RiftLocalization.T("Loading the {0} matchup…", Champ(i.Opponent)),
        _ => null,
    };

    public static string? LaneOpponentRow(DraftInputs i) => i.Matchup switch
    {
        MatchupLoadState.Served => RiftLocalization.T("{0} (your choice)", Champ(i.Opponent)),
        MatchupLoadState.NoData => RiftLocalization.T("{0} (your choice, no matchup build)", Champ(i.Opponent)),
        MatchupLoadState.Loading or MatchupLoadState.Transient => RiftLocalization.T("{0} (your choice)", Champ(i.Opponent)),
        _ => null,
    };

    /// <summary>
    /// A matchup basis without an opponent falls through to an empty suffix, the same as the
    /// popular basis.
    /// </summary>
    public static string ConfirmationTitleSuffix(DraftActionContext c) => c.Basis switch
    {
        RecommendationBasis.PopularFallback => RiftLocalization.T("(Popular Fallback)"),
        RecommendationBasis.Matchup when c.Opponent is { } o => RiftLocalization.T("vs {0}", Champ(o)),
        _ => "",
    };

    private static string Tr(string key, params object?[] args) => RiftLocalization.T(key, args);

    /// <summary>
    /// A missing or empty name renders as an empty string rather than being looked up.
    /// </summary>
    private static string Champ(string? canonicalName) =>
        string.IsNullOrEmpty(canonicalName) ? "" : GameText.Champion(canonicalName);

    private static string ChampOf(DraftActionContext c) => GameText.Champion(c.ChampionId, c.ChampionName);

    // The source of the build on screen, with the same decision as DisplayedBuild.
    public static BuildDataSource? DisplayedSource(DraftInputs i) => i.Matchup switch
    {
        MatchupLoadState.Served when i.MatchupAdvice?.Result is MatchupResult.BuildCase
            => i.MatchupAdvice.Source,
        MatchupLoadState.None or MatchupLoadState.NoData when i.Popular?.Result is MetaBuildResult.BuildCase
            => i.Popular.Source,
        _ => null,
    };

    /// <summary>
    /// Providers without a display name map to null, and ConfirmationBasisLine then leaves out the
    /// source sentence.
    /// </summary>
    public static string? SourceName(BuildDataSource? source) => source switch
    {
        BuildDataSource.Opgg => "op.gg",
        BuildDataSource.Blitz => "Blitz",
        _ => null,
    };

    // The confirmation question: update an existing page or create a new one.
    public static string ConfirmationQuestion(
        DraftActionContext c,
        bool create,
        string pageName)
    {
        string what = c.Basis switch
        {
            RecommendationBasis.PopularFallback => RiftLocalization.T("the popular fallback runes"),
            RecommendationBasis.Matchup when c.Opponent is { } o => RiftLocalization.T("the runes vs {0}", Champ(o)),
            _ => RiftLocalization.T("the popular runes"),
        };
        return create
            ? RiftLocalization.T("Create a rune page named “{0}” with {1} for {2}, and select it?", pageName, what, ChampOf(c))
            : RiftLocalization.T("Update your “{0}” rune page with {1} for {2}, and select it?", pageName, what, ChampOf(c));
    }

    // The basis line of the confirmation text, with the source appended when known; null
    // for a popular basis without a source name.
    public static string? ConfirmationBasisLine(DraftActionContext c, string? sourceName)
    {
        // A popular basis with no source name yields null, and the whole basis line is omitted.
        var baseLine = c.Basis switch
        {
            RecommendationBasis.PopularFallback when c.Opponent is { } o =>
                RiftLocalization.T("There is no matchup data for {0}, so this is the popular build for {1}.", Champ(o), ChampOf(c)),
            RecommendationBasis.PopularFallback => RiftLocalization.T("There is no matchup data, so this is the popular build for {0}.", ChampOf(c)),
            RecommendationBasis.Matchup when c.Opponent is { } o =>
                RiftLocalization.T("Based on {0} vs {1}, your chosen lane opponent.", ChampOf(c), Champ(o)),
            _ when sourceName is not null => RiftLocalization.T("Popular build for {0}.", ChampOf(c)),
            _ => null,
        };
        if (baseLine is null)
        {
            return null;
        }
        return sourceName is null ? baseLine : baseLine + RiftLocalization.T(" Source: {0}.", sourceName);
    }

    /// <summary>
    /// Whether the chosen lane opponent is still among the freshly known enemy champions.
    /// </summary>
    public static bool OpponentStillVisible(
        DraftActionContext c,
        int expectedOpponentId,
        IReadOnlyList<int>? freshEnemyIds,
        bool freshEnemyKnown)
    {
        // A plain popular context without an opponent has nothing to check.
        if (c.Basis is not (RecommendationBasis.PopularFallback or RecommendationBasis.Matchup)
            && c.Opponent is null)
        {
            return true;
        }

        // An unknown expected id, or an enemy list that is not known fresh, counts as not visible.
        // The check fails closed.
        if (expectedOpponentId <= 0 || !freshEnemyKnown || freshEnemyIds is null)
        {
            return false;
        }

        return freshEnemyIds.Contains(expectedOpponentId);
    }
}
