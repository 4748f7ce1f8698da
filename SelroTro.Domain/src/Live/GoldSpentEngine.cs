using System.Collections.Generic;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Economy;
using SelroTro.Domain.LiveClient;

namespace SelroTro.Domain.Live;

/// <summary>Feeds GoldSpentWidget with the gold-spent summary and lane matchup for every snapshot tick</summary>
public sealed class GoldSpentEngine
{
    /// <summary>
    /// Starts with no price table; SetPriceTable swaps in a whole new tracker instead of mutating
    /// this one.
    /// </summary>
    private GoldSpentTracker _tracker = new(null);

    public GoldSpentEngine() { }

    /// <summary>Delegate the price table to GoldSpentTracker's per-item lookup for all future ticks</summary>
    public void SetPriceTable(IReadOnlyDictionary<int, int> priceTable)
        => _tracker = new GoldSpentTracker(priceTable);

    /// <summary>Persisted read-out — null until a game snapshot arrives and clears it at game-end</summary>
    public GoldSpentTracker.Summary? Summary { get; private set; }

    /// <summary>Persisted lane-matchup read-out delivered alongside Summary — null until a game snapshot arrives</summary>
    public GoldSpentTracker.LaneMatchupResult? Matchup { get; private set; }

    /// <summary>True once a snapshot has produced a non-null Summary</summary>
    public bool InGame => Summary is not null;

    /// <summary>Fed each snapshot tick: summarizes gold spent, computes the lane matchup for the resolved self (null when
    /// no self resolves) and routes the game mode; a null snapshot clears everything and resets the mode to Summoner's Rift</summary>
    public void Handle(AllGameData? snap)
    {
        // End of game resets all three read-outs together, so InGame and GameMode never disagree
        // after a null snapshot.
        if (snap is null) { Summary = null; Matchup = null; GameMode = MetaModeRoute.SummonersRift; return; }
        // The field is read once so a SetPriceTable call mid-tick cannot mix two trackers in one
        // summary.
        GoldSpentTracker tracker = _tracker;
        Summary = tracker.Summarize(snap.AllPlayers);
        // Summary is still set when no self resolves, so InGame can be true while Matchup is null.
        Matchup = ResolvedSelf.Resolve(snap) is { } me
            ? tracker.LaneMatchup(me, snap.AllPlayers)
            : null;
        GameMode = MetaModeRouteResolver.ResolveMetaMode(snap.GameData.GameMode, snap.GameData.MapNumber);
    }

    public MetaModeRoute GameMode { get; private set; } = MetaModeRoute.SummonersRift;
}
