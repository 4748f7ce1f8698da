namespace SelroTro.Domain.Blitz;

/// <summary>
/// One starter-item-list row: <see cref="Games"/> is the pick count of this starting item list
/// and <see cref="ItemIds"/> its item ids in wire order.
/// </summary>
public sealed record BlitzStarterEntry(int Games, IReadOnlyList<int> ItemIds);
