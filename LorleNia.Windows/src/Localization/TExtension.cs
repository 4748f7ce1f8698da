using SelroTro.Domain.Localization;

namespace LorleNia.Windows.Localization;

/// <summary>
/// The app's translation entry point: English text in, the active language's text out, through
/// the domain's <see cref="RiftLocalization"/>. Usable as <c>TExtension.Translate("Text")</c> and
/// as <c>"Text".Translate()</c>.
/// </summary>
public static class TExtension
{
    public static string Translate(this string englishText, params object?[] args) =>
        RiftLocalization.T(englishText, args!);
}
