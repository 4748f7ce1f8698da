namespace SelroTro.Domain.Localization;

/// The selected locale's name for a Riot id, for code that does not carry a
/// <see cref="GameTextResolver"/> in its parameters. Resolution always reads the locale
/// selected right now, so a switch takes effect on the next render.
public static class GameText
{
    /// <summary>
    /// The resolver is looked up on every call rather than stored, so a language switch needs no
    /// invalidation. The per-locale cache keeps this to a dictionary hit after the first load.
    /// </summary>
    private static GameTextResolver Current => GameTextResolver.ForLocale(RiftLocalization.ActiveLanguage.Id);

    /// <summary>
    /// Each member is a thin forward; the behaviour and fallback order are those of
    /// GameTextResolver.
    /// </summary>
    public static string Item(int id, string fallback) => Current.Item(id, fallback);
    public static string Champion(int? id, string fallback) => Current.Champion(id, fallback);
    public static string Champion(string canonicalName) => Current.Champion(canonicalName);
    public static string Spell(int id, string fallback) => Current.Spell(id, fallback);
    public static string Rune(int id, string fallback) => Current.Rune(id, fallback);
    public static string RuneShortDescription(int id, string fallback) => Current.RuneShortDescription(id, fallback);
    public static string RuneLongDescription(int id, string fallback) => Current.RuneLongDescription(id, fallback);
    public static string RunePath(int id, string fallback) => Current.RunePath(id, fallback);
    public static string RunePath(string canonicalName) => Current.RunePath(canonicalName);
    public static string Term(string key, string fallback) => Current.Term(key, fallback);
    public static string Item(string canonicalName) => Current.Item(canonicalName);
    public static string Spell(string canonicalName) => Current.Spell(canonicalName);
    public static string Rune(string canonicalName) => Current.Rune(canonicalName);
}
