namespace SelroTro.Domain.Builds;

/// <summary>One weak counter: a named opposing champion and a win rate.</summary>
public sealed record CounterEntry(int ChampionId, string ChampionName, double? WinRate);
