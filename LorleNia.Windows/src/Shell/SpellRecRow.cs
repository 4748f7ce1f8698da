namespace LorleNia.Windows.Shell;

/// <summary>One enemy + spell list.</summary>
public sealed record SpellRecRow(
    string EnemyName,
    string SpellsLabel,
    string SourceLabel = "");
