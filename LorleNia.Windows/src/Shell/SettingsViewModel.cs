namespace LorleNia.Windows.Shell;

using System;
using System.Collections.Generic;
using System.Windows;
using LorleNia.Windows.Localization;
using SelroTro.Domain.Cooldowns;
using SelroTro.Domain.Localization;
using SelroTro.Domain.Positioning;
using SelroTro.Domain.Settings;
using SelroTro.Domain.Visibility;

/// <summary>
/// App-settings source of truth. Every change writes straight through to
/// <see cref="OverlaySettingsStore"/>. Loads from the store and keeps local copies of current
/// values so UI bindings stay snappy.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    // Backing fields
    private readonly OverlaySettingsStore _store;
    private bool _tab;
    private bool _shop;
    // Per-panel always-visible state is kept as a set of panel ids, the same model the store's
    // `AlwaysVisiblePanels` uses.
    private HashSet<PanelId> _pins = [];
    private bool _showPopular;
    private bool _showMatchup;
    private bool _showGold;
    private bool _showCooldowns;
    private bool _showFarm;
    private double _inset;
    private double _raise;
    private double _gap;
    private int _shopKeyCode;
    private ShopModifiers _shopModifiers;
    private CdTimeFormat _cooldownFormat;
    private int _textSizeIndex;
    private string _languageSelection = "system";
    private double _cdOpacity;

    private SettingsTab _activeTab;
    private bool _usagePing;
    private KeyCaptureTarget _captureTarget;

    /// <summary>Label for the English option.</summary>
    public string EnglishEscapeLabel => "Language / English";

    /// <summary>Delegate the restart command calls. Can be null, which silently disables restart.</summary>
    public Action? RelaunchRequested { get; set; }

    public static readonly IReadOnlyList<string> TextSizeLabels =
        [TExtension.Translate("Default"), TExtension.Translate("Large"), TExtension.Translate("Larger"), TExtension.Translate("Largest")];
    public IReadOnlyList<AppLanguage.LanguageChoice> LanguageChoices { get; } = AppLanguage.PickerChoices();

    public string LanguageSelection
    {
        get => _languageSelection;
        set
        {
            // Normalizing before the comparison makes equivalent spellings count as no change, so
            // the store is written only on a real change.
            var normalized = AppLanguage.NormalizeSelection(value);
            if (SetProperty(ref _languageSelection, normalized))
                _store.LanguageSelection = normalized;
            // These notifications are raised even when the value is unchanged, so the restart row
            // always reflects the current pending state.
            OnPropertyChanged(nameof(PendingLanguage));
            OnPropertyChanged(nameof(RestartLabel));
            OnPropertyChanged(nameof(RestartEnabled));
            OnPropertyChanged(nameof(RestartFlowDirection));
        }
    }

    public PendingLanguageInfo PendingLanguage =>
        RiftLocalization.PendingLanguage(_languageSelection);

    public string RestartLabel => PendingLanguage.RestartTitle;

    /// <summary>Offers restart only after an actual queued language change.</summary>
    public bool RestartEnabled => PendingLanguage.NeedsRestart;

    public FlowDirection RestartFlowDirection =>
        PendingLanguage.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public SettingsViewModel(OverlaySettingsStore store)
    {
        _store = store;
        // Migration runs before the first reload, so the fields are filled from the migrated
        // triggers and pins.
        _store.MigrateLegacyAlways();
        ReloadFromStore();

        RestartCommand = new RelayCommand(
            execute: () => { if (RestartEnabled) RelaunchRequested?.Invoke(); },
            canExecute: null);
        BeginCaptureShopCommand = new RelayCommand(() => CaptureTarget = KeyCaptureTarget.Shop, canExecute: null);
        // Applies the chosen preset's visibility flags in one shot; the flag setters write the
        // store, so Settings + overlay stay in sync.
        ApplyModeCommand = new RelayCommand<SkillModePreset?>(p => { if (p is { } preset) ApplyMode(preset); });
        ResetLayoutCommand = new RelayCommand(() =>
        {
            // Each setter writes the whole layout to the store, so a reset makes up to three
            // writes, one per value that changed.
            Inset = RightStackLayout.Standard.InsetFraction;
            Raise = RightStackLayout.Standard.RaiseFraction;
            Gap = RightStackLayout.Standard.Gap;
        }, canExecute: null);
    }

    // ── Window text size ─────────────────────────────────────────────────────────────────────

    /// <summary>Zoom multiplier for a text-size index, as defined by
    /// <see cref="OverlayDragScale"/>.</summary>
    public static double FontScale(int index) => OverlayDragScale.TextScale(index);

    /// <summary>Live zoom for the in-window cards.</summary>
    public double WindowFontScale => FontScale(TextSizeIndex);

    // ── Visibility triggers (whole-window) ───────────────────────────────────────────────────

    public bool Tab
    {
        get => _tab;
        set { if (SetProperty(ref _tab, value)) WriteTriggers(); }
    }

    public bool Shop
    {
        get => _shop;
        set { if (SetProperty(ref _shop, value)) WriteTriggers(); }
    }

    // ── Always-visible panels (override triggers per panel) — boolean view over the store set ──

    public bool PinPopular { get => IsPinned(PanelId.PopularBuild); set => SetPinned(PanelId.PopularBuild, value); }
    public bool PinMatchup { get => IsPinned(PanelId.Matchup); set => SetPinned(PanelId.Matchup, value); }
    public bool PinGold { get => IsPinned(PanelId.GoldTracker); set => SetPinned(PanelId.GoldTracker, value); }
    public bool PinCooldowns { get => IsPinned(PanelId.Cooldowns); set => SetPinned(PanelId.Cooldowns, value); }
    public bool PinFarm { get => IsPinned(PanelId.FarmBenchmark); set => SetPinned(PanelId.FarmBenchmark, value); }
    public bool PinCombos { get => IsPinned(PanelId.Combos); set => SetPinned(PanelId.Combos, value); }

    public bool IsPinned(PanelId id) => _pins.Contains(id);

    public void SetPinned(PanelId id, bool pinned)
    {
        // A request that matches the current state returns early, so the store is not written and
        // no notification is raised.
        if (pinned == _pins.Contains(id)) return;
        if (pinned) _pins.Add(id); else _pins.Remove(id);
        // The store gets its own copy, so later edits to _pins do not change the stored set
        // through a shared reference.
        _store.AlwaysVisiblePanels = new HashSet<PanelId>(_pins);
        OnPropertyChanged(PinPropertyName(id));
    }

    /// <summary>
    /// Any id not listed, including Combos, maps to PinCombos.
    /// </summary>
    private static string PinPropertyName(PanelId id) => id switch
    {
        PanelId.PopularBuild => nameof(PinPopular),
        PanelId.Matchup => nameof(PinMatchup),
        PanelId.GoldTracker => nameof(PinGold),
        PanelId.Cooldowns => nameof(PinCooldowns),
        PanelId.FarmBenchmark => nameof(PinFarm),
        _ => nameof(PinCombos),
    };

    // ── Card visibility ──────────────────────────────────────────────────────────────────────

    public bool ShowPopular
    {
        get => _showPopular;
        // Popular and Matchup also decide LayoutDisabled, so only these two setters notify it.
        set { if (SetProperty(ref _showPopular, value)) { _store.ShowPopular = value; OnPropertyChanged(nameof(LayoutDisabled)); NotifyMatchingModeChanged(); } }
    }

    public bool ShowMatchup
    {
        get => _showMatchup;
        set { if (SetProperty(ref _showMatchup, value)) { _store.ShowMatchup = value; OnPropertyChanged(nameof(LayoutDisabled)); NotifyMatchingModeChanged(); } }
    }

    public bool ShowGold
    {
        get => _showGold;
        set { if (SetProperty(ref _showGold, value)) { _store.ShowGold = value; NotifyMatchingModeChanged(); } }
    }

    public bool ShowCooldowns
    {
        get => _showCooldowns;
        set { if (SetProperty(ref _showCooldowns, value)) { _store.ShowCooldowns = value; NotifyMatchingModeChanged(); } }
    }

    public bool ShowFarm
    {
        get => _showFarm;
        // Farm is not one of the preset flags, so changing it never changes MatchingMode and
        // nothing is notified.
        set { if (SetProperty(ref _showFarm, value)) { _store.ShowFarm = value; } }
    }

    private bool _showCombos;
    public bool ShowCombos
    {
        get => _showCombos;
        set { if (SetProperty(ref _showCombos, value)) { _store.ShowCombos = value; NotifyMatchingModeChanged(); } }
    }

    // ── Layout (right stack) ─────────────────────────────────────────────────────────────────

    public double Inset
    {
        get => _inset;
        set { if (SetProperty(ref _inset, value)) WriteLayout(); }
    }

    public double Raise
    {
        get => _raise;
        set { if (SetProperty(ref _raise, value)) WriteLayout(); }
    }

    public double Gap
    {
        get => _gap;
        set { if (SetProperty(ref _gap, value)) { WriteLayout(); OnPropertyChanged(nameof(GapLabel)); } }
    }

    /// <summary>
    /// The format rounds to a whole number, so a Gap of 12.6 shows as "13 pt".
    /// </summary>
    public string GapLabel => TExtension.Translate("{0:0} pt", Gap);

    /// <summary>True when neither Popular nor Matchup would be shown — drag would do nothing.</summary>
    public bool LayoutDisabled => !ShowPopular && !ShowMatchup;

    // ── Key bindings ─────────────────────────────────────────────────────────────────────────

    public int ShopKeyCode
    {
        get => _shopKeyCode;
        set { if (SetProperty(ref _shopKeyCode, value)) _store.ShopKeyCode = value; }
    }

    /// <summary>Companion modifiers paired with <see cref="ShopKeyCode"/>.</summary>
    public ShopModifiers ShopKeyModifiers
    {
        get => _shopModifiers;
        set { if (SetProperty(ref _shopModifiers, value)) _store.ShopKeyModifiers = (int)value; }
    }

    public KeyCaptureTarget CaptureTarget
    {
        get => _captureTarget;
        set => SetProperty(ref _captureTarget, value);
    }

    /// <summary>Label for the visibility-shortcut control: the binding of key and modifiers, built
    /// from the key's <c>VkKeyLabel.Label</c>.</summary>
    public string ShopKeyLabel => new ShopBinding(ShopKeyCode, ShopKeyModifiers).Label(VkKeyLabel.Label(ShopKeyCode));

    /// <summary>Apply a captured press to the active target and exit capture mode. Returns false when
    /// the key code is not positive or is a modifier key itself, leaving capture mode untouched.</summary>
    public bool ApplyCapturedKey(int virtualKeyCode, ShopModifiers modifiers = ShopModifiers.None)
    {
        // A rejected press returns false before any state changes, so capture mode stays on for
        // another try.
        if (virtualKeyCode <= 0 || ShopBinding.IsModifierKey(virtualKeyCode)) return false;
        // Capture ends even when the target is not Shop. The press is then used up without being
        // stored.
        if (CaptureTarget == KeyCaptureTarget.Shop)
        {
            ShopKeyCode = virtualKeyCode;
            ShopKeyModifiers = modifiers;
            // ShopKeyLabel is derived and is not raised by either setter, so it is raised once
            // here after both values are set.
            OnPropertyChanged(nameof(ShopKeyLabel));
        }
        CaptureTarget = KeyCaptureTarget.None;
        return true;
    }

    /// <summary>Abort capture without changing anything.</summary>
    public void CancelCapture() => CaptureTarget = KeyCaptureTarget.None;

    // ── Application ──────────────────────────────────────────────────────────────────────────

    public CdTimeFormat CooldownFormat
    {
        get => _cooldownFormat;
        set { if (SetProperty(ref _cooldownFormat, value)) _store.CooldownFormat = value; }
    }

    public int TextSizeIndex
    {
        get => _textSizeIndex;
        set { if (SetProperty(ref _textSizeIndex, value)) { _store.WindowTextSizeIndex = value; OnPropertyChanged(nameof(WindowFontScale)); } }
    }

    public double CdOpacity
    {
        get => _cdOpacity;
        set { if (SetProperty(ref _cdOpacity, value)) _store.CdPanelOpacity = value; }
    }

    public bool UsagePing
    {
        get => _usagePing;
        set { if (SetProperty(ref _usagePing, value)) _store.UsagePingEnabled = value; }
    }

    public SettingsTab ActiveTab
    {
        get => _activeTab;
        set => SetProperty(ref _activeTab, value);
    }

    // ── Quick-preset intersection helpers (non-persisted, derived) ───────────────────────────

    /// <summary>The named preset whose visibility flags match the current toggles, or null when the
    /// user has switched to Custom. Driven live off the flag bools — no extra state to sync.</summary>
    public SkillModePreset? MatchingMode
    {
        get
        {
            // The first match in AllCases order wins. Farm and pins are not compared, so they
            // never turn a preset into Custom.
            foreach (var candidate in SkillModePresetExtensions.AllCases)
            {
                if (candidate.ShowPopular() != ShowPopular) continue;
                if (candidate.ShowMatchup() != ShowMatchup) continue;
                if (candidate.ShowGold() != ShowGold) continue;
                if (candidate.ShowCooldowns() != ShowCooldowns) continue;
                if (candidate.ShowCombos() != ShowCombos) continue;
                return candidate;
            }
            return null;
        }
    }

    public bool IsCustomMode => MatchingMode == null;

    private void NotifyMatchingModeChanged()
    {
        OnPropertyChanged(nameof(MatchingMode));
        OnPropertyChanged(nameof(IsCustomMode));
    }

    // ── Commands ────────────────────────────────────────────────────────────────────────────

    public RelayCommand RestartCommand { get; }
    public RelayCommand BeginCaptureShopCommand { get; }
    public RelayCommand<SkillModePreset?> ApplyModeCommand { get; }
    public RelayCommand ResetLayoutCommand { get; }

    // ── Persistence helpers ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Apply one of the named <see cref="SkillModePreset"/>s to the current visibility flags.
    /// The flag setters write through to the store, so this stays in lockstep with the
    /// underlying settings without a separate apply pass.
    /// </summary>
    public void ApplyMode(SkillModePreset preset)
    {
        ShowPopular   = preset.ShowPopular();
        ShowMatchup   = preset.ShowMatchup();
        ShowGold      = preset.ShowGold();
        ShowCooldowns = preset.ShowCooldowns();
        ShowCombos    = preset.ShowCombos();
    }

    private void WriteTriggers()
    {
        // Migration runs again before each trigger write, so the write starts from migrated store
        // state.
        _store.MigrateLegacyAlways();
        // Each checked toggle adds its flag. With both Tab and Shop on, the store gets Tab |
        // Shop. With neither, it gets None.
        var triggers = VisibilityTriggers.None;
        if (Tab) triggers |= VisibilityTriggers.Tab;
        if (Shop) triggers |= VisibilityTriggers.Shop;
        _store.Triggers = triggers;
    }

    private void WriteLayout()
    {
        _store.Layout = new RightStackLayout(Inset, Raise, Gap);
    }

    public void ReloadFromStore()
    {
        // Fields are assigned directly, not through the setters, so reloading never writes back to
        // the store and never raises one notification per property.
        var triggers = _store.Triggers;
        _tab = triggers.Contains(VisibilityTriggers.Tab);
        _shop = triggers.Contains(VisibilityTriggers.Shop);
        // The pins are copied so the working set is not the store's instance. SetPinned hands the
        // store a new set on every change.
        _pins = new HashSet<PanelId>(_store.AlwaysVisiblePanels);
        _showPopular = _store.ShowPopular;
        _showMatchup = _store.ShowMatchup;
        _showGold = _store.ShowGold;
        _showCooldowns = _store.ShowCooldowns;
        _showFarm = _store.ShowFarm;
        _showCombos = _store.ShowCombos;

        var layout = _store.Layout;
        _inset = layout.InsetFraction;
        _raise = layout.RaiseFraction;
        _gap = layout.Gap;

        _shopKeyCode = _store.ShopKeyCode;
        _shopModifiers = (ShopModifiers)_store.ShopKeyModifiers;
        // A store with no saved cooldown format falls back to MinutesSeconds.
        _cooldownFormat = _store.CooldownFormat ?? CdTimeFormat.MinutesSeconds;
        _textSizeIndex = _store.WindowTextSizeIndex;
        _cdOpacity = _store.CdPanelOpacity;
        _usagePing = _store.UsagePingEnabled;
        _languageSelection = AppLanguage.NormalizeSelection(_store.LanguageSelection);

        // An empty property name tells WPF bindings that every property changed, which refreshes
        // derived values such as ShopKeyLabel and MatchingMode too.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Reset every stored value to its default and reflect that in the properties here.</summary>
    public void Reset()
    {
        _store.Reset();
        // A reload has to follow the store reset. Otherwise the local copies would keep the old
        // values and bindings would not update.
        ReloadFromStore();
    }
}
