using SelroTro.Domain.Builds;
using SelroTro.Domain.PublicActions;

namespace LorleNia.Windows.Integration;

// A fetched draft snapshot tagged with the generation and choice token it was requested under.
public sealed record DraftDisplay(DraftSnapshot Snapshot, int Generation, long ChoiceToken, int OpponentChampionId = 0, BuildDataSource? Source = null);

public sealed record ActionMessage(string Title, string Message, bool Success);
