using SelroTro.Domain.Builds;

namespace SelroTro.Domain.PublicActions;

/// <summary>The public-action layer. Pure decisions over a `DraftSnapshot`.</summary>
public static class PublicDraftActions
{
    /// <summary>The message both Get and Export show over an unsupported mode.</summary>
    public const string UnsupportedModeCopy = "No build source for this mode.";

    /// <summary>Why Apply is blocked, or null when it is Allowed. `HasApplySurface` (the tray
    /// mode) is deliberately not checked here — it is a hard guard, not a block reason.</summary>
    public static RuneApplyBlock? RuneApplyBlockFor(DraftSnapshot s)
    {
        // Checked before anything else, so when the app is unavailable that block is reported even
        // if the snapshot is also out of select or unsupported.
        if (!s.AppAvailable)
        {
            return new RuneApplyBlock.AppUnavailable();
        }

        if (!s.InSelect)
        {
            return new RuneApplyBlock.NotInSelect();
        }

        // An unsupported route outranks an unconfirmed mode, so the user sees the unsupported
        // label rather than a wait for confirmation.
        var unsupportedLabel = UnsupportedLabel(s);
        if (unsupportedLabel is not null)
        {
            return new RuneApplyBlock.UnsupportedRoute(unsupportedLabel);
        }

        if (!s.ModeConfirmed)
        {
            return new RuneApplyBlock.ModeUnconfirmed();
        }

        // An opponent still loading is reported by name; only once it clears does a retry get its
        // own message.
        if (s.LoadingOpponent is { } opponent)
        {
            return new RuneApplyBlock.WaitingForMatchup(opponent);
        }

        if (s.Retrying)
        {
            return new RuneApplyBlock.RetryingMatchup();
        }

        // A null context and a context with no page both land here, and the opponent is passed
        // only for a matchup basis.
        if (s.Context?.Payload.RunePage is null)
        {
            return new RuneApplyBlock.NoRunePage(MatchupOpponent(s.Context));
        }

        // Timing is checked last, so any other block wins over a timing one, and the underlying
        // decision is passed through unchanged.
        if (s.Timing is not RuneApplyTiming.Decision.Allowed)
        {
            return new RuneApplyBlock.Timing(s.Timing);
        }

        return null;
    }

    /// <summary>The opponent name that scopes the "no rune page in this matchup" copy, or null
    /// when the basis is not a matchup or the action carries no context.</summary>
    private static string? MatchupOpponent(DraftActionContext? c) =>
        c is { Basis: RecommendationBasis.Matchup } ? c.Opponent : null;

    /// <summary>The unsupported label a snapshot carries — from its route, else its context's
    /// mode.</summary>
    private static string? UnsupportedLabel(DraftSnapshot s) =>
        s.Route switch
        {
            MetaModeRoute.UnsupportedRoute u => u.Label,
            _ => s.Context?.Mode is MetaModeRoute.UnsupportedRoute u ? u.Label : null,
        };

    /// <summary>The page a context would apply: nil on `UnsupportedRoute`, else the context's
    /// own page.</summary>
    public static RuneRecommendation? ApplicableRunePage(DraftActionContext context) =>
        context.Mode switch
        {
            MetaModeRoute.UnsupportedRoute => null,
            _ => context.Payload.RunePage,
        };

    /// <summary>Whether an in-flight confirmation should still apply: the snapshot still shows
    /// this context, its page's ids are unchanged, the snapshot is in-select with a confirmed
    /// mode, still supported, and Allowed.</summary>
    public static bool ConfirmationIsFresh(DraftActionContext context, RuneRecommendation page, DraftSnapshot current)
    {
        // This compares the context as a record, so any changed field, not just a different draft,
        // makes the confirmation stale.
        if (!current.AppAvailable || current.Context != context)
        {
            return false;
        }

        var contextPage = context.Payload.RunePage;
        // The page is matched by its ids in order, so the same ids reordered also count as stale.
        return contextPage is not null &&
               contextPage.AllIds.SequenceEqual(page.AllIds) &&
               current.InSelect &&
               current.ModeConfirmed &&
               UnsupportedLabel(current) is null &&
               context.Mode is not MetaModeRoute.UnsupportedRoute &&
               current.Timing is RuneApplyTiming.Decision.Allowed;
    }

    /// <summary>An opgg export request, or null when there is nothing to export: an unsupported
    /// mode, not opgg, no champion, a basis other than popular or matchup, or a candidate
    /// page.</summary>
    public static ItemSetImportRequest? ExportRequest(DraftActionContext context, int championId) =>
        context.Mode switch
        {
            MetaModeRoute.UnsupportedRoute => null,
            _ when context.Provider != ExportProvider.Opgg ||
                   championId <= 0 ||
                   context.Basis is not (RecommendationBasis.Popular or RecommendationBasis.Matchup) ||
                   context.Payload.CandidateId is not null => null,
            _ => ItemSetImportRequest.FromOpgg(context.Payload, championId, context.Mode, context.ChampionName),
        };

    /// <summary>The copy an export over this snapshot would be turned away with, or null when
    /// there is nothing standing in the way.</summary>
    public static string? ExportBlock(DraftSnapshot s)
    {
        // The order mirrors RuneApplyBlockFor: unsupported, loading, retrying, then what the
        // context holds.
        if (UnsupportedLabel(s) is not null)
        {
            return UnsupportedModeCopy;
        }

        if (s.LoadingOpponent is { } opponent)
        {
            return $"Waiting for the {opponent} matchup…";
        }

        if (s.Retrying)
        {
            return "Checking the matchup again…";
        }

        var context = s.Context;
        if (context is null)
        {
            return "This build has no exportable item blocks";
        }

        // A matchup basis is turned away here with its own copy, even though ExportRequest would
        // accept it.
        if (context.Basis == RecommendationBasis.Matchup)
        {
            return "Item export is available for popular builds";
        }

        // Anything else ExportRequest refuses, such as another provider, a candidate page or a
        // champion id of zero or below, falls back to the generic copy.
        var request = ExportRequest(context, context.ChampionId);
        return request is null ? "This build has no exportable item blocks" : null;
    }
}
