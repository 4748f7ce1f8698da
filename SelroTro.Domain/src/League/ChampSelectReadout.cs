/*
 * Turns a raw champion-select session into a flat, comparable readout of what the local player and
 * both teams have picked. Resolve reads the session's cells and flattened actions. Where a
 * champion id is still 0, it falls back from the cell's champion to a pick action to the hover
 * intent. It also derives lock, ban and pick-progress flags from the actions. Stage maps those
 * flags and the timer phase to one stage, checking them in a fixed priority order, while Equals
 * compares every stored value, lists by element order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelroTro.Domain.League;

public sealed class ChampSelectReadout : IEquatable<ChampSelectReadout>
{
    public int MyChampionId { get; }
    public string? AssignedRole { get; }
    public IReadOnlyList<int> AllyChampionIds { get; }
    public IReadOnlyList<int> EnemyChampionIds { get; }
    public bool EnemyKnown { get; }
    public int BotLanePartnerChampionId { get; }
    public bool HasLockedIn { get; }
    public bool BanLocked { get; }
    public bool PicksUnderway { get; }
    public bool HasBanActions { get; }
    public string? TimerPhase { get; }

    public ChampSelectReadout(
        int myChampionId,
        string? assignedRole,
        IReadOnlyList<int> allyChampionIds,
        IReadOnlyList<int> enemyChampionIds,
        bool enemyKnown,
        int botLanePartnerChampionId = 0,
        bool hasLockedIn = false,
        bool banLocked = false,
        bool picksUnderway = false,
        bool hasBanActions = false,
        string? timerPhase = null)
    {
        MyChampionId = myChampionId;
        AssignedRole = assignedRole;
        AllyChampionIds = allyChampionIds;
        EnemyChampionIds = enemyChampionIds;
        EnemyKnown = enemyKnown;
        BotLanePartnerChampionId = botLanePartnerChampionId;
        HasLockedIn = hasLockedIn;
        BanLocked = banLocked;
        PicksUnderway = picksUnderway;
        HasBanActions = hasBanActions;
        TimerPhase = timerPhase;
    }

    /// <summary>
    /// Order matters here. A completed local pick wins over everything, then a completed local ban
    /// or any pick activity, then the timer phase. For example, BanLocked true with TimerPhase
    /// "PLANNING" yields Picking, because the ban check runs first.
    /// </summary>
    public ChampSelectStage Stage
    {
        get
        {
            if (HasLockedIn) return ChampSelectStage.Locked;
            if (BanLocked || PicksUnderway) return ChampSelectStage.Picking;
            if (TimerPhase == "PLANNING") return ChampSelectStage.Banning;
            // Before any action exists yet, BAN_PICK defaults to picking
            // until ban actions are confirmed present (transiently-empty
            // payloads stay picking rather than flashing to banning).
            if (!HasBanActions) return ChampSelectStage.Picking;
            // Otherwise: actions exist, my slot isn't done, and there's no
            // pick activity at all — still banning.
            return ChampSelectStage.Banning;
        }
    }

    public static ChampSelectReadout Resolve(ChampSelectSession s)
    {
        // Missing team or action lists become empty, so a sparse payload resolves to zeros, nulls
        // and false flags rather than throwing.
        var myTeam = s.MyTeam ?? Array.Empty<ChampSelectSession.Cell>();
        var theirTeam = s.TheirTeam ?? Array.Empty<ChampSelectSession.Cell>();
        // Actions arrive grouped in nested lists; flattening them lets every later check scan one
        // sequence.
        var actions = (s.Actions ?? Array.Empty<IReadOnlyList<ChampSelectSession.Action>>())
            .SelectMany(a => a)
            .ToList();

        // me is null when no cell matches the local cell id; later reads guard with ?. or run only
        // after a check that implies it exists.
        var me = myTeam.FirstOrDefault(c => c.CellId == s.LocalPlayerCellId);
        // Hover fallback: if my own cell is still 0,
        // try a "pick" action's ChampionId, then the cell's
        // ChampionPickIntentId.
        int myChampionId = me?.ChampionId ?? 0;
        if (myChampionId == 0)
        {
            var myPickAction = actions.FirstOrDefault(a =>
                a.ActorCellId == s.LocalPlayerCellId && a.Type == "pick" && a.ChampionId > 0);
            if (myPickAction is not null)
            {
                myChampionId = myPickAction.ChampionId;
            }
            else if ((me?.ChampionPickIntentId ?? 0) > 0)
            {
                // This is reached only when me is non-null and its intent is above 0, so both
                // non-null assertions hold.
                myChampionId = me!.ChampionPickIntentId!.Value;
            }
        }

        // An empty position is stored as null, so callers need only one "no role" check.
        string? assignedRole = string.IsNullOrEmpty(me?.AssignedPosition) ? null : me!.AssignedPosition;

        // Keeps one entry per cell in cell order, using 0 when a cell has neither a champion nor a
        // hover, so slot positions stay aligned.
        static IReadOnlyList<int> Ids(IEnumerable<ChampSelectSession.Cell> cells) =>
            cells.Select(c => c.ChampionId > 0 ? c.ChampionId : c.ChampionPickIntentId ?? 0).ToList();

        var ally = Ids(myTeam);
        var enemy = Ids(theirTeam);

        int botLanePartnerChampionId = 0;
        var role = assignedRole?.ToLowerInvariant();
        // Matching is case-insensitive: "UTILITY" lowercases to "utility", so the search looks for
        // a teammate assigned "bottom".
        if (role == "bottom" || role == "utility")
        {
            var want = role == "bottom" ? "utility" : "bottom";
            var candidates = myTeam.Where(c =>
                c.CellId != s.LocalPlayerCellId &&
                string.Equals(c.AssignedPosition, want, StringComparison.OrdinalIgnoreCase)).ToList();
            // With zero or several candidates, the partner stays 0 instead of being picked
            // arbitrarily.
            if (candidates.Count == 1)
            {
                var c = candidates[0];
                botLanePartnerChampionId = c.ChampionId > 0 ? c.ChampionId : (c.ChampionPickIntentId ?? 0);
            }
        }

        var localId = s.LocalPlayerCellId;
        // The lock and ban flags look only at the local player's completed actions.
        bool hasLockedIn = actions.Any(a => a.ActorCellId == localId && a.Type == "pick" && a.Completed);
        bool banLocked = actions.Any(a => a.ActorCellId == localId && a.Type == "ban" && a.Completed);
        // This counts any player's in-progress or completed pick, so a teammate's pick turn
        // already moves Stage to Picking.
        bool picksUnderway = actions.Any(a =>
            a.Type == "pick" && (a.IsInProgress == true || a.Completed));
        bool hasBanActions = actions.Any(a => a.Type == "ban");

        return new ChampSelectReadout(
            myChampionId,
            assignedRole,
            ally,
            enemy,
            enemyKnown: enemy.Any(id => id > 0),
            botLanePartnerChampionId,
            hasLockedIn,
            banLocked,
            picksUnderway,
            hasBanActions,
            s.Timer?.Phase);
    }

    public bool Equals(ChampSelectReadout? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return MyChampionId == other.MyChampionId
            && AssignedRole == other.AssignedRole
            && AllyChampionIds.SequenceEqual(other.AllyChampionIds)
            && EnemyChampionIds.SequenceEqual(other.EnemyChampionIds)
            && EnemyKnown == other.EnemyKnown
            && BotLanePartnerChampionId == other.BotLanePartnerChampionId
            && HasLockedIn == other.HasLockedIn
            && BanLocked == other.BanLocked
            && PicksUnderway == other.PicksUnderway
            && HasBanActions == other.HasBanActions
            && TimerPhase == other.TimerPhase;
    }

    public override bool Equals(object? obj) => Equals(obj as ChampSelectReadout);

    /// <summary>
    /// Hashes a subset of the fields that Equals compares, so equal readouts still get equal
    /// hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        MyChampionId, AssignedRole, EnemyKnown, BotLanePartnerChampionId, HasLockedIn, BanLocked);
}
