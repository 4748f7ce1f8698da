using System.Text.RegularExpressions;
using SelroTro.Domain.Builds;

namespace SelroTro.Domain.Workspace;

/// <summary>One Community Dragon page perk — already Strip()-ed, ready to render.</summary>
public sealed record RuneInfo(
    int Id,
    string Name,
    string Icon,
    string ShortDesc,
    string LongDesc);

/// <summary>
/// One rune tree with its slots in CD <c>slots[]</c> order — slot 0 is the keystone row,
/// every page picks one rune from each slot.
/// </summary>
public sealed record RuneTree(
    int Id,
    string Name,
    string Icon,
    IReadOnlyList<IReadOnlyList<RuneInfo>> Slots);

/// <summary>
/// Community Dragon perk metadata, as far as the workspace shows it: name, icon and both
/// descriptions. One catalog instance serves every rendered form, mirroring
/// <see cref="ChampionCatalog"/>.
/// </summary>
public sealed class RuneCatalog
{
    public RuneCatalog(
        IReadOnlyDictionary<int, RuneInfo> byId,
        IReadOnlyList<RuneTree> trees,
        string patch)
    {
        ById = byId;
        Trees = trees;
        Patch = patch;
    }

    public IReadOnlyDictionary<int, RuneInfo> ById { get; }

    /// <summary>Trees in the order Community Dragon lists them.</summary>
    public IReadOnlyList<RuneTree> Trees { get; }

    /// <summary>The patch id this catalog was decoded from, e.g. <c>16.2.1</c>.</summary>
    public string Patch { get; }

    /// <summary>
    /// Empty means no runes by id, regardless of Trees.
    /// </summary>
    public bool IsEmpty => ById.Count == 0;

    /// <summary>The page's runes in input order; ids missing from the catalog are skipped.</summary>
    public IReadOnlyList<RuneInfo> Runes(IEnumerable<int> ids) =>
        ids.Select(id => ById.TryGetValue(id, out var r) ? r : null)
            .Where(r => r != null)
            .Select(r => r!)
            .ToList();

    /// <summary>The tree a rune id belongs to.</summary>
    public RuneTree? TreeOf(int runeId) =>
        Trees.FirstOrDefault(t => t.Slots.Any(s => s.Any(r => r.Id == runeId)));

    /// <summary>
    /// Community Dragon's descriptions are HTML — <c>&lt;br&gt;</c> line breaks and
    /// <c>&lt;font&gt;</c> coloring — while the rest of the workspace is plain text.
    /// Breaks become spaces, every other tag is dropped, entities decoded; flattening the
    /// break would fuse sentences ("…Burst damage.After dashing…").
    /// </summary>
    public static string Strip(string html)
    {
        // Breaks become spaces before tags are stripped, otherwise the break tag would vanish and
        // join sentences.
        var noBreaks = html.Replace("<br>", " ", StringComparison.OrdinalIgnoreCase);
        // Tags are removed before entities are decoded, so an encoded "&lt;b&gt;" survives as
        // literal text instead of being stripped.
        var noTags = Regex.Replace(noBreaks, "<[^>]+>", "");
        var plain = noTags
            .Replace("&nbsp;", " ")
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("&quot;", "\"")
            .Replace("&#39;", "'")
            .Replace("&amp;", "&");
        // Collapses runs left by removed tags and breaks, e.g. "a <br> <br> b" becomes "a b".
        return Regex.Replace(plain, @"\s+", " ").Trim();
    }

    /// <summary>An empty catalog: no trees and no runes.</summary>
    public static readonly RuneCatalog Empty = new(
        new Dictionary<int, RuneInfo>(),
        Array.Empty<RuneTree>(),
        "");
}
