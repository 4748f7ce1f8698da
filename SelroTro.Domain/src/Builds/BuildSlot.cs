namespace SelroTro.Domain.Builds;

/// <summary>
///     One suggested item, as the overlay displays it — a specific item recommended for a given slot and, where a
///     choice exists, the other items that appeared in the same statistical row.
/// </summary>
public sealed record BuildSlot(
    BuildSlotKind Kind,
    MetaItem Item,
    bool Owned,
    bool IsNext,
    IReadOnlyList<MetaItem> Alternatives);
