// Stand-in for the NetSparkleUpdater package (not served by any registry here): the appcast
// reading and filtering that LorleNia.Windows' Updates/ code configures.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.AppCastHandlers;

/// <summary>A version as "major.minor.patch[-prerelease]": numeric core, then a version without a
/// prerelease ranks above one with it, then the dot-separated prerelease parts (numeric ones as numbers).</summary>
public sealed class SemVerLike : IComparable<SemVerLike>
{
    private SemVerLike(string text, long[] core, string[] prerelease)
    {
        Text = text;
        _core = core;
        _prerelease = prerelease;
    }

    private readonly long[] _core;
    private readonly string[] _prerelease;

    public string Text { get; }

    /// <summary>Null when the text is not of that shape.</summary>
    public static SemVerLike? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var body = text.Trim().Split('+')[0];
        var dash = body.IndexOf('-');
        var corePart = dash < 0 ? body : body[..dash];
        var pre = dash < 0 ? [] : body[(dash + 1)..].Split('.');
        var parts = corePart.Split('.');
        var core = new long[3];
        if (parts.Length is < 1 or > 3) return null;
        for (var i = 0; i < parts.Length; i++)
            if (!long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out core[i])) return null;
        return new SemVerLike(text, core, pre);
    }

    public int CompareTo(SemVerLike? other)
    {
        if (other is null) return 1;
        for (var i = 0; i < 3; i++)
            if (_core[i] != other._core[i]) return _core[i].CompareTo(other._core[i]);
        if (_prerelease.Length == 0 || other._prerelease.Length == 0)
            return other._prerelease.Length.CompareTo(_prerelease.Length);
        for (var i = 0; i < Math.Min(_prerelease.Length, other._prerelease.Length); i++)
        {
            var a = _prerelease[i];
            var b = other._prerelease[i];
            var c = long.TryParse(a, out var na) && long.TryParse(b, out var nb)
                ? na.CompareTo(nb)
                : string.CompareOrdinal(a, b);
            if (c != 0) return c;
        }
        return _prerelease.Length.CompareTo(other._prerelease.Length);
    }

    public override string ToString() => Text;
}

/// <summary>Reads appcast items out of the feed text and passes them through <see cref="AppCastFilter"/>.
///
/// The feed is RSS 2.0 with the Sparkle namespace; each <c>item</c> holds <c>title</c>,
/// <c>sparkle:channel</c>, an optional <c>sparkle:criticalUpdate</c>, and one <c>enclosure</c> with the
/// attributes <c>url</c>, <c>length</c>, <c>sparkle:version</c>, <c>sparkle:os</c> and <c>sparkle:signature</c>.</summary>
public class AppCastHelper
{
    public const string SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    /// <summary>When set, decides which items are offered; otherwise every item newer than the installed
    /// version is.</summary>
    public IAppCastFilter? AppCastFilter { get; set; }

    /// <summary>The items of the feed, in feed order; null when the text is not such a feed.</summary>
    public virtual List<AppCastItem>? ParseItems(string appcast)
    {
        XDocument document;
        try
        {
            // DTDs are refused (the reader's default), so the feed cannot pull in anything else.
            document = XDocument.Parse(appcast);
        }
        catch (XmlException)
        {
            return null;
        }
        if (document.Root?.Name.LocalName != "rss") return null;

        XNamespace sparkle = SparkleNamespace;
        var items = new List<AppCastItem>();
        foreach (var element in document.Root.Elements("channel").Elements("item"))
        {
            var enclosure = element.Element("enclosure");
            long.TryParse((string?)enclosure?.Attribute("length"), NumberStyles.None, CultureInfo.InvariantCulture, out var length);
            items.Add(new AppCastItem
            {
                Title = (string?)element.Element("title"),
                Channel = (string?)element.Element(sparkle + "channel"),
                IsCriticalUpdate = element.Element(sparkle + "criticalUpdate") is not null,
                DownloadLink = (string?)enclosure?.Attribute("url"),
                UpdateSize = length,
                Version = (string?)enclosure?.Attribute(sparkle + "version"),
                OperatingSystem = (string?)enclosure?.Attribute(sparkle + "os"),
                DownloadSignature = (string?)enclosure?.Attribute(sparkle + "signature"),
            });
        }
        return items;
    }

    /// <summary>The items that may be offered for <paramref name="installedVersion"/>, leaving out the
    /// skipped version unless <paramref name="ignoreSkippedVersions"/>.</summary>
    public virtual List<AppCastItem> FilterItems(IEnumerable<AppCastItem> items, string? installedVersion,
        string? skippedVersion, bool ignoreSkippedVersions)
    {
        var installed = SemVerLike.Parse(installedVersion) ?? SemVerLike.Parse("0.0.0")!;
        IEnumerable<AppCastItem> kept = AppCastFilter is { } filter
            ? filter.GetFilteredAppCastItems(installed, items)
            : items.Where(item => SemVerLike.Parse(item.Version) is { } v && v.CompareTo(installed) > 0);
        if (!ignoreSkippedVersions && !string.IsNullOrEmpty(skippedVersion))
            kept = kept.Where(item => !string.Equals(item.Version, skippedVersion, StringComparison.Ordinal));
        return kept.ToList();
    }
}
