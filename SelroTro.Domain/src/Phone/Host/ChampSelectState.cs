/*
 * Holds a snapshot of a champion-select draft and derives which action the local cell must take
 * and which champions it may choose. LegalChampionIDs picks the pool matching the local
 * in-progress action, then removes what UnavailableChampionIDs gathers from bans, completed
 * actions and cells with completed picks.
 */
using System.Collections.Generic;
using System.Linq;
using SelroTro.Domain.Phone.Protocol;
namespace SelroTro.Domain.Phone.Host;
public sealed record ChampSelectState(long GameID, int QueueID, long LocalCellID, bool IsSpectating, IReadOnlyList<ClientCell> Cells, IReadOnlyList<ClientAction> Actions, IReadOnlyList<long> AllyBans, IReadOnlyList<long> EnemyBans, DraftPhase TimerPhase, long? RemainingMs, long? TotalMs, bool IsInfinite, IReadOnlySet<long> PickableChampionIDs, IReadOnlySet<long> BannableChampionIDs, IReadOnlyList<long> AllowedSpellIDs)
{
	public ClientCell? LocalCell => Cells.FirstOrDefault(c => c.CellID == LocalCellID);
	public ClientAction? OwnInProgressAction
	{
		get
		{
			// Take(2) is enough to tell one match from several; with zero or more than one, null
			// is returned.
			var candidates = Actions.Where(a => a.ActorCellID == LocalCellID && a.IsInProgress && !a.Completed).Take(2).ToArray();
			return candidates.Length == 1 ? candidates[0] : null;
		}
	}
	public bool HasAmbiguousOwnAction => Actions.Count(a => a.ActorCellID == LocalCellID && a.IsInProgress && !a.Completed) > 1;
	public ClientAction? Action(long id) => Actions.FirstOrDefault(a => a.Id == id);
	public IReadOnlySet<long> UnavailableChampionIDs
	{
		get
		{
			var unavailable = new HashSet<long>(AllyBans);
			unavailable.UnionWith(EnemyBans);
			foreach (var action in Actions)
			{
				if (action.Completed && action.ChampionID > 0)
				{
					unavailable.Add(action.ChampionID);
				}
			}
			foreach (var cell in Cells)
			{
				// A cell's champion counts only once that cell has a completed Pick, so a champion
				// merely shown on a cell stays available.
				if (cell.ChampionID > 0 && Actions.Any(a => a.ActorCellID == cell.CellID && a.Kind == ClientActionKind.Pick && a.Completed))
				{
					unavailable.Add(cell.ChampionID);
				}
			}
			return unavailable;
		}
	}
	public IReadOnlySet<long>? LegalChampionIDs
	{
		get
		{
			var action = OwnInProgressAction;
			if (action == null)
			{
				// No own action gives an empty set, whereas a kind other than Pick or Ban gives
				// null below.
				return new HashSet<long>();
			}
			IReadOnlySet<long>? pool = action.Kind switch
			{
				ClientActionKind.Pick => PickableChampionIDs,
				ClientActionKind.Ban => BannableChampionIDs,
				_ => null,
			};
			if (pool == null)
			{
				return null;
			}
			var legal = new HashSet<long>(pool);
			// For example, pool {1,2,3} with 2 banned leaves {1,3}.
			legal.ExceptWith(UnavailableChampionIDs);
			return legal;
		}
	}
}
