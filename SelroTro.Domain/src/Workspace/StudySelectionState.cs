/*
 * Holds what the user has picked in the study view and builds lookup keys from it. Changing the
 * champion, role or mode drops the opponent, and the opponent can never be the chosen champion.
 * BuildKey and MatchupKey return null until enough has been chosen.
 */
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Workspace;

public sealed class StudySelectionState
{
    public string Query { get; set; } = "";
    public LanePosition? LaneFilter { get; set; }
    public BrowserChampion? Champion { get; private set; }
    public MetaRole Role { get; private set; } = MetaRole.Unknown;
    public StudyMode Mode { get; private set; }
    public BrowserChampion? Opponent { get; private set; }

    public void Choose(BrowserChampion next, LaneIndex index)
    {
        // Choosing the same champion again keeps the current opponent.
        if (!Equals(next, Champion)) Opponent = null;
        Champion = next;
        if (index is not null)
        {
            // The lane filter sets the role only if the champion is listed for that lane;
            // otherwise the first listed lane is used, or Unknown if there is none.
            if (LaneFilter is LanePosition lane && index.IsListed(next.Id, lane))
                Role = lane.ToRole();
            else
            {
                var lanes = index.Lanes(next.Id);
                Role = lanes.Count > 0 ? lanes[0].ToRole() : MetaRole.Unknown;
            }
        }
        else Role = MetaRole.Unknown;
    }

    /// <summary>
    /// Unlike the lane-based overload, this one always clears the opponent and sets the mode, and
    /// ARAM forces the role to Unknown.
    /// </summary>
    public void Choose(BrowserChampion next, StudyMode mode, MetaRole role)
    {
        Champion = next;
        Mode = mode;
        Role = mode == StudyMode.Aram ? MetaRole.Unknown : role;
        Opponent = null;
    }

    public void ChooseRole(MetaRole next)
    {
        if (next == Role) return;
        Role = next;
        Opponent = null;
    }

    public void ChooseMode(StudyMode next)
    {
        if (next == Mode) return;
        Mode = next;
        Opponent = null;
    }

    public void ChooseOpponent(BrowserChampion next)
    {
        // Picking the chosen champion as the opponent clears the opponent instead.
        Opponent = Equals(next, Champion) ? null : next;
    }

    public void ClearChampion()
    {
        Champion = null;
        Opponent = null;
    }

    public StudyBuildKey? BuildKey(string composition = "opgg.analysis.v1")
    {
        if (Champion is null) return null;
        // Summoner's Rift builds need a known role; ARAM builds don't.
        if (Mode == StudyMode.SummonersRift && Role == MetaRole.Unknown) return null;
        return new StudyBuildKey(composition, Champion.Name, Mode, Role);
    }

    public StudyMatchupKey? MatchupKey(string composition = "opgg.matchup.v1")
    {
        // Matchups exist only on Summoner's Rift with a known role and both champions chosen.
        if (Champion is null || Opponent is null || Mode != StudyMode.SummonersRift
            || Role == MetaRole.Unknown)
            return null;
        return new StudyMatchupKey(composition, Champion.Name, Opponent.Name, Role);
    }
}
