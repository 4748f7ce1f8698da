using System.Globalization;

namespace SelroTro.Domain.Localization;

/// A language SelroTro can show, and the localization identifiers that loading it needs.
/// Riot serves its game locale as <c>tr_TR</c> while .NET resource lookup works with
/// <c>tr-TR</c>; <see cref="Id"/> keeps Riot's spelling.
public sealed record RiftLanguage(
    string Id,
    string NativeName,
    string ResourceCultureName,
    string FormatterCultureName)
{
    /// Base language codes whose scripts are written right to left.
    private static readonly HashSet<string> RightToLeftBases = new(StringComparer.Ordinal)
    {
        "ar", "he", "fa", "ur", "ps", "sd", "ug", "yi", "dv",
    };

    /// Whether the base language of <see cref="ResourceCultureName"/> is written right to left.
    public bool IsRightToLeft => RightToLeftBases.Contains(BaseOf(ResourceCultureName));

    /// English reads the language-neutral resources; every other language loads its own
    /// satellite.
    public bool UsesNeutralResources => ResourceCultureName == "en";

    /// The language part of a culture name, lower-cased invariantly so that no
    /// culture-sensitive case folding applies.
    internal static string BaseOf(string cultureName)
    {
        // Only the part before the first dash counts, so "ar-Arab-SA" and "ar" both give "ar".
        var dash = cultureName.IndexOf('-');
        // ToLowerInvariant avoids culture-specific casing, for example the Turkish dotless i.
        return (dash < 0 ? cultureName : cultureName[..dash]).ToLowerInvariant();
    }
}

/// Culture lookup that tolerates names the platform does not know.
public static class RiftCultures
{
    public static CultureInfo? TryGet(string name)
    {
        try
        {
            // GetCultureInfo returns a cached, read-only instance and throws for unknown names,
            // which is turned into null here.
            return CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    /// The culture that number and date formatting should follow: the language's own
    /// formatter name when the platform knows it, otherwise a shorter neighbour or the
    /// resource culture, otherwise invariant.
    public static CultureInfo ResolveFormatter(RiftLanguage language)
    {
        foreach (var candidate in FormatterCandidates(language))
            if (TryGet(candidate) is { } culture)
                return culture;
        // Invariant is reached only when no candidate is known to the platform.
        return CultureInfo.InvariantCulture;
    }

    public static IReadOnlyList<string> FormatterCandidates(RiftLanguage language)
    {
        var candidates = new List<string> { language.FormatterCultureName };
        var parts = language.FormatterCultureName.Split('-');
        // Only three-part names of the form language-script-region get shortened; other names go
        // straight to the resource culture.
        if (parts.Length == 3)
        {
            candidates.Add($"{parts[0]}-{parts[2]}"); // ar-Arab-SA → ar-SA
            candidates.Add($"{parts[0]}-{parts[1]}"); // ar-Arab-SA → ar-Arab
        }
        candidates.Add(language.ResourceCultureName);
        // Duplicates are removed while keeping first-seen order, so preference order is preserved,
        // for example when the resource culture equals the formatter name.
        return [.. candidates.Distinct(StringComparer.Ordinal)];
    }

    /// The culture whose resource satellite should be loaded, or invariant when the
    /// platform does not know it.
    public static CultureInfo ResolveResource(RiftLanguage language) =>
        TryGet(language.ResourceCultureName) ?? CultureInfo.InvariantCulture;
}
