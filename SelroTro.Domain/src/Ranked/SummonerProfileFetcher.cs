using System.Globalization;
using System.Text.RegularExpressions;

namespace SelroTro.Domain.Ranked;

/// <summary>
/// Fetches an enrolled summoner's ranked snapshot from their public op.gg
/// `summoner-profile` page. op.gg exposes no rank API; the per-queue stats
/// embed in the page as `LeagueStat("SOLORANKED",{wins|null},{losses|null},
/// TierInfo({tier|null},{division|null},{lp|null}))`. The fetch is an
/// injected delegate for testability; with none supplied every fetch
/// yields no text and so Unavailable.
/// </summary>
public sealed class SummonerProfileFetcher
{
    /// <summary>
    /// Group 3 matches only when the tier is a quoted uppercase word, so a literal null tier leaves
    /// it unsuccessful. Groups 1, 2, 4 and 5 may capture the text "null", which fails to parse as a
    /// number.
    /// </summary>
    private static readonly Regex SoloRankedPattern = new(
        @"LeagueStat\(""SOLORANKED"",([0-9]+|null),([0-9]+|null),TierInfo\((?:""([A-Z]+)""|null),([0-9]+|null),([0-9]+|null)\)\)",
        RegexOptions.Compiled);

    private readonly Func<string, string, string, Task<string?>> _fetchProfileText;

    public SummonerProfileFetcher(
        Func<string, string, string, Task<string?>>? fetchProfileText = null)
    {
        // Without a delegate every fetch resolves to null text, so the result is always
        // Unavailable.
        _fetchProfileText = fetchProfileText
            ?? ((_, _, _) => Task.FromResult<string?>(null));
    }

    /// <summary>
    /// Ranked snapshot for one enrolled summoner, or Unavailable when the
    /// name, tag or region is missing, the fetch yields no text, or the
    /// page carries no profile data — unknown is never claimed as unranked.
    /// </summary>
    public async Task<RankFetchResult> FetchSoloRankAsync(
        string gameName, string tagLine, string region)
    {
        if (string.IsNullOrEmpty(gameName)
            || string.IsNullOrEmpty(tagLine)
            || string.IsNullOrEmpty(region))
        {
            return RankFetchResult.Unavailable;
        }

        string? text = await _fetchProfileText(gameName, tagLine, region).ConfigureAwait(false);
        return text is null ? RankFetchResult.Unavailable : Parse(text);
    }

    /// <summary>
    /// Parse an op.gg summoner-profile page body. Pure; exposed for tests.
    /// Page shapes:
    /// <list type="bullet">
    /// <item>No `LolGetSummonerProfile(` anywhere: Unavailable.</item>
    /// <item>Profile present, solo stat absent: Unranked.</item>
    /// <item>Solo stat present with a null tier: Unranked.</item>
    /// <item>Solo stat present with a tier: Ranked.</item>
    /// </list>
    /// </summary>
    public static RankFetchResult Parse(string text)
    {
        // Unsuccessful groups, the text "null" and digit runs too large for an int all give null;
        // NumberStyles.None rejects signs and whitespace.
        static int? Int(Group g) =>
            g.Success && int.TryParse(g.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int v)
                ? v
                : null;

        // Without the profile marker, the page may be an error or a changed layout, so absence of
        // the stat means nothing here.
        if (!text.Contains("LolGetSummonerProfile(", StringComparison.Ordinal))
            return RankFetchResult.Unavailable; // no usable data — do not claim unranked

        Match match = SoloRankedPattern.Match(text);
        // Only the first solo stat on the page is used.
        if (!match.Success)
            return RankFetchResult.Unranked; // stat absent — confirmed unranked

        Group tierGroup = match.Groups[3];
        if (!tierGroup.Success)
            return RankFetchResult.Unranked; // solo stat present but the tier is null

        var snapshot = new SummonerRankSnapshot(
            Tier: tierGroup.Value,
            Division: Int(match.Groups[4]),
            Lp: Int(match.Groups[5]),
            Wins: Int(match.Groups[1]) ?? 0,
            Losses: Int(match.Groups[2]) ?? 0);
        return RankFetchResult.Ranked(snapshot);
    }
}
