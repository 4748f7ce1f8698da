namespace SelroTro.Domain.Blitz;

/// <summary>
/// One skill-order row: <see cref="Games"/> is the pick count of this leveling order and
/// <see cref="Order"/> the order itself in wire form.
/// </summary>
public sealed record BlitzSkillEntry(int Games, IReadOnlyList<int> Order);
