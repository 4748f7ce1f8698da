/*
 * Holds the process-wide language choice and the translation lookup. Initialize resolves the
 * language once from a selection, the RIFT_LANGUAGE variable and system preferences, stores the
 * chosen context and preferences under a lock, and can set the thread cultures. Until then,
 * Context and T fall back to the default language's context. Contexts are cached per language Id
 * and shared by Initialize, ForLanguage and PendingLanguage, and PendingLanguage previews a
 * selection without touching the stored state.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace SelroTro.Domain.Localization;

public static class RiftLocalization
{
    /// <summary>
    ///     The settings-file value that asks for the platform's own language preferences.
    /// </summary>
    public const string SystemIdentifier = "system";

    public const string EnvironmentKey = "RIFT_LANGUAGE";

    /// <summary>
    ///     The label of the language entry, kept in English.
    /// </summary>
    public const string EnglishEscapeLabel = "Language / English";

    internal const string ResourceBaseName = "SelroTro.Domain.Localization.Resources.RiftStrings";

    /// <summary>
    /// RiftLanguageContext.T looks up ResourceKey hashes in this catalog.
    /// </summary>
    internal static readonly ResourceManager Resources = new(ResourceBaseName, typeof(RiftLocalization).Assembly);

    /// <summary>
    /// Guards only writes to _state; the readers below read it without locking.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Null until Initialize succeeds, after which it is not replaced except by ResetForTests.
    /// </summary>
    private static State? _state;
    /// <summary>
    /// GetOrAdd can run the factory more than once under a race, but only one context per Id is
    /// kept and returned.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RiftLanguageContext> Contexts = new(StringComparer.Ordinal);

    /// <summary>
    ///     The resource key standing for an English string: <c>K</c> followed by the hexadecimal
    ///     SHA-256 hash of its UTF-8 bytes.
    /// </summary>
    public static string ResourceKey(string englishKey)
    {
        ArgumentNullException.ThrowIfNull(englishKey);

        // Convert.ToHexString gives 64 uppercase hex digits for the 32-byte hash, so every key is
        // 65 characters long.
        return "K" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(englishKey)));
    }

    public static IReadOnlyList<RiftLanguage> SupportedLanguages => RiftLanguageTable.All;

    public static bool IsInitialized => _state is not null;

    public static RiftLanguage ActiveLanguage => Context.Language;

    /// <summary>
    /// Before Initialize this yields the cached default-language context, so T works without
    /// initialization.
    /// </summary>
    public static RiftLanguageContext Context => _state?.Context ?? ForLanguage(RiftLanguageResolver.DefaultLanguage);

    public static IReadOnlyList<string> SystemPreferences => _state?.SystemPreferences ?? Array.Empty<string>();

    /// <summary>
    ///     The per-language context, cached by language identifier.
    /// </summary>
    public static RiftLanguageContext ForLanguage(RiftLanguage language)
    {
        ArgumentNullException.ThrowIfNull(language);

        return Contexts.GetOrAdd(language.Id, _ => new RiftLanguageContext(language));
    }

    public static IReadOnlyList<string> CaptureSystemPreferences()
    {
        var preferences = new List<string>();
        // UI culture first, then installed culture; duplicates and the invariant culture, whose
        // name is empty, are skipped, so two "de-DE" cultures give one entry.
        foreach (var culture in new[] { CultureInfo.CurrentUICulture, CultureInfo.InstalledUICulture })
        {
            if (culture.Name.Length > 0 && !preferences.Contains(culture.Name, StringComparer.Ordinal))
            {
                preferences.Add(culture.Name);
            }
        }

        return preferences;
    }

    /// <summary>
    ///     Initialize the process language once; a second call throws.
    /// </summary>
    public static RiftLanguage Initialize(
        string? selection,
        IReadOnlyList<string>? systemPreferences = null,
        string? environmentOverride = null,
        bool applyProcessCulture = true)
    {
        // ToArray copies the list, so the caller changing it later does not alter the stored
        // preferences.
        var preferences = (systemPreferences ?? CaptureSystemPreferences()).ToArray();
        // Only a null argument triggers the variable lookup; passing an empty string suppresses
        // it, and Resolve then ignores the blank value.
        environmentOverride ??= Environment.GetEnvironmentVariable(EnvironmentKey);
        var language = RiftLanguageResolver.Resolve(preferences, selection, environmentOverride);
        var context = ForLanguage(language);

        lock (Gate)
        {
            // Resolution above runs outside the lock, so a losing concurrent caller does its work
            // and then throws here.
            if (_state is not null)
            {
                throw new InvalidOperationException("RiftLocalization is already initialized for this process.");
            }

            _state = new State(context, preferences);
        }

        // Setting only the defaults would leave the calling thread's cultures unchanged.
        if (applyProcessCulture)
        {
            // The defaults cover threads created later; the Current{UI}Culture assignments cover
            // the calling thread.
            CultureInfo.DefaultThreadCurrentUICulture = context.ResourceCulture;
            CultureInfo.DefaultThreadCurrentCulture = context.FormatterCulture;
            CultureInfo.CurrentUICulture = context.ResourceCulture;
            CultureInfo.CurrentCulture = context.FormatterCulture;
        }

        return language;
    }

    public static RiftLanguage Resolve(
        IReadOnlyList<string> preferred,
        string? selection = null,
        string? environmentOverride = null) =>
        RiftLanguageResolver.Resolve(preferred, selection, environmentOverride);

    public static string T(string englishKey, params object[] args) => Context.T(englishKey, args);

    /// <summary>
    ///     What applying a new selection would mean, computed without mutating this process's
    ///     language.
    /// </summary>
    public static PendingLanguageInfo PendingLanguage(string? selection) =>
        PendingLanguage(selection, ActiveLanguage.Id, _state?.SystemPreferences ?? CaptureSystemPreferences());

    /// <summary>
    /// Unlike Initialize, this passes no environment override, so RIFT_LANGUAGE does not affect the
    /// preview.
    /// </summary>
    public static PendingLanguageInfo PendingLanguage(string? selection, string activeLanguageId, IReadOnlyList<string> preferred)
    {
        var language = RiftLanguageResolver.Resolve(preferred, selection);
        var context = ForLanguage(language);
        // Normalizes the active Id through Find, so "en-us" compares as "en_US"; an unknown Id is
        // compared as given.
        var activeId = RiftLanguageResolver.Find(activeLanguageId)?.Id ?? activeLanguageId;

        // The restart title is translated into the pending language, and NeedsRestart is true only
        // when the resolved Id differs.
        return new PendingLanguageInfo(language, context.T("Restart"), language.IsRightToLeft, language.Id != activeId);
    }

    /// <summary>
    /// Clears only the stored state; cached contexts and any process cultures already applied stay
    /// as they are.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _state = null;
        }
    }

    private sealed record State(RiftLanguageContext Context, string[] SystemPreferences);
}

public sealed record PendingLanguageInfo(
    RiftLanguage Language,
    string RestartTitle,
    bool IsRightToLeft,
    bool NeedsRestart);
