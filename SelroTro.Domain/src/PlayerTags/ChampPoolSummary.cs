/*
 * Summarizes a champion pool by its top pick; for example, 6 of 10 games gives 60 percent and
 * counts as a one-trick.
 */
namespace SelroTro.Domain.PlayerTags;

public sealed record ChampPoolSummary(
    string TopChampion,
    int TopCount,
    int Total)
{
    public int Percent => Total > 0 ? (int)Math.Round((double)TopCount / Total * 100.0) : 0;
    public bool IsOneTrick => Total >= 5 && (double)TopCount / Total >= 0.6;
}
