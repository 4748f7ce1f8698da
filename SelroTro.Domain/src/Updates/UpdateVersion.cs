using System.Globalization;
using System.Text.RegularExpressions;

namespace SelroTro.Domain.Updates;

/// <summary>
/// A parsed channel-aware version: MAJOR.MINOR.PATCH, or
/// MAJOR.MINOR.PATCH-label.N for the beta channels.
/// </summary>
public sealed partial class UpdateVersion : IComparable<UpdateVersion>
{
    /// <summary>
    /// At most nine digits, so every core part fits in an int and int.Parse never overflows.
    /// </summary>
    private const string Number = "(?:0|[1-9][0-9]{0,8})";

    // MAJOR.MINOR.PATCH, optional hyphen prerelease of dot-separated
    // identifiers, no build metadata. The numeric core parts carry the
    // no-leading-zero rule; the prerelease part allows a lone "0"/"0abc".
    [GeneratedRegex($@"\A({Number})\.({Number})\.({Number})(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?\z", RegexOptions.CultureInvariant)]
    private static partial Regex Grammar();

    private readonly string[] _prerelease;

    private UpdateVersion(int major, int minor, int patch, string[] prerelease)
    {
            Major = major;
            Minor = minor;
            Patch = patch;
            _prerelease = prerelease;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public IReadOnlyList<string> Prerelease => _prerelease;

    /// <summary>windows-beta.N sequence, or null.</summary>
    public int? WindowsBetaSequence => PrereleaseSequence("windows-beta");
    /// <summary>windows-public-beta.N sequence, or null.</summary>
    public int? WindowsPublicBetaSequence => PrereleaseSequence("windows-public-beta");

    public int? PrereleaseSequence(string label)
    {
            // Only a two-identifier prerelease matches, so "windows-beta.3" gives 3 but
            // "windows-beta.3.1" gives null.
            if (_prerelease.Length != 2 || _prerelease[0] != label) return null;
            var n = _prerelease[1];
            // No leading zeros, headroom under int.MaxValue.
            if (n.Length > 9 || n.Length == 0 || n[0] == '0') return null;
            foreach (var c in n)
                    if (c is < '0' or > '9') return null;
            return int.Parse(n, NumberStyles.None, CultureInfo.InvariantCulture);
    }

    public static bool TryParse(string? text, out UpdateVersion? version)
    {
            version = null;
            // Null, empty and inputs over 128 characters fail before the regex runs.
            if (string.IsNullOrEmpty(text) || text.Length > 128) return false;
            var match = Grammar().Match(text);
            if (!match.Success) return false;
            // A version without a hyphen part gets an empty array, which CompareTo treats as a
            // release.
            var prerelease = match.Groups[4].Success ? match.Groups[4].Value.Split('.') : [];
            // Numeric identifiers may not carry leading zeros (SemVer spec).
            foreach (var id in prerelease)
                    if (id.Length > 1 && id[0] == '0' && IsNumeric(id)) return false;
            // Each group matched Number, so these parses cannot fail or overflow.
            version = new UpdateVersion(
                    int.Parse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture),
                    int.Parse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture),
                    int.Parse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture),
                    prerelease);
            return true;
    }

    public int CompareTo(UpdateVersion? other)
    {
            if (other is null) return 1;
            int c;
            if ((c = Major.CompareTo(other.Major)) != 0) return c;
            if ((c = Minor.CompareTo(other.Minor)) != 0) return c;
            if ((c = Patch.CompareTo(other.Patch)) != 0) return c;
            // A release outranks any prerelease of the same core, so 1.2.0 is greater than
            // 1.2.0-windows-beta.5; two releases compare equal.
            if (_prerelease.Length == 0 || other._prerelease.Length == 0)
                    return other._prerelease.Length.CompareTo(_prerelease.Length);
            var n = Math.Min(_prerelease.Length, other._prerelease.Length);
            for (var i = 0; i < n; i++)
                    if ((c = CompareIdentifier(_prerelease[i], other._prerelease[i])) != 0) return c;
            // When every shared identifier ties, the longer list wins: 1.0.0-a.1 is greater than
            // 1.0.0-a.
            return _prerelease.Length.CompareTo(other._prerelease.Length);
    }

    public override string ToString() => _prerelease.Length == 0
            ? $"{Major}.{Minor}.{Patch}"
            : $"{Major}.{Minor}.{Patch}-{string.Join('.', _prerelease)}";

    // SemVer precedence for two prerelease identifiers: numeric is compared
    // as an unbounded number (equal-length identifiers give the exact
    // order), numeric always precedes alphanumeric, alphanumeric is ASCII
    // order.
    private static int CompareIdentifier(string a, string b)
    {
            var an = IsNumeric(a);
            var bn = IsNumeric(b);
            // Numeric identifiers have no leading zeros here, so the longer one is larger; "10"
            // beats "9" although "9" sorts after "1" as text.
            if (an && bn) return a.Length != b.Length
                    ? a.Length.CompareTo(b.Length)
                    : Math.Sign(string.CompareOrdinal(a, b));
            if (an) return -1;
            if (bn) return 1;
            return Math.Sign(string.CompareOrdinal(a, b));
    }

    private static bool IsNumeric(string id)
    {
            foreach (var c in id)
                    if (c is < '0' or > '9') return false;
            // An empty identifier is not numeric; the grammar never yields one.
            return id.Length > 0;
    }
}
