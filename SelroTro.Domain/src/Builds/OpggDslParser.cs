/*
 * Extracts a champion build from text that contains a LolGetChampionAnalysis( call, using regular
 * expressions to find call-shaped pieces such as CoreItems([ids],["names"]). Parse is the only
 * entry point. It returns null unless the marker and a valid, nonempty core item group are found,
 * then gathers starter items, boots, situational slots, the primary rune, a rune page and
 * counters. Item groups pair a bracketed id list with a bracketed list of quoted names by
 * position. The trailing numbers on rune and counter calls are named from a "class Name: fields"
 * line in the same text when one exists, or else from default field lists.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelroTro.Domain.Builds;

/// <summary>
/// Champion analysis grid DSL: items, rune page and counters.
/// </summary>
public sealed class OpggDslParser
{
    public Parsed? Parse(string text)
    {
        if (!text.Contains("LolGetChampionAnalysis(", StringComparison.Ordinal))
            return null;

        // Core items alone decide success: a missing, malformed or empty CoreItems group nulls the
        // whole result, while every other section may be absent.
        var coreFlat = ItemGroup("CoreItems", text);
        if (coreFlat is null || coreFlat.Count == 0)
            return null;

        var bootsFlat  = ItemGroup("Boots", text);
        // Only the first boots entry is kept, and a missing or invalid Boots group gives null.
        var boots      = bootsFlat?.FirstOrDefault();
        var starter    = ItemGroup("StarterItems", text) ?? [];
        var situational = new List<IReadOnlyList<MetaItem>>();
        // Each slot kind gathers all of its occurrences into one list, and empty kinds are
        // dropped, so the position of a slot in SituationalSlots does not identify its kind.
        foreach (var grp in new[] { ItemGroups("FourthItem", text), ItemGroups("FifthItem", text), ItemGroups("LastItem", text) })
        {
            if (grp.Count > 0)
                situational.Add(grp);
        }

        return new Parsed(
            starter,
            boots,
            coreFlat,
            situational,
            PrimaryRune(text),
            RunePage(text),
            Counters(text));
    }

    private static List<MetaItem> ItemGroups(string name, string text)
    {
        // The lookbehind keeps the name from matching inside a longer identifier, so "XBoots(" is
        // not a Boots group. Group 1 holds the ids and group 2 the names, and each stops at the
        // first closing bracket.
        var pattern = @"(?<![A-Za-z0-9_])" + Regex.Escape(name) + @"\(\[([^\]]*)\],\[([^\]]*)\]";
        var result = new List<MetaItem>();
        foreach (Match m in Regex.Matches(text, pattern))
        {
            var names = ParseQuotedList(m.Groups[2].Value);
            var ids   = ParseIDs(m.Groups[1].Value);
            // One malformed occurrence empties the whole slot, discarding items already added from
            // earlier matches.
            if (ids is null || ids.Count != names.Count)
                return [];
            result.AddRange(ids.Zip(names, (id, nm) => new MetaItem(id, nm)));
        }
        return result;
    }

    /// <summary>
    /// Reads only the first occurrence, and unlike ItemGroups it returns null for an empty group.
    /// </summary>
    private static List<MetaItem>? ItemGroup(string name, string text)
    {
        var pattern = @"(?<![A-Za-z0-9_])" + Regex.Escape(name) + @"\(\[([^\]]*)\],\[([^\]]*)\]";
        var m = Regex.Match(text, pattern);
        if (!m.Success) return null;
        var names = ParseQuotedList(m.Groups[2].Value);
        var ids   = ParseIDs(m.Groups[1].Value);
        if (ids is null || ids.Count == 0 || ids.Count != names.Count) return null;
        return ids.Zip(names, (id, nm) => new MetaItem(id, nm)).ToList();
    }

    /// <summary>
    /// Blank input gives an empty list, while any bad token gives null: "3031, 6672" yields [3031,
    /// 6672], but "3031,x" and "3031," both give null.
    /// </summary>
    private static List<int>? ParseIDs(string csv)
    {
        var trimmed = csv.Trim();
        if (trimmed.Length == 0) return [];
        var result  = new List<int>();
        foreach (var tok in trimmed.Split(','))
        {
            if (!int.TryParse(tok.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                return null;
            result.Add(v);
        }
        return result;
    }

    /// <summary>
    /// Text outside the quotes is ignored, so the name count can differ from the id count, which
    /// callers compare.
    /// </summary>
    private static List<string> ParseQuotedList(string s)
        => [.. Regex.Matches(s, @"""([^""]*)""").Select(m => m.Groups[1].Value)];

    private static string? PrimaryRune(string text)
    {
        // Needs only the first quoted argument, so it can succeed where the full RunePage pattern
        // fails.
        var m = Regex.Match(text, @"(?<![A-Za-z0-9_])Runes\(""([^""]*)""");
        if (!m.Success) return null;
        var v = m.Groups[1].Value;
        return v.Length == 0 ? null : v;
    }

    /// <summary>
    /// Field order of a class declaration in the text. Trailing numerics are
    /// mapped by name from here, never by position in the constructor literal,
    /// so a field appended to the class cannot shift values onto the wrong
    /// name. Returns null when the class is absent.
    /// </summary>
    private static List<string>? ClassFields(string name, string text)
    {
        // Multiline mode anchors the match to a single line starting with "class Name:", so "class
        // Runes: a, b" gives ["a", "b"].
        var m = Regex.Match(text, @"(?m)^class " + Regex.Escape(name) + @": *(.+)$");
        return m.Success
            ? m.Groups[1].Value.Split(',').Select(f => f.Trim()).ToList()
            : null;
    }

    private static List<string>? DeclaredTail(string className, string anchor, string text)
    {
        // Fields after the anchor, such as "x, stat_mod_ids, pick_rate, win, play" giving
        // [pick_rate, win, play]. Null when the class or the anchor is missing, so callers can
        // fall back to defaults.
        var all = ClassFields(className, text);
        var i   = all?.IndexOf(anchor) ?? -1;
        return all is not null && i >= 0 ? all.Skip(i + 1).ToList() : null;
    }

    private static Dictionary<string, double> TailValues(
        IReadOnlyList<string> declared, IReadOnlyList<string> tokens)
    {
        var values = new Dictionary<string, double>();
        // A count mismatch yields no values at all rather than pairing numbers with the wrong
        // names. A token that fails to parse leaves only its own name unset.
        if (declared.Count != tokens.Count) return values;
        for (var i = 0; i < declared.Count; i++)
        {
            if (double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                values[declared[i]] = v;
        }
        return values;
    }

    /// <summary>
    /// The captured tail begins with a comma, so empty pieces are dropped: ",0.12,55,100" gives
    /// three tokens and "" gives none.
    /// </summary>
    private static List<string> TailTokens(string csv)
        => csv.Split(',').Where(t => t.Length > 0).ToList();

    /// <summary>
    /// Groups are the keystone, primary ids, primary names, secondary tree, secondary ids,
    /// secondary names, shard ids, and then trailing numbers of digits and dots only. A negative
    /// value makes the whole page fail to match.
    /// </summary>
    private static readonly Regex RunePagePattern = new(
        @"(?<![A-Za-z0-9_])Runes\(""([^""]*)"",\[([^\]]*)\],\[([^\]]*)\],""([^""]*)"",\[([^\]]*)\],\[([^\]]*)\],\[([^\]]*)\]((?:,[0-9.]+)*)\)");

    private static MetaRunePage? RunePage(string text)
    {
        var m = RunePagePattern.Match(text);
        if (!m.Success) return null;

        var primaryKeystone = Group(1);
        var primaryPerks    = Group(2) is { } pp ? ParseIDs(pp) : null;
        var primaryNames    = Group(3) is { } pn ? ParseQuotedList(pn) : null;
        var secondaryTree   = Group(4);
        var secondaryPicks  = Group(5) is { } sp ? ParseIDs(sp) : null;
        var secondaryNames  = Group(6) is { } sn ? ParseQuotedList(sn) : null;
        var shardPicks      = Group(7) is { } shp ? ParseIDs(shp) : null;

        // The page requires four primary perks and names and two secondary picks and names. Shards
        // may number zero, since an empty list is not null.
        if (string.IsNullOrEmpty(primaryKeystone)
            || primaryPerks   is null || primaryPerks.Count   != 4
            || primaryNames   is null || primaryNames.Count   != 4
            || string.IsNullOrEmpty(secondaryTree)
            || secondaryPicks is null || secondaryPicks.Count != 2
            || secondaryNames is null || secondaryNames.Count != 2
            || shardPicks     is null)
            return null;

        // The default order applies when the text declares no Runes class or that class lacks
        // stat_mod_ids.
        var tail = DeclaredTail("Runes", "stat_mod_ids", text)
                   ?? new List<string> { "pick_rate", "win", "play" };
        var values = TailValues(tail, TailTokens((Group(8) ?? "")));

        // Out-of-range or missing values leave the rate unset rather than
        // showing a wrong one.
        double? pickRate = values.TryGetValue("pick_rate", out var pr) && pr > 0 && pr <= 1 ? pr : null;
        double? winRate  = null;
        // With win 55 and play 100 the rate is 0.55. A play count of zero, or a ratio of exactly 0
        // or 1, leaves it unset, while pick rate accepts exactly 1.
        if (values.TryGetValue("win", out var wins) && values.TryGetValue("play", out var play) && play > 0)
        {
            var ratio = wins / play;
            if (ratio is > 0 and < 1) winRate = ratio;
        }

        return new MetaRunePage(
            primaryKeystone,
            primaryPerks,
            primaryNames,
            secondaryTree,
            secondaryPicks,
            secondaryNames,
            shardPicks,
            PickRate: pickRate,
            WinRate: winRate);

        // Returns null for a group that did not take part in the match or for an index past the
        // last group.
        string? Group(int i) => i >= m.Groups.Count || !m.Groups[i].Success ? null : m.Groups[i].Value;
    }

    private static List<CounterEntry> Counters(string text)
    {
        var tail = DeclaredTail("WeakCounter", "champion_name", text)
                   ?? new List<string> { "play", "win", "win_rate" };

        var weak = new List<CounterEntry>();
        // Each weak counter keeps its win_rate only when it lies strictly between 0 and 1. Ids too
        // large for int and empty names are skipped.
        foreach (Match m in Regex.Matches(text, @"(?<![A-Za-z0-9_])WeakCounter\((\d+),""([^""]*)""((?:,[0-9.]+)*)\)"))
        {
            if (!int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) continue;
            var name = m.Groups[2].Value;
            if (name.Length == 0) continue;
            double? w = TailValues(tail, TailTokens(m.Groups[3].Value)).TryGetValue("win_rate", out var wr)
                && wr is > 0 and < 1 ? wr : null;
            weak.Add(new CounterEntry(id, name, w));
        }

        // Strong counters only fill the slots of the 5 that weak ones left open.
        var strong = CounterMatches(
            @"(?<![A-Za-z0-9_])Counter\((\d+),""([^""]*)"",(\d+),(\d+)\)", text,
            (id, name, play, win, _) =>
            {
                // The strong counter's rate is inverted: play 200 and win 80 give 0.6. The fifth
                // argument stays null because this pattern has only four groups.
                double? w = play is { } n && win is { } wv && n > 0
                    ? 1.0 - (double)wv / n : null;
                return new CounterEntry(id, name, w is > 0 and < 1 ? w : null);
            });

        // Weak entries come first, then strong ones whose champion id is not yet present.
        // Duplicates among the weak entries are kept.
        var entries = new List<CounterEntry>(weak);
        var seen    = new HashSet<int>(weak.Select(c => c.ChampionId));
        foreach (var c in strong)
        {
            if (seen.Add(c.ChampionId)) entries.Add(c);
        }
        return entries.Take(5).ToList();
    }

    /// <summary>
    /// Skips matches with a bad id or an empty name, and passes groups 3 to 5 as null when they are
    /// absent or fail to parse.
    /// </summary>
    private static List<CounterEntry> CounterMatches(
        string pattern, string text,
        Func<int, string, int?, int?, double?, CounterEntry> build)
    {
        var result = new List<CounterEntry>();
        foreach (Match m in Regex.Matches(text, pattern))
        {
            if (!int.TryParse(Group(1)!, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) continue;
            var name = Group(2);
            if (name is not { Length: > 0 }) continue;
            int? a = Group(3) is { } s3 && int.TryParse(s3, NumberStyles.Integer, CultureInfo.InvariantCulture, out var va) ? va : null;
            int? b = Group(4) is { } s4 && int.TryParse(s4, NumberStyles.Integer, CultureInfo.InvariantCulture, out var vb) ? vb : null;
            double? c = Group(5) is { } s5 && double.TryParse(s5, NumberStyles.Float, CultureInfo.InvariantCulture, out var vc) ? vc : null;
            result.Add(build(id, name, a, b, c));

            string? Group(int i) => i >= m.Groups.Count || !m.Groups[i].Success ? null : m.Groups[i].Value;
        }
        return result;
    }

    /// <summary>
    /// WeakCounters holds the merged list of up to five weak and strong counters.
    /// </summary>
    public sealed record Parsed(
        IReadOnlyList<MetaItem> StarterItems,
        MetaItem? Boots,
        IReadOnlyList<MetaItem> CoreItems,
        IReadOnlyList<IReadOnlyList<MetaItem>> SituationalSlots,
        string? PrimaryRune,
        MetaRunePage? RunePage,
        IReadOnlyList<CounterEntry> WeakCounters);
}
