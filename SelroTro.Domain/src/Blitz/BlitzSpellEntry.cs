namespace SelroTro.Domain.Blitz;

/// <summary>
/// One summoner-spell-pair row: <see cref="Games"/> is the pick count of this pair and
/// <see cref="SpellIds"/> its spell ids.
/// </summary>
public sealed record BlitzSpellEntry(int Games, IReadOnlyList<int> SpellIds);
