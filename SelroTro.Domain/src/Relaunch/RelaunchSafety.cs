using System;
using System.Collections.Generic;
using System.Linq;

namespace SelroTro.Domain.Relaunch;

/// <summary>The `/lol-gameflow/v1/session` phase sets, kept as pure data rather than hardcoded
/// in a decision branch.</summary>
public static class GameflowSafetyRules
{
    /// <summary>Every gameflowPhase reported while a match is live;
    /// <see cref="RelaunchSafety.Evaluate"></see> defers whenever the current session reports any
    /// one of these.</summary>
    public static readonly IReadOnlySet<string> ActivePhases = new HashSet<string> { "ChampSelect", "GameStart", "InProgress", "Reconnect" };

    /// <summary>Every gameflowPhase that is safe to rebuild on, when a session is present.</summary>
    public static readonly IReadOnlySet<string> SafePhases = new HashSet<string> { "None", "Lobby", "Matchmaking", "ReadyCheck", "CheckedIntoTournament", "PreEndOfGame", "EndOfGame", "WaitingForStats", "TerminatedInError" };

    /// <summary>Returns the known phase matching <paramref name="token"/> case-insensitively, or null.</summary>
    public static string? CanonicalPhase(string token)
        => ActivePhases.Concat(SafePhases).FirstOrDefault(p => string.Equals(p, token, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The pure decision function from the last known <see cref="GameflowFetch"/>, its age, and
/// the current unreachable-streak length to a <see cref="RelaunchDecision"/>. The freshness window
/// defaults to 30 seconds and the unreachable grace to 15 seconds.</summary>
public static class RelaunchSafety
{
    public static RelaunchDecision Evaluate(
        GameflowFetch? lastFetch,
        double? lastFetchAgeSeconds,
        double unreachableStreakSeconds,
        double freshnessWindow = 30,
        double clientGoneGrace = 15)
    {
        // With no reading yet, the verdict stays Defer.
        if (lastFetch is null || lastFetchAgeSeconds is null) return RelaunchDecision.Defer;

        var age = lastFetchAgeSeconds.Value;
        return lastFetch switch
        {
            GameflowFetch.SessionFetch { Session: var session } =>
                age > freshnessWindow ? RelaunchDecision.Defer
                : GameflowSafetyRules.ActivePhases.Contains(session.Phase) ? RelaunchDecision.Defer
                : GameflowSafetyRules.SafePhases.Contains(session.Phase) ? RelaunchDecision.Safe
                : RelaunchDecision.Defer,
            GameflowFetch.NotInGameFetch => age <= freshnessWindow ? RelaunchDecision.Safe : RelaunchDecision.Defer,
            GameflowFetch.UndecodableFetch => RelaunchDecision.Defer,
            GameflowFetch.UnreachableFetch => unreachableStreakSeconds >= clientGoneGrace ? RelaunchDecision.Safe : RelaunchDecision.Defer,
            _ => RelaunchDecision.Defer,
        };
    }
}
