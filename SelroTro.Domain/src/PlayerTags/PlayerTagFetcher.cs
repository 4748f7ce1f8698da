/*
 * Gets a player's recent match-list text through an injected delegate, then counts champion names
 * from each Participant("...") entry to find the most-played one. FetchChampPoolAsync checks its
 * inputs, clamps the requested match count and passes any returned text to Parse, which can also
 * be called on its own. A missing argument, null text, a missing list marker or zero participants
 * all yield PlayerTagResult.Unavailable.
 */
namespace SelroTro.Domain.PlayerTags;

using System.Text.RegularExpressions;

public sealed class PlayerTagFetcher
{
    private static readonly Regex ParticipantPattern = new(
        "Participant\\(\"([^\"]+)\"",
        RegexOptions.Compiled);

    private readonly Func<string, string, string, int, Task<string?>> _fetchMatchListText;

    public PlayerTagFetcher(
        Func<string, string, string, int, Task<string?>>? fetchMatchListText = null)
    {
        // Without a delegate, every fetch returns null and so ends as Unavailable.
        _fetchMatchListText = fetchMatchListText ?? ((_, _, _, _) => Task.FromResult<string?>(null));
    }

    public async Task<PlayerTagResult> FetchChampPoolAsync(
        string gameName,
        string tagLine,
        string region,
        int limit = 10)
    {
        if (string.IsNullOrEmpty(gameName) || string.IsNullOrEmpty(tagLine) || string.IsNullOrEmpty(region))
            return PlayerTagResult.Unavailable;

        // The count is clamped to 5..20, so a limit of 3 becomes 5 and a limit of 50 becomes 20.
        var count = Math.Max(5, Math.Min(20, limit));
        var text = await _fetchMatchListText(gameName, tagLine, region, count).ConfigureAwait(false);
        return text is null ? PlayerTagResult.Unavailable : Parse(text);
    }

    public static PlayerTagResult Parse(string text)
    {
        // Text without this marker is not treated as a match list, even if it holds Participant
        // entries.
        if (!text.Contains("LolListSummonerMatches(", StringComparison.Ordinal))
            return PlayerTagResult.Unavailable;

        var counts = new Dictionary<string, int>();
        var order = new List<string>();

        foreach (Match match in ParticipantPattern.Matches(text))
        {
            var name = match.Groups[1].Value;
            // The order list records first appearance, which the tie-break below relies on.
            if (!counts.ContainsKey(name)) order.Add(name);
            counts[name] = counts.GetValueOrDefault(name) + 1;
        }

        var total = counts.Values.Sum();
        if (total == 0) return PlayerTagResult.Unavailable;

        var top = order[0];
        // Only a strictly greater count replaces top, so on a tie the champion seen first wins;
        // counts of 3 and 3 keep the earlier name.
        foreach (var name in order)
            if (counts[name] > counts[top]) top = name;

        return PlayerTagResult.Of(new ChampPoolSummary(top, counts[top], total));
    }
}
