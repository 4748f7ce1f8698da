namespace SelroTro.Domain.Live;

public enum ChampSelectCard
{
    TierList,
    Build,
    Rune,
    Counters,
    Spells,
    Synergy,
    Enemy,
    /// <summary>The loading-screen teams, shown once the pick is locked.</summary>
    LoadingTeams,
}

public enum LiveTabState
{
    ChampSelect,
    LoadingReview,
    InGameWaiting,
    /// <summary>
    /// This state is separate from live ChampSelect, covering a champion select shown from saved
    /// data.
    /// </summary>
    PersistedChampSelect,
    Idle,
}
