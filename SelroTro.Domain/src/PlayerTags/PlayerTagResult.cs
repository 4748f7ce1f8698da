/*
 * A closed result type: the private constructor allows only the nested SummaryResult and
 * UnavailableResult, and Unavailable is one shared instance.
 */
namespace SelroTro.Domain.PlayerTags;

public abstract record PlayerTagResult
{
    private PlayerTagResult() { }

    public sealed record SummaryResult(ChampPoolSummary Summary) : PlayerTagResult;
    public sealed record UnavailableResult : PlayerTagResult;

    public static readonly PlayerTagResult Unavailable = new UnavailableResult();
    public static PlayerTagResult Of(ChampPoolSummary summary) => new SummaryResult(summary);
}
