namespace SelroTro.Domain.Blitz;

/// <summary>
/// One core-builds row: <see cref="Games"/> is the pick count of this item combination and
/// <see cref="ItemIds"/> its item ids in wire order.
/// </summary>
public sealed record BlitzCoreEntry(int Games, IReadOnlyList<int> ItemIds);
