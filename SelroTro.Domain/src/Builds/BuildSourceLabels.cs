/*
 * Turns build, rune, matchup and spell advice into short UI captions that name the data source
 * (Blitz or op.gg) and its caveats. Most methods branch on BuildDataSource.Blitz versus any other
 * source. The methods returning nullable strings give null when no caption applies.
 */
namespace SelroTro.Domain.Builds;

public static class BuildSourceLabels
{
    /// <summary>
    /// Gives a caption only when the advice result is a BuildCase; null advice or any other result
    /// gives null.
    /// </summary>
    public static string? ChampSelectBuildPill(MetaBuildAdvice? advice) =>
        advice?.Result is MetaBuildResult.BuildCase ? ChampSelectBuildCaption(advice) : null;

    public static string ChampSelectBuildCaption(MetaBuildAdvice advice) =>
        advice.Source == BuildDataSource.Blitz
            ? $"Blitz popular · {advice.ScopeLabel} · not enemy-specific"
            : "op.gg popular · not enemy-specific";

    public static string PopularPanelCaption(MetaBuildAdvice advice) =>
        advice.Source == BuildDataSource.Blitz
            ? $"Blitz popular · {advice.ScopeLabel}"
            : "op.gg popular · unverified";

    public const string CountersCaption = "op.gg all ranks · WR vs your pick";
    public const string ConstructedRuneCaption = "runes constructed from popular picks · not one observed page";
    public const string LateItemsOmittedCaption = "later items not shown · Blitz gives no reliable order past the core";

    public static string? RuneCaption(MetaRunePage? page) =>
        page is { Constructed: true } ? ConstructedRuneCaption : null;

    public static string? LateItemsCaption(MetaBuild build) =>
        build.LateItemsOmitted ? LateItemsOmittedCaption : null;

    /// <summary>
    /// Pairs with LateItemsOmittedCaption: when later items are hidden, only the core counts as
    /// complete.
    /// </summary>
    public static string CompletionLabel(MetaBuild build) =>
        build.LateItemsOmitted ? "core complete ✓" : "build complete ✓";

    public static string? CountersStatusLine(MetaBuildAdvice advice) =>
        advice.CountersStatus == SectionStatus.Failed ? "op.gg counters unavailable · retrying" : null;

    public static string MatchupBuildCaption(MatchupAdvice advice) =>
        advice.Source == BuildDataSource.Blitz
            ? $"Blitz matchup · {advice.ScopeLabel}"
            : "op.gg matchup · all ranks · unverified";

    /// <summary>
    /// Only Blitz matchups get an editorial caption; non-Blitz sources and unlisted statuses give
    /// null.
    /// </summary>
    public static string? EditorialCaption(MatchupAdvice advice) => advice.Source != BuildDataSource.Blitz
        ? null
        : advice.EditorialStatus switch
        {
            SectionStatus.Usable => "verdict & tip: op.gg · all ranks · unverified",
            SectionStatus.NoCoverage => "no op.gg verdict or tip for this pair",
            SectionStatus.Failed => "op.gg verdict & tip unavailable · retrying",
            _ => null
        };

    /// <summary>
    /// Gives "Blitz" or "op.gg" only when every spell shares one non-null source. A null or empty
    /// list, a null first source, or mixed sources give "", e.g. [Blitz, op.gg] gives "".
    /// </summary>
    public static string SpellSourceLabel(IReadOnlyList<ChampSelect.SpellRec>? spells)
    {
        if (spells is not { Count: > 0 }) return "";
        var first = spells[0].Source;
        if (first is not { } source || spells.Any(s => s.Source != first)) return "";
        return source == BuildDataSource.Blitz ? "Blitz" : "op.gg";
    }
}
