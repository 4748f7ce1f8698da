/*
 * Picks one live-tab state from the phase, in-game flag, loading rosters and known champion,
 * testing conditions in priority order so the first match wins.
 */
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Live;

public static class LiveTabLadder
{
    public static LiveTabState Resolve(
        Phase phase,
        bool inGame,
        bool hasLoadingRosters,
        bool championKnown)
    {
        if (phase == Phase.InSelect) return LiveTabState.ChampSelect;
        if (inGame) return hasLoadingRosters ? LiveTabState.LoadingReview : LiveTabState.InGameWaiting;
        // Reached only outside a game, so rosters count only during the loading-screen phase.
        if (phase == Phase.LoadingScreen && hasLoadingRosters) return LiveTabState.LoadingReview;
        if (championKnown) return LiveTabState.PersistedChampSelect;
        return LiveTabState.Idle;
    }
}
