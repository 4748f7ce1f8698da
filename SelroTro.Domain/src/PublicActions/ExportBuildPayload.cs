namespace SelroTro.Domain.PublicActions;

using SelroTro.Domain.Builds;

/// <summary>
/// The build a draft action applies or exports: the rune page and the starter, core and boots
/// item ids as shown on screen. <see cref="CandidateId"/> names a candidate page rather than a
/// recommended build; such a payload is never exported. Equality compares the id lists by value,
/// so a payload rebuilt from the same build equals the earlier one.
/// </summary>
public sealed record ExportBuildPayload(
    string? RunePageId,
    IReadOnlyList<int> StarterItemIds,
    IReadOnlyList<int> CoreItemIds,
    int? BootsItemId,
    RuneRecommendation? RunePage,
    string? CandidateId = null)
{
    public bool Equals(ExportBuildPayload? other) =>
        other is not null &&
        RunePageId == other.RunePageId &&
        BootsItemId == other.BootsItemId &&
        CandidateId == other.CandidateId &&
        StarterItemIds.SequenceEqual(other.StarterItemIds) &&
        CoreItemIds.SequenceEqual(other.CoreItemIds) &&
        (RunePage is null ? other.RunePage is null : other.RunePage is not null && RunePage.AllIds.SequenceEqual(other.RunePage.AllIds));

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(RunePageId);
        hash.Add(BootsItemId);
        hash.Add(CandidateId);
        foreach (var id in StarterItemIds) hash.Add(id);
        foreach (var id in CoreItemIds) hash.Add(id);
        return hash.ToHashCode();
    }
}
