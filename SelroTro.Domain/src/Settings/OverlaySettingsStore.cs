using SelroTro.Domain.Cooldowns;
using SelroTro.Domain.Positioning;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Visibility;

namespace SelroTro.Domain.Settings;

/// <summary>Reads/writes overlay settings through a key-value store. Absent keys read as their defaults.</summary>
public sealed class OverlaySettingsStore(IKeyValueStore store)
{
    /// <summary>UI language override (<c>"system"</c> follows the OS culture).</summary>
    public const string SystemLanguageSelection = "system";

    /// <summary>Default shop key virtual-key code (P).</summary>
    public const int DefaultShopKeyCode = 80;

    /// <summary>Default fallback key virtual-key code (Left Alt).</summary>
    public const int DefaultFallbackKeyCode = 164;

    /// <summary>
    /// Stored value is trimmed on read; a blank or control-character value reads as "system", so a
    /// corrupt entry never reaches the UI as a language tag.
    /// </summary>
    public string LanguageSelection
    {
        get
        {
            var trimmed = store.GetString(Key.UiLanguage)?.Trim();
            if (!string.IsNullOrEmpty(trimmed) && !trimmed.Any(char.IsControl))
            {
                return trimmed;
            }

            return SystemLanguageSelection;
        }

        set
        {
            // Setting blank, control-laden or "system" removes the key instead of storing it, so
            // the stored value is always a concrete override and reads back through the getter's
            // default.
            var trimmed = value?.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.Any(char.IsControl) || trimmed == SystemLanguageSelection)
            {
                store.Remove(Key.UiLanguage);
                return;
            }

            store.SetString(Key.UiLanguage, trimmed);
        }
    }

    /// <summary>The chosen trigger conditions, stored together as a bitmask (default: Tab only).</summary>
    public VisibilityTriggers Triggers
    {
        // An absent key reads as Tab alone; a stored mask is cast back as is, so unknown bits
        // survive a round trip.
        get => (VisibilityTriggers?)store.GetInt(Key.Triggers) ?? VisibilityTriggers.Tab;
        set => store.SetInt(Key.Triggers, (int)value);
    }

    /// <summary>The "Pro" preset's popular-combo switch (default on).</summary>
    public bool ShowPopular
    {
        get => BoolDefaultTrue(Key.ShowPopular);
        set => store.SetBool(Key.ShowPopular, value);
    }

    /// <summary>The "Pro" preset's per-matchup block switch (default on).</summary>
    public bool ShowMatchup
    {
        get => BoolDefaultTrue(Key.ShowMatchup);
        set => store.SetBool(Key.ShowMatchup, value);
    }

    /// <summary>The "Pro" preset's gold-rate switch (default on).</summary>
    public bool ShowGold
    {
        get => BoolDefaultTrue(Key.ShowGold);
        set => store.SetBool(Key.ShowGold, value);
    }

    /// <summary>The cooldowns panel switch (default on).</summary>
    public bool ShowCooldowns
    {
        get => BoolDefaultTrue(Key.ShowCooldowns);
        set => store.SetBool(Key.ShowCooldowns, value);
    }

    /// <summary>The "Pro" preset's farm-route switch (default on).</summary>
    public bool ShowFarm
    {
        get => BoolDefaultTrue(Key.ShowFarm);
        set => store.SetBool(Key.ShowFarm, value);
    }

    /// <summary>The "Pro" preset's full-combos switch (default on).</summary>
    public bool ShowCombos
    {
        get => BoolDefaultTrue(Key.ShowCombos);
        set => store.SetBool(Key.ShowCombos, value);
    }

    /// <summary>Whether the two build paths are linked (default on).</summary>
    public bool TwoBuildLinked
    {
        get => store.GetBool(Key.TwoBuildLinked) ?? true;
        set => store.SetBool(Key.TwoBuildLinked, value);
    }

    /// <summary>The right-stack layout (inset/raise/gap fractions).</summary>
    public RightStackLayout Layout
    {
        // Each fraction falls back to the Standard layout on its own, so a partly stored layout
        // mixes saved and default values.
        get => new(
            Double(Key.Inset, RightStackLayout.Standard.InsetFraction),
            Double(Key.Raise, RightStackLayout.Standard.RaiseFraction),
            Double(Key.Gap, RightStackLayout.Standard.Gap));
        set
        {
            store.SetDouble(Key.Inset, value.InsetFraction);
            store.SetDouble(Key.Raise, value.RaiseFraction);
            store.SetDouble(Key.Gap, value.Gap);
        }
    }

    /// <summary>Virtual-key code of the shop key (default <see cref="DefaultShopKeyCode"/>).</summary>
    public int ShopKeyCode
    {
        get => store.GetInt(Key.ShopKey) ?? DefaultShopKeyCode;
        set => store.SetInt(Key.ShopKey, value);
    }

    /// <summary>Virtual-key code of the fallback key (Left Alt).</summary>
    public int FallbackKeyCode
    {
        get => store.GetInt(Key.FallbackKey) ?? DefaultFallbackKeyCode;
        set => store.SetInt(Key.FallbackKey, value);
    }

    /// <summary>The cooldown time format pin (null = unset).</summary>
    public CdTimeFormat? CooldownFormat
    {
        // Removing the key is the only way to store null; a present value goes through
        // FromRawValue, so its result decides how an unrecognised string reads.
        get => store.GetString(Key.CdFormat) is { } raw ? CdTimeFormatExtensions.FromRawValue(raw) : null;
        set
        {
            if (value is null) store.Remove(Key.CdFormat);
            else store.SetString(Key.CdFormat, value.Value.RawValue());
        }
    }

    /// <summary>Cooldown-bar background opacity (default 0.7).</summary>
    public double CdPanelOpacity
    {
        get => Double(Key.CdOpacity, 0.7);
        set => store.SetDouble(Key.CdOpacity, value);
    }

    /// <summary>Applies a named preset (the named multi-switch application).</summary>
    public void ApplyPreset(SkillModePreset preset)
    {
        // ShowFarm is not part of any preset, so applying one leaves the farm switch as it was.
        ShowPopular = preset.ShowPopular();
        ShowMatchup = preset.ShowMatchup();
        ShowGold = preset.ShowGold();
        ShowCooldowns = preset.ShowCooldowns();
        ShowCombos = preset.ShowCombos();
    }

    /// <summary>The preset whose switches exactly match the current state, or null when they were
    /// tuned individually (the Settings UI then selects "Custom").</summary>
    public SkillModePreset? MatchingPreset
    {
        get
        {
            // The first preset in AllCases order whose five switches match wins; ShowFarm is not
            // compared, so it never affects the match.
            foreach (var preset in SkillModePresetExtensions.AllCases)
            {
                if (preset.ShowPopular() == ShowPopular
                    && preset.ShowMatchup() == ShowMatchup
                    && preset.ShowGold() == ShowGold
                    && preset.ShowCooldowns() == ShowCooldowns
                    && preset.ShowCombos() == ShowCombos)
                {
                    return preset;
                }
            }

            return null;
        }
    }

    /// <summary>Resets the overlay settings to their defaults, removing the stored overrides.</summary>
    public void Reset()
    {
        // CdFormat, TextSize, WindowDismissed, TwoBuildLinked, UsagePing and UiLanguage are not in
        // this list, so Reset keeps them.
        foreach (var key in new[]
            {
                Key.Triggers, Key.ShowPopular, Key.ShowMatchup, Key.ShowGold, Key.ShowCooldowns,
                Key.ShowFarm, Key.ShowCombos, Key.Inset, Key.Raise, Key.Gap, Key.ShopKey, Key.FallbackKey,
                Key.CdOpacity, Key.ShopMods, Key.AlwaysPins,
            })
        {
            store.Remove(key);
        }
    }

    /// <summary>Shop-key modifiers (the Alt|Ctrl|Shift mask). Default none.</summary>
    public int ShopKeyModifiers
    {
        // The mask is applied on both read and write, so bits outside the modifier mask never
        // reach storage or callers.
        get => (int)(store.GetInt(Key.ShopMods) ?? 0).Mask();
        set => store.SetInt(Key.ShopMods, (int)value.Mask());
    }

    /// <summary>The shop key as a combined binding (key + modifier mask).</summary>
    public ShopBinding ShopBinding
    {
        get => new(ShopKeyCode, (ShopModifiers)ShopKeyModifiers);
        set
        {
            ShopKeyCode = value.KeyCode;
            ShopKeyModifiers = (int)value.Modifiers;
        }
    }

    /// <summary>Panels pinned to stay up at all times (persisted as one list). An absent key reads from
    /// the legacy whole-panel <c>Always</c> trigger — all pinned when that trigger was on, otherwise
    /// the default pins.</summary>
    public IReadOnlySet<PanelId> AlwaysVisiblePanels
    {
        get
        {
            // A stored list, even an empty one, wins over the legacy trigger; only an absent key
            // falls back.
            var raw = store.GetString(Key.AlwaysPins);
            if (raw != null) return PanelPins.Parse(raw);
            return RawTriggers.Contains(VisibilityTriggers.Always)
                ? new HashSet<PanelId>(PanelIdExtensions.AllCases)
                : new HashSet<PanelId>(PanelPins.Default);
        }

        set => store.SetString(Key.AlwaysPins, PanelPins.Serialize(value));
    }

    /// <summary>Folds a pre-per-panel settings file into the pin model: when the Always trigger was on
    /// and no pin list has been saved, all panels become pinned and the Always bit is cleared.</summary>
    public void MigrateLegacyAlways()
    {
        // Once a pin list exists the migration is done, so running this again changes nothing.
        if (store.GetString(Key.AlwaysPins) != null) return;
        // Read before assigning AlwaysVisiblePanels: that write creates the pin key, after which
        // the getter would no longer consult the trigger.
        var mask = RawTriggers; // as stored, before reading the pin default
        if (!mask.Contains(VisibilityTriggers.Always)) return;
        AlwaysVisiblePanels = new HashSet<PanelId>(PanelIdExtensions.AllCases);
        // Bit 4 is taken here as the Always trigger; clearing it keeps the old whole-panel trigger
        // from acting on top of the new pins.
        store.SetInt(Key.Triggers, (int)mask & ~(int)VisibilityTriggers.Always); // drop the Always bit
    }

    /// <summary>
    /// Same default as Triggers, kept private so the migration reads the stored mask directly.
    /// </summary>
    private VisibilityTriggers RawTriggers => (VisibilityTriggers?)store.GetInt(Key.Triggers) ?? VisibilityTriggers.Tab;

    /// <summary>Whether usage pings are enabled (default on).</summary>
    public bool UsagePingEnabled
    {
        get => BoolDefaultTrue(Key.UsagePing);
        set => store.SetBool(Key.UsagePing, value);
    }

    /// <summary>Whether the main window was dismissed (default off).</summary>
    public bool MainWindowDismissed
    {
        get => store.GetBool(Key.WindowDismissed) ?? false;
        set => store.SetBool(Key.WindowDismissed, value);
    }

    /// <summary>Window text size preset index (default 0).</summary>
    public int WindowTextSizeIndex
    {
        get => store.GetInt(Key.TextSize) ?? 0;
        set => store.SetInt(Key.TextSize, value);
    }

    private bool BoolDefaultTrue(string key) => store.GetBool(key) ?? true;

    private double Double(string key, double fallback) => store.GetDouble(key) ?? fallback;

    private static class Key
    {
        public const string Triggers = "settings.triggers"; // the trigger bitmask (Overlay tab)
        public const string ShowPopular = "settings.showPopular";
        public const string ShowMatchup = "settings.showMatchup";
        public const string ShowGold = "settings.showGold";
        public const string ShowCooldowns = "settings.showCooldowns";
        public const string ShowFarm = "settings.showFarm";
        public const string ShowCombos = "settings.showCombos";
        public const string Inset = "settings.layout.inset";
        public const string Raise = "settings.layout.raise";
        public const string Gap = "settings.layout.gap";
        public const string ShopKey = "settings.shopKeyCode";
        public const string FallbackKey = "settings.fallbackKeyCode";
        public const string CdFormat = "cdTimeFormat";
        public const string TextSize = "settings.windowTextSizeIndex";
        public const string CdOpacity = "settings.cdPanelOpacity";
        public const string WindowDismissed = "settings.mainWindowDismissed";
        public const string TwoBuildLinked = "settings.twoBuildLinked";
        public const string UsagePing = "settings.usagePingEnabled";
        public const string ShopMods = "settings.shopKeyModifiers";
        public const string AlwaysPins = "settings.alwaysVisiblePanels";
        public const string UiLanguage = "settings.uiLanguage";
    }
}

/// <summary>Named setting combinations for the skill panel presets.</summary>
public static class SkillModePresetExtensions
{
    /// <summary>Every preset, in presentation order.</summary>
    public static readonly IReadOnlyList<SkillModePreset> AllCases =
        Enum.GetValues<SkillModePreset>();

    /// <summary>Popular combinations are Pro-only (the other presets drop them).</summary>
    public static bool ShowPopular(this SkillModePreset preset) => preset == SkillModePreset.Pro;

    /// <summary>Per-matchup reads are dropped by Smurf.</summary>
    public static bool ShowMatchup(this SkillModePreset preset) => preset != SkillModePreset.Smurf;

    /// <summary>Gold rates are offered on every preset.</summary>
    public static bool ShowGold(this SkillModePreset preset) => true;

    /// <summary>The cooldowns panel is offered on every preset but Manual.</summary>
    public static bool ShowCooldowns(this SkillModePreset preset) => preset is not SkillModePreset.Manual;

    /// <summary>The cast-order combination line is dropped by Smurf.</summary>
    public static bool ShowCombos(this SkillModePreset preset) => preset != SkillModePreset.Smurf;
}
