/*
 * A recommended spell by id and name; a null Source blanks the spell source label.
 */
using SelroTro.Domain.Builds;

namespace SelroTro.Domain.ChampSelect;

public sealed record SpellRec(int Id, string Name, BuildDataSource? Source = null);
