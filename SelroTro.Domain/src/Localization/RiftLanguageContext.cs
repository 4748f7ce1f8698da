using System.Globalization;

namespace SelroTro.Domain.Localization;

public sealed class RiftLanguageContext
{
    private readonly Lazy<GameTextResolver> _gameNames;

    public RiftLanguageContext(RiftLanguage language)
    {
        Language = language ?? throw new ArgumentNullException(nameof(language));
        // Resource and formatter cultures are resolved separately, so message text and number or
        // date formatting can follow different cultures.
        ResourceCulture = RiftCultures.ResolveResource(language);
        FormatterCulture = RiftCultures.ResolveFormatter(language);

        // Created on first use.
        _gameNames = new Lazy<GameTextResolver>(() => GameTextResolver.ForLocale(language.Id));
    }

    public RiftLanguage Language { get; }

    public CultureInfo ResourceCulture { get; }

    public CultureInfo FormatterCulture { get; }

    public bool IsRightToLeft => Language.IsRightToLeft;

    /// <summary>
    ///     Game text names in the selected language; see <see cref="GameTextResolver"/>.
    /// </summary>
    public GameTextResolver GameNames => _gameNames.Value;

    /// <summary>
    /// Languages that use neutral resources look up the invariant culture, meaning the default
    /// resources rather than a culture-specific satellite.
    /// </summary>
    internal CultureInfo ResourceLookupCulture =>
        Language.UsesNeutralResources
            ? CultureInfo.InvariantCulture
            : ResourceCulture;

    /// <summary>
    ///     Find the words for an English key in this language, then insert the values. The catalog
    ///     is keyed by a hash of the English string, so the stored key is derived from
    ///     <paramref name="englishKey"/>. A missing translation becomes the English words.
    /// </summary>
    public string T(string englishKey, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(englishKey);

        // A key with no entry in any resource set falls back to the English text itself, so lookup
        // never returns null.
        var template = RiftLocalization.Resources.GetString(RiftLocalization.ResourceKey(englishKey), ResourceLookupCulture)
                       ?? englishKey;
        // With no arguments the template is returned as is, so braces in it are not treated as
        // placeholders.
        if (args is not { Length: > 0 })
        {
            return template;
        }

        try
        {
            // A translation with a malformed or out-of-range placeholder throws here rather than
            // at the call site.
            return string.Format(FormatterCulture, template, args);
        }
        catch (FormatException)
        {
            // The English words have exactly the insertions the call site expects. If those fail
            // too, the template goes out unformatted.
            try
            {
                return string.Format(FormatterCulture, englishKey, args);
            }
            catch (FormatException)
            {
                return template;
            }
        }
    }
}
