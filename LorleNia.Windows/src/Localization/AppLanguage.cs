using System.Windows;
using System.Windows.Markup;
using SelroTro.Domain.Diagnostics;
using SelroTro.Domain.Localization;
using SelroTro.Domain.Settings;
using SelroTro.Domain.Storage;

namespace LorleNia.Windows.Localization;

/// <summary>
/// The process language for the app: chosen once at startup from the stored selection (or the
/// system preferences), and the values the windows and the settings picker read from it.
/// </summary>
public static class AppLanguage
{
    /// <summary>One entry of the settings language picker: the stored selection and its label.</summary>
    public sealed record LanguageChoice(string Selection, string Label);

    /// <summary>
    /// Resolves and fixes the process language from the selection stored in the settings file.
    /// Later calls do nothing. With <paramref name="announceFallback"/>, a stored selection that
    /// no supported language matches is logged as falling back.
    /// </summary>
    public static void InitializeOnce(bool announceFallback)
    {
        if (RiftLocalization.IsInitialized)
            return;
        var user = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var settingsPath = Path.Combine(user, "LorleNia.Windows.PublicBeta", "settings.json");
        string selection;
        try
        {
            selection = new OverlaySettingsStore(new JsonFileKeyValueStore(settingsPath)).LanguageSelection;
        }
        catch (Exception error)
        {
            FileLog.Write($"AppLanguage: settings unreadable, following the system language: {error.Message}");
            selection = OverlaySettingsStore.SystemLanguageSelection;
        }

        try
        {
            var language = RiftLocalization.Initialize(selection);
            if (announceFallback && selection != OverlaySettingsStore.SystemLanguageSelection
                                 && RiftLanguageResolver.Find(selection) is null)
                FileLog.Write($"AppLanguage: stored language '{selection}' is not supported; using {language.Id}");
        }
        catch (InvalidOperationException)
        {
            // Another caller initialized the language first; its choice stands.
        }
    }

    public static FlowDirection MainFlowDirection =>
        RiftLocalization.Context.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public static XmlLanguage MainXmlLanguage
    {
        get
        {
            var tag = RiftLocalization.Context.FormatterCulture.IetfLanguageTag;
            return XmlLanguage.GetLanguage(string.IsNullOrEmpty(tag) ? "en-US" : tag);
        }
    }

    /// <summary>The system entry first, then every supported language under its native name.</summary>
    public static IReadOnlyList<LanguageChoice> PickerChoices()
    {
        var choices = new List<LanguageChoice>
        {
            new(OverlaySettingsStore.SystemLanguageSelection, TExtension.Translate("System default")),
        };
        foreach (var language in RiftLocalization.SupportedLanguages)
            choices.Add(new LanguageChoice(language.Id, language.NativeName));
        return choices;
    }

    /// <summary>
    /// A supported language id in its canonical spelling, or "system" for a blank, "system" or
    /// unknown selection.
    /// </summary>
    public static string NormalizeSelection(string? selection) =>
        RiftLanguageResolver.Find(selection)?.Id ?? OverlaySettingsStore.SystemLanguageSelection;
}
