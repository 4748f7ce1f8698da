/*
 * Defines the seam that fetches a champion's combos by display name and meta query.
 */
using SelroTro.Domain.Builds;

namespace SelroTro.Domain.Combos;

public interface IComboProvider
{
    Task<IReadOnlyList<ChampionCombo>> FetchCombosAsync(string championDisplayName, MetaQuery query);
}
