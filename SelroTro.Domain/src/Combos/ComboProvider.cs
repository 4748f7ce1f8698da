using System.Text.RegularExpressions;

namespace SelroTro.Domain.Combos;

/// <summary>
/// Detects rising edges — the polls where a key transitions from not-pressed to pressed.
/// </summary>
public sealed class ComboEdgeDetector
{
    private readonly bool[] _prev;

    /// <param name="count">Number of keys to track.</param>
    public ComboEdgeDetector(int count) { _prev = new bool[count]; }

    /// <summary>Sample indices that went down this poll, in ascending order.</summary>
    public List<int> FiredEdges(IReadOnlyList<bool> down)
    {
        var fired = new List<int>();
        // Keys past the tracked count are ignored, and a shorter input leaves the higher previous
        // states untouched.
        int n = Math.Min(down.Count, _prev.Length);
        for (int i = 0; i < n; i++)
        {
            // On the first poll every pressed key fires, because all previous states start as
            // false.
            if (down[i] && !_prev[i]) fired.Add(i);
            // The stored state updates on every tracked index, so a held key fires only once.
            _prev[i] = down[i];
        }
        return fired;
    }
}

/// <summary>One champion combo: its notes, optionally with a video.</summary>
public sealed record ChampionCombo(string Name, string? VideoUrl);

/// <summary>
/// Reads combos from op.gg champion pages, whose inline script carries them as
/// <c>SkillCombo("&lt;notes&gt;", "&lt;video-url-or-null&gt;")</c>.
/// </summary>
public sealed class OpggComboProvider : IComboProvider
{
    private readonly Func<string, string, string, Task<string?>> _fetchText;

    /// <param name="fetchText">(gameMode, championKey, position) → page HTML, null on failure. Default returns null.</param>
    public OpggComboProvider(Func<string, string, string, Task<string?>>? fetchText = null)
    {
        // With no fetcher, every lookup returns null, the same as a failed fetch.
        _fetchText = fetchText ?? ((_, _, _) => Task.FromResult<string?>(null));
    }

    public async Task<IReadOnlyList<ChampionCombo>?> FetchCombosAsync(string championDisplayName, Builds.MetaQuery query)
    {
        var key = Builds.OpggMetaBuildProvider.OpggChampionKey(championDisplayName);
        // An empty key means the display name could not be mapped, so nothing is fetched.
        if (key.Length == 0) return null;
        // A Summoner's Rift query with an unknown role has no position to request, so it returns
        // null.
        if (query is Builds.MetaQuery.SummonersRiftQuery s && s.Role == ChampSelect.MetaRole.Unknown) return null;
        var text = await _fetchText(query.OpggGameMode, key, query.OpggPosition).ConfigureAwait(false);
        return text == null ? null : Parse(text);
    }

    /// <summary>
    /// Combos with non-empty notes, possibly none; null when the response shape is wrong
    /// (no 'LolGetChampionAnalysis(' — the op.gg HTML-shape tripwire).
    /// </summary>
    public static IReadOnlyList<ChampionCombo>? Parse(string text)
    {
        // Without this marker the page shape is unexpected. It returns null, which differs from an
        // empty list meaning the page simply has no combos.
        if (!text.Contains("LolGetChampionAnalysis(", StringComparison.Ordinal)) return null;
        var combos = new List<ChampionCombo>();
        // Captures contain no quote characters, so a note holding an escaped quote will not match
        // and is skipped.
        var pattern = new Regex("SkillCombo\\(\"([^\"]*)\"\\s*,\\s*(?:\"([^\"]*)\"|null)\\)");
        foreach (Match m in pattern.Matches(text))
        {
            var notes = m.Groups[1].Value;
            if (notes.Length == 0) continue;
            // Group 2 fails when the literal null was matched.
            var video = m.Groups[2].Success ? m.Groups[2].Value : null;
            // An empty video string is treated the same as null.
            combos.Add(new ChampionCombo(notes, string.IsNullOrEmpty(video) ? null : video));
        }
        return combos;
    }
}
