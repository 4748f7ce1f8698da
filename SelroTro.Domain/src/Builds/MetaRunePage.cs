namespace SelroTro.Domain.Builds;

/// <summary>A recommended rune page with its pick and win rates.</summary>
/// <param name="Constructed">True when <see cref="PrimaryRuneIds"/> were
/// stitched from individual per-rune pick rates rather than read from a real
/// co-occurring page.</param>
public sealed record MetaRunePage(
	string PrimaryPageName, IReadOnlyList<int> PrimaryRuneIds,
	IReadOnlyList<string> PrimaryRuneNames,
	string SecondaryPageName, IReadOnlyList<int> SecondaryRuneIds,
	IReadOnlyList<string> SecondaryRuneNames, IReadOnlyList<int> StatModIds,
	double? PickRate, double? WinRate, bool Constructed = false);
