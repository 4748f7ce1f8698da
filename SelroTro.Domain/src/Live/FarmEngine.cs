using System;
using System.Linq;
using SelroTro.Domain.Builds;
using SelroTro.Domain.LiveClient;

namespace SelroTro.Domain.Live;

/// <summary>Feeds FarmWidget with the live CS / CS-per-min readout</summary>
/// <remarks>
/// CS comes from the resolved self's roster row; creepScore is already absolute so no baseline rebases it
/// per-min is computed here against the match clock
/// </remarks>
public sealed class FarmEngine
{
    /// <summary>
    /// Falls back to FarmBenchmark.Empty when none is given, so this is never null and
    /// lane-available CS is simply left out.
    /// </summary>
    private readonly SelroTro.Domain.Benchmarks.FarmBenchmark _bench;

    public FarmEngine(SelroTro.Domain.Benchmarks.FarmBenchmark? bench = null)
        => _bench = bench ?? SelroTro.Domain.Benchmarks.FarmBenchmark.Empty;

    /// <summary>The current readout — null until a game with a resolvable self is in progress</summary>
    public FarmReadout? Readout { get; private set; }

    /// <summary>True once a live game is in progress and a readout is available</summary>
    public bool InGame => Readout is not null;

    /// <summary>Feed the engine the latest snapshot; null (or an unresolvable self) drops it back out</summary>
    public void Handle(AllGameData? snap)
        => Readout = snap is null ? null : Compute(snap);

    private FarmReadout? Compute(AllGameData snap)
    {
        ResolvedSelf? me = ResolvedSelf.Resolve(snap);
        // No resolvable self means no readout, which turns InGame false even though a snapshot
        // arrived.
        if (me is null) return null;

        // CS from the resolved self's roster row — creepScore is already absolute, no rebase needed
        LivePlayer? row = snap.AllPlayers.FirstOrDefault(p =>
            p.ChampionName == me.ChampionName && p.Team == me.Team);
        // The row is matched on champion name plus team, so a same-named champion on the other
        // team is never picked up.
        if (row is null) return null;

        double gameTime = snap.GameData.GameTime;
        // Missing scores count as zero CS rather than dropping the readout.
        int cs = row.Scores?.CreepScore ?? 0;

        // per-min against the match clock (creepScore is already monotonic-ish, so CS/min is a plain ratio)
        double? csPerMin = SelroTro.Domain.Benchmarks.FarmBenchmark.CsPerMin(cs, gameTime);

        // lane-minion count only fits lane positions on Summoner's Rift (an unknown map counts as the Rift)
        bool laneMapAndPosition = (snap.GameData.MapNumber ?? 11) == 11 &&
            new[] { "TOP", "MIDDLE", "BOTTOM" }
                .Contains((me.Position ?? "").ToUpperInvariant());
        // Lane CS needs both a lane position on map 11 and a non-empty benchmark; jungle, support
        // or other maps get null.
        int? laneAvailable = laneMapAndPosition && !_bench.IsEmpty
            ? _bench.LaneCsAvailable(gameTime)
            : null;

        // A lane-available value of zero or below is reported as null, so the widget never shows a
        // 0 denominator.
        return new FarmReadout(Cs: cs, CsPerMin: csPerMin,
            LaneAvailable: laneAvailable is > 0 ? laneAvailable : null,
            Position: me.Position);
    }

    public sealed record FarmReadout(int Cs, double? CsPerMin, int? LaneAvailable, string? Position);
}
