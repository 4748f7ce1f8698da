/*
 * Maps a language request onto the fixed table of supported languages. Resolve takes the
 * environment override first, where "system" means using the preferred cultures. It then takes the
 * stored selection, and otherwise ResolveSystem walks the preferred culture names in order. Each
 * preference is parsed into language, script and region and matched with special rules for
 * English, Spanish, Chinese and Portuguese. Any other language goes to the table entry whose
 * resource culture is that bare language. Identifiers are normalized to a lowercase_UPPER form
 * before comparison, and the first table entry is the final fallback.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Resources;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace SelroTro.Domain.Localization;

/// <summary>
///     Every selectable language. The first entry is the default.
/// </summary>
internal static class RiftLanguageTable
{
    /// <summary>
    /// Order matters: index 0 is the fallback for every failed resolution, and both Find and the
    /// generic match in Match return the first qualifying entry in this order.
    /// </summary>
    internal static readonly RiftLanguage[] All =
    [
        new("en_US", "English (United States)", "en", "en-US"), new("en_GB", "English (United Kingdom)", "en", "en-GB"),
        new("en_AU", "English (Australia)", "en", "en-AU"), new("en_PH", "English (Philippines)", "en", "en-PH"),
        new("en_SG", "English (Singapore)", "en", "en-SG"), new("ar_AE", "العربية", "ar", "ar-AE"),
        new("cs_CZ", "Čeština", "cs", "cs-CZ"), new("de_DE", "Deutsch", "de", "de-DE"), new("el_GR", "Ελληνικά", "el", "el-GR"),
        new("es_ES", "Español (España)", "es", "es-ES"), new("es_MX", "Español (México)", "es-419", "es-MX"),
        new("es_AR", "Español (Argentina)", "es-419", "es-AR"), new("fr_FR", "Français", "fr", "fr-FR"),
        new("hu_HU", "Magyar", "hu", "hu-HU"), new("id_ID", "Bahasa Indonesia", "id", "id-ID"), new("it_IT", "Italiano", "it", "it-IT"),
        new("ja_JP", "日本語", "ja", "ja-JP"), new("ko_KR", "한국어", "ko", "ko-KR"), new("pl_PL", "Polski", "pl", "pl-PL"),
        new("pt_BR", "Português (Brasil)", "pt-BR", "pt-BR"), new("ro_RO", "Română", "ro", "ro-RO"),
        new("ru_RU", "Русский", "ru", "ru-RU"), new("th_TH", "ไทย", "th", "th-TH"), new("tr_TR", "Türkçe", "tr", "tr-TR"),
        new("vi_VN", "Tiếng Việt", "vi", "vi-VN"), new("zh_CN", "简体中文 (中国大陆)", "zh-Hans", "zh-Hans-CN"),
        new("zh_MY", "简体中文 (马来西亚)", "zh-Hans", "zh-Hans-MY"), new("zh_TW", "繁體中文 (台灣)", "zh-Hant", "zh-Hant-TW")
    ];
}

/// <summary>
///     Resolves a stored selection, an environment override or the system's preferred cultures to
///     one of the supported languages. <c>system</c> asks for the system's preferences.
/// </summary>
public static class RiftLanguageResolver
{
    /// <summary>
    /// Compared after NormalizeRiotIdentifier, which lowercases a value with no separator, so "
    /// System " also matches.
    /// </summary>
    public const string SystemIdentifier = "system";

    public const string EnvironmentKey = "RIFT_LANGUAGE";

    public static RiftLanguage DefaultLanguage => RiftLanguageTable.All[0];

    /// <summary>
    /// Only an exact Id match counts after normalization: "en-gb" becomes "en_GB" and is found,
    /// while a bare "en" matches no Id and yields null.
    /// </summary>
    public static RiftLanguage? Find(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        var normalized = NormalizeRiotIdentifier(id);
        foreach (var language in RiftLanguageTable.All)
        {
            if (language.Id == normalized)
            {
                return language;
            }
        }

        return null;
    }

    public static RiftLanguage Resolve(
        IReadOnlyList<string> preferred,
        string? selection = null,
        string? environmentOverride = null)
    {
        // A blank override is ignored entirely, and one that names no supported language also
        // falls through to the selection.
        if (!string.IsNullOrWhiteSpace(environmentOverride))
        {
            var normalized = NormalizeRiotIdentifier(environmentOverride);
            if (normalized == SystemIdentifier)
            {
                return ResolveSystem(preferred);
            }

            if (Find(normalized) is { } forced)
            {
                return forced;
            }
        }

        // A selection of "system", blank or unknown, gets null from Find because no Id equals it,
        // so it ends in ResolveSystem.
        return Find(selection) ?? ResolveSystem(preferred);
    }

    /// <summary>
    /// Tolerates a null list; the first preference that Match can map wins, later ones are not
    /// examined, and unmatched ones are skipped.
    /// </summary>
    public static RiftLanguage ResolveSystem(IReadOnlyList<string> preferred)
    {
        if (preferred is not null)
        {
            foreach (var candidate in preferred)
            {
                if (Match(ParsedPreference.Parse(candidate)) is { } matched)
                {
                    return matched;
                }
            }
        }

        return DefaultLanguage;
    }

    private static RiftLanguage? Match(ParsedPreference preference)
    {
        switch (preference.Language)
        {
            case "en":
                // Only these four regions have their own entries; "en-IN" or a bare "en" resolves
                // to en_US.
                return Find(preference.Region is "GB" or "AU" or "PH" or "SG" ? "en_" + preference.Region : "en_US");

            case "es":
                // A region of "419", kept as a three-digit region by Parse, or any other region
                // except AR, resolves to es_MX.
                return Find(preference.Region is null or "ES" or "EA" or "IC" ? "es_ES" : preference.Region == "AR" ? "es_AR" : "es_MX");

            case "zh":
                // "zh-HK" has no script, so ChineseScript infers Hant and gives zh_TW; "zh-SG"
                // gives zh_CN.
                return preference.ChineseScript == "Hant" ? Find("zh_TW") : Find(preference.Region == "MY" ? "zh_MY" : "zh_CN");

            case "pt":
                return Find("pt_BR");
        }

        // For example, "fr-CA" reaches here and returns fr_FR, whose resource culture is plain
        // "fr"; a language absent from the table returns null, so the caller tries its next
        // preference.
        foreach (var language in RiftLanguageTable.All)
        {
            if (RiftLanguage.BaseOf(language.ResourceCultureName) == preference.Language &&
                !language.ResourceCultureName.Contains('-'))
            {
                return language;
            }
        }

        return null;
    }

    private static string NormalizeRiotIdentifier(string raw)
    {
        // Splits at the first separator only: "zh-Hans-CN" becomes "zh" and "Hans_CN", giving
        // "zh_HANS_CN", which matches no Id.
        var parts = raw.Trim().Replace('-', '_').Split('_', 2, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2
            ? parts[0].ToLowerInvariant() + "_" + parts[1].ToUpperInvariant()
            : raw.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Parse accepts '_' or '-' separators and lowercases the first part as the language. Among the
    /// later parts, a four-letter part becomes the script, overwriting any earlier one, and only
    /// the first two-letter or three-digit part becomes the region. Parts of any other shape are
    /// dropped, so "zh-hant-tw" yields zh, Hant, TW.
    /// </summary>
    private readonly record struct ParsedPreference(string Language, string? Script, string? Region)
    {
        public static ParsedPreference Parse(string? raw)
        {
            var parts = (raw ?? string.Empty).Trim().Replace('_', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
            var language = parts.Length == 0 ? string.Empty : parts[0].ToLowerInvariant();
            string? script = null;
            string? region = null;
            foreach (var part in parts.Skip(1))
            {
                var lower = part.ToLowerInvariant();
                // These legacy tags are checked before the shape tests, so "zh-CHT" counts as the
                // Hant script.
                if (lower == "chs")
                {
                    script = "Hans";
                }
                else if (lower == "cht")
                {
                    script = "Hant";
                }
                else if (part.Length == 4 && part.All(char.IsLetter))
                {
                    // Title-cases the script: "HANT" becomes "H" plus "ant", giving "Hant".
                    script = char.ToUpperInvariant(part[0]) + lower[1..];
                }
                else if (part.Length == 2 && part.All(char.IsLetter) && region is null)
                {
                    region = part.ToUpperInvariant();
                }
                else if (part.Length == 3 && part.All(char.IsAsciiDigit) && region is null)
                {
                    region = part;
                }
            }

            return new ParsedPreference(language, script, region);
        }

        /// <summary>
        /// An explicit script wins; otherwise TW, HK and MO imply Hant, and any other region or no
        /// region implies Hans.
        /// </summary>
        public string ChineseScript => Script ?? (Region is "TW" or "HK" or "MO" ? "Hant" : "Hans");
    }
}
