using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public sealed partial class BridgeHost
{
    /// <summary>
    /// Answers a candidate request that cannot be served with a finished, row-free message, so the
    /// phone shows the reason instead of waiting.
    /// </summary>
    private void CandidateRefused(Session session, CandidateRequest request, CandidateStatus status,
        string text, string draftID)
    {
        var message = new PreparationCandidates(
            request.RequestID,
            draftID,
            request.ContextID,
            request.ChampionID,
            null,
            null,
            null,
            null,
            status,
            Clip(text),
            "This PC",
            "none",
            null,
            null,
            CandidateFreshness.Unverified,
            null,
            true,
            0,
            null,
            null,
            new ProtocolList<LoadoutCandidate>([]));
        if (!message.IsWellFormed) return;
        session.Sink.Send(new HostMessage.Candidates(message));
    }

    /// <summary>
    /// One client cell as the phone sees it. A champion counts as locked only once the cell's pick
    /// action has completed; before that it is a hover. Rival hovers are already zeroed by the
    /// client reader.
    /// </summary>
    private VisibleCell ProjectCellLocked(ChampSelectState state, ClientCell cell)
    {
        var locked = cell.ChampionID > 0 && state.Actions.Any(a =>
            a.ActorCellID == cell.CellID && a.Kind == ClientActionKind.Pick && a.Completed);
        var pickState = locked ? CellPickState.Locked
            : cell.ChampionID > 0 || cell.PickIntentChampionID > 0 ? CellPickState.Hovering
            : CellPickState.Empty;
        return new VisibleCell(
            cell.CellID,
            cell.IsAlly ? Team.Ally : Team.Enemy,
            string.IsNullOrEmpty(cell.AssignedPosition) ? null : cell.AssignedPosition,
            cell.ChampionID > 0 ? cell.ChampionID : null,
            pickState,
            cell.Spell1ID,
            cell.Spell2ID,
            cell.CellID == state.LocalCellID,
            state.Actions.Any(a => a.ActorCellID == cell.CellID && a.IsInProgress && !a.Completed));
    }
}
