using System.Text.RegularExpressions;

namespace SelroTro.Domain.Builds;

/// <summary>
/// Drops sentences from generated advice text that attribute a swallow/eat-type verb to
/// Tahm Kench's W, whenever either the player's or the opponent's champion is Tahm Kench.
/// Text on any other board is returned unchanged; blank input yields null.
///
/// A sentence is dropped ONLY when ALL hold:
///   1. it cites an ability letter (bracketed [X], parenthesized (X) or bare);
///   2. it uses the swallow/devour/eat/ingest/gulp verb family;
///   3. the verb's nearest ability token lies within <see cref="MaxVerbTokenGap"/> chars, is
///      strictly nearer than any other token, and is the relevant Tahm W. Equidistant ties
///      leave the sentence alone.
///
/// "eat" is matched on word boundaries (<c>\beat(s|ing)?\b</c>), so it is not caught inside
/// words such as "beater" or "cheat".
/// </summary>
public static class EditorialSanitizer
{
    // Maximum character distance between a verb and the ability token it is bound to.
    internal const int MaxVerbTokenGap = 30;

    /// <summary>
    /// Group 1 is [X], group 2 is (X), group 3 is a bare letter; the lookarounds keep a bare letter
    /// from matching inside words, numbers or bracket pairs, so "Q" in "QSS" is skipped.
    /// </summary>
    private static readonly Regex AbilityTokenRegex = new(
        "\\[([PQWER])\\]|\\(([PQWER])\\)|(?<![A-Za-z0-9\\[\\(])([PQWER])(?![A-Za-z0-9\\]\\)])",
        RegexOptions.CultureInvariant);
    private static readonly Regex SwallowVerbRegex = new(
        "swallow|devour|\\beat(?:s|ing)?\\b|ingest|gulp",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly record struct AbilityToken(int Start, int End, string Letter, TokenStyle Style);
    private enum TokenStyle { Mine, Opponent, Bare }

    /// <param name="myChampion">The player's champion. null → not Tahm.</param>
    public static string? Sanitize(string? text, string? myChampion, string? opponentChampion)
    {
        var t = NilIfBlank(text);
        if (t is null) { return null; }

        var tahmIsMine = IsTahm(myChampion);
        var tahmIsOpponent = IsTahm(opponentChampion);
        if (!tahmIsMine && !tahmIsOpponent) { return t; } // not a Tahm board — untouched (cheap fast-path)

        var sentences = SplitSentences(t);
        // Each sentence keeps its terminator, so joining the kept ones restores the original
        // spacing and punctuation.
        var kept = sentences.Where(s => !AttributesSwallowToTahmW(s, tahmIsMine, tahmIsOpponent)).ToList();
        // Equal counts mean nothing was dropped, so the original string is returned as is.
        if (kept.Count == sentences.Count) { return t; } // nothing to drop — save the alloc
        // When every sentence is dropped the result is blank and becomes null.
        return NilIfBlank(string.Concat(kept).Trim()!);
    }

    private static string? NilIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static bool IsTahm(string? name) => OpggMetaBuildProvider.OpggChampionKey(name).Replace("_", "", StringComparison.Ordinal) == "TAHMKENCH";

    // Split into sentences while keeping each trailing terminator attached (.!?; and newline).
    private static List<string> SplitSentences(string text)
    {
        var (output, start) = (new List<string>(), 0);
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // A newline right after a carriage return is skipped because the pair ends the same
            // line; a lone carriage return never ends a sentence.
            var isTerminator = ch is '.' or '!' or '?' or ';' || (ch == '\n' && (i == 0 || text[i - 1] != '\r'));
            if (isTerminator)
            {
                output.Add(text.Substring(start, i + 1 - start));
                start = i + 1;
            }
        }

        // Trailing text without a terminator still forms a last sentence.
        if (start < text.Length) { output.Add(text[start..]); }

        return output;
    }

    private static bool AttributesSwallowToTahmW(string sentence, bool tahmIsMine, bool tahmIsOpponent)
    {
        // A bare W counts on either side because the caller only reaches here when at least one
        // champion is Tahm.
        bool IsTahmW(AbilityToken t) => t.Letter == "W" && t.Style switch
        {
            TokenStyle.Mine => tahmIsMine,         // bracketed [W] = the player's W
            TokenStyle.Opponent => tahmIsOpponent, // parenthesized (W) = the opponent's W
            _ => true,                             // bare W = whichever board is Tahm
        };

        // (1) collect ability tokens with their style
        var abilities = new List<AbilityToken>();
        foreach (Match m in AbilityTokenRegex.Matches(sentence))
        {
            if (m.Groups[1].Success) { abilities.Add(new AbilityToken(m.Index, m.Index + m.Length, m.Groups[1].Value, TokenStyle.Mine)); }
            else if (m.Groups[2].Success) { abilities.Add(new AbilityToken(m.Index, m.Index + m.Length, m.Groups[2].Value, TokenStyle.Opponent)); }
            else if (m.Groups[3].Success) { abilities.Add(new AbilityToken(m.Index, m.Index + m.Length, m.Groups[3].Value, TokenStyle.Bare)); }
        }

        if (abilities.Count == 0) { return false; } // no letter cited — not an ability claim

        // (2)/(3) drop only when a swallow verb's nearest ability token is within the gap,
        // strictly nearer than any other token, and a Tahm W.
        foreach (Match v in SwallowVerbRegex.Matches(sentence))
        {
            var (vStart, vEnd) = (v.Index, v.Index + v.Length);
            var ranked = abilities
                .Select(t => (T: t, Gap: t.End <= vStart ? vStart - t.End : Math.Max(t.Start - vEnd, 0)))
                .OrderBy(x => x.Gap)
                .ToList();
            var (nearest, minDist) = ranked[0]; // ranked has >= 1 element (abilities.Count > 0)
            if (minDist > MaxVerbTokenGap) { continue; }
            // A second token at the same gap makes the binding ambiguous, so this verb is skipped
            // instead of guessing; later verbs are still checked.
            if (ranked.Count > 1 && ranked[1].Gap <= minDist) { continue; } // unresolvable — never guess
            if (IsTahmW(nearest)) { return true; }
        }

        return false;
    }
}
