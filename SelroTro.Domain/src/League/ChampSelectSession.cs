/*
 * Models the champion-select session payload that ChampSelectReadout.Resolve reads: the local cell
 * id, both teams' cells, actions grouped into nested lists, and timer state.
 */
namespace SelroTro.Domain.League;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record ChampSelectSession(
    int LocalPlayerCellId,
    IReadOnlyList<ChampSelectSession.Cell> MyTeam,
    IReadOnlyList<ChampSelectSession.Cell> TheirTeam,
    IReadOnlyList<IReadOnlyList<ChampSelectSession.Action>> Actions,
    ChampSelectSession.TimerInfo Timer)
{
    /// <summary>
    /// Cells deserialize through CellConverter rather than default record binding.
    /// </summary>
    [JsonConverter(typeof(CellConverter))]
    public sealed record Cell(int CellId, int ChampionId, int? ChampionPickIntentId, string? AssignedPosition);

    public sealed record Action(int ActorCellId, int ChampionId, string Type, bool Completed, bool? IsInProgress);

    public sealed record TimerInfo(
        string? Phase,
        int? AdjustedTimeLeftInPhase = null,
        bool? IsInfinite = null,
        long? InternalNowInEpochMs = null);
}
