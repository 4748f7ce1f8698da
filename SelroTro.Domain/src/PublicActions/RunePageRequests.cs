/*
 * Holds the values used when applying a recommended rune page. A preview resolves to one of four
 * outcomes, and a recommendation copied from a meta page can check its own shape. The rest covers
 * a pending creation's token and baseline ids, a raw request and reply pair, and an exception that
 * carries a refusal reason.
 */
namespace SelroTro.Domain.PublicActions;

using SelroTro.Domain.Builds;

public abstract record RuneApplyPreview {
    /// <summary>
    /// The private constructor makes the nested records the only possible cases, so a switch over a
    /// preview can cover every outcome.
    /// </summary>
    private RuneApplyPreview() {
    }

    public sealed record Create(RuneApplyTicket Ticket) : RuneApplyPreview;
    public sealed record Update(RuneApplyTicket Ticket) : RuneApplyPreview
    {
        public bool RequiresConfirmation => true;
    }
    public sealed record Refused(RuneRefusalReason Reason) : RuneApplyPreview;
    public sealed record Failed(RuneApplyFailure Failure) : RuneApplyPreview;
}

public sealed record RuneRecommendation(
    IReadOnlyList<int> PrimaryRuneIds,
    IReadOnlyList<int> SecondaryRuneIds,
    IReadOnlyList<int> StatModIds) {
    public static RuneRecommendation From(MetaRunePage page) => new(
        page.PrimaryRuneIds, page.SecondaryRuneIds, page.StatModIds);

    internal IReadOnlyList<int> AllIds => PrimaryRuneIds.Concat(SecondaryRuneIds).Concat(StatModIds).ToList();

    internal bool HasValidShape() {
        // A valid page has exactly 4 primary, 2 secondary and 3 stat-mod ids.
        if (PrimaryRuneIds.Count != 4 || SecondaryRuneIds.Count != 2 || StatModIds.Count != 3) {
            return false;
        }
        // Every id must be positive, so a zero anywhere rejects the page.
        if (!AllIds.All(static i => i > 0)) { return false; }
        // Stat mods are left out of the duplicate check, so they may repeat, while all six rune
        // ids must differ.
        var allPositions = PrimaryRuneIds.Concat(SecondaryRuneIds).ToList();
        return allPositions.Distinct().Count() == allPositions.Count;
    }
}

public sealed record RunePendingCreation(string Token, IReadOnlyList<int> BaselineIds);

public sealed record RuneLcuRequest(string Method, string Path, string JsonBody);

public readonly record struct RuneLcuReply(int Status, string Body);

/// <summary>
/// Carries the refusal reason when a change is stopped before any request is sent.
/// </summary>
public sealed class RuneLcuMutationRefusedException : Exception {
    public RuneLcuMutationRefusedException(RuneRefusalReason reason)
        : base("The rune transport refused the change before sending it.") {
        Reason = reason;
    }

    public RuneRefusalReason Reason { get; }
}
