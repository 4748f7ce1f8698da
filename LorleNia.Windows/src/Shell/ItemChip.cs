namespace LorleNia.Windows.Shell;

/// <summary>One item worth showing.</summary>
public sealed record ItemChip(int ItemId, string Name, string? IconUrl, string Badge, bool IsNext, bool IsOwned);
