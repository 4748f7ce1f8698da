namespace SelroTro.Domain.Builds;

/// <summary>
///     One item the recommendation engine uses — everything an OP.GG or Lolalytics fetch has been cached under. Kept
///     identical between the two sources on purpose, so every piece of downstream code (<see cref="BuildSlot" />) never
///     has to know which one a given item came from.
/// </summary>
public sealed record MetaItem(int Id, string Name);
