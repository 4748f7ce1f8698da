/*
 * Turns CooldownPanelEngine's enemy rows into display rows for the cooldowns grid, polling every
 * 500 ms on the UI dispatcher. Each Refresh reads the time format and panel opacity from
 * OverlaySettingsStore and rebuilds every row through ToRow. It raises HasContent by hand because
 * that property is computed. Tapping a cell calls the engine's MarkCell and refreshes at once, and
 * ChampionLabel resolves the champion header through an optional catalog.
 */
using SelroTro.Domain.Live;
using LorleNia.Windows.Overlay;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows;
using SelroTro.Domain.Localization;
using LorleNia.Windows.Shell;
using System.Linq;
using SelroTro.Domain.Combos;
using System;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Settings;
using SelroTro.Domain.Cooldowns;
using SelroTro.Domain.Workspace;
using System.Windows.Input;
using System.Windows.Threading;

namespace LorleNia.Windows.Overlay.Panels;

/// <summary>One cell in the cooldowns grid.</summary>
public sealed record CooldownSpellCellRow(
    string Label,
    string RemainingLabel,
    double Opacity,
    ICommand TapCommand,
    string? IconUrl = null,
    // Stable tile identity, lowercased.
    string SpellKey = "");

/// <summary>
/// One enemy row: the engine's row id, the display champion name, its spell cells, and a portrait
/// URL that stays null when no patch or champion key is known.
/// </summary>
public sealed record CooldownRowDto(
    int Id,
    string ChampionLabel,
    IReadOnlyList<CooldownSpellCellRow> Spells,
    string? PortraitUrl = null);

/// <summary>ViewModel for the cooldowns panel. It rebuilds its rows locally from
/// CooldownPanelEngine's live state.</summary>
public sealed class CooldownsPanelViewModel : ObservableObject, IDisposable
{
    private readonly CooldownPanelEngine _engine;
    private readonly OverlaySettingsStore _settings;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Optional. When it is absent or returns null, champion names fall back to
    /// GameText.Champion(alias).
    /// </summary>
    private readonly Func<ChampionCatalog>? _catalogProvider;
    private bool _inGame;
    private IReadOnlyList<CooldownRowDto> _rows = Array.Empty<CooldownRowDto>();
    private double _panelOpacity = 0.7;

    public CooldownsPanelViewModel(CooldownPanelEngine engine, OverlaySettingsStore settings, Func<ChampionCatalog>? catalogProvider = null)
    {
        _engine = engine;
        _settings = settings;
        _catalogProvider = catalogProvider;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Refresh();
        Refresh();
        _timer.Start();
    }

    public bool InGame
    {
        get => _inGame;
        private set => SetProperty(ref _inGame, value);
    }
    public IReadOnlyList<CooldownRowDto> Rows
    {
        get => _rows;
        private set => SetProperty(ref _rows, value);
    }
    public double PanelOpacity
    {
        get => _panelOpacity;
        private set => SetProperty(ref _panelOpacity, value);
    }
    public bool HasContent => InGame && Rows.Count > 0;

    private void Refresh()
    {
        // A null setting falls back to minutes-and-seconds formatting.
        var format = _settings.CooldownFormat ?? CdTimeFormat.MinutesSeconds;
        PanelOpacity = _settings.CdPanelOpacity;
        InGame = _engine.InGame;
        Rows = _engine.Rows.Select(r => ToRow(r, format)).ToList();
        // HasContent has no backing field, so its change must be announced after InGame and Rows
        // are set.
        OnPropertyChanged(nameof(HasContent));
    }

    private CooldownRowDto ToRow(CooldownPanelEngine.EnemyRow row, CdTimeFormat format)
    {
        // Cells whose AbilityId is "spell" are labeled by summoner spell type. The tap command
        // refreshes right after MarkCell, so the change shows without waiting for the next tick.
        // SpellKey is "r" for an ultimate and "s" plus the one-based slot for a spell, so slot 0
        // gives "s1". Any other cell uses the lowercased AbilityId, or an empty string when it is
        // null.
        var spells = row.Spells.Select(s => new CooldownSpellCellRow(
            Label: s.AbilityId == "spell"
                ? LorleNia.Windows.Shell.DomainText.SummonerSpell(s.SpellType)
                : LorleNia.Windows.Shell.DomainText.CooldownAbility(s.AbilityId),
            RemainingLabel: CdFormat.FormatRemaining(s.CdRemaining, format),
            Opacity: s.Opacity,
            TapCommand: new RelayCommand(() => { _engine.MarkCell(row.Id, s.Slot); Refresh(); }),
            IconUrl: s.IconUrl,
            SpellKey: s.Kind switch { CooldownPanelEngine.CellKind.Ultimate => "r",
                CooldownPanelEngine.CellKind.Spell => "s" + (s.Slot + 1),
                var k => (s.AbilityId ?? "").ToLowerInvariant() })).ToList();
        // The header shows the localized champion name and portrait (champ ids are catalog alias keys, not display).
        var champ = string.IsNullOrEmpty(row.ChampKey) ? RiftLocalization.T("?") : ChampionLabel(row.ChampKey);
        var patch = _engine.Version;
        var portrait = string.IsNullOrEmpty(patch) || string.IsNullOrEmpty(row.ChampKey)
            ? null
            : DDragonAssets.ChampionPortrait(patch, row.ChampKey);
        return new CooldownRowDto(row.Id, champ, spells, portrait);
    }

    private string ChampionLabel(string alias)
    {
        // Scans catalog.ByName in order, comparing each entry's Id to the alias with a
        // case-sensitive ordinal check. The first match supplies the numeric id and the name.
        var catalog = _catalogProvider?.Invoke();
        if (catalog != null)
        {
            foreach (var (name, info) in catalog.ByName)
            {
                if (string.Equals(info.Id, alias, StringComparison.Ordinal))
                    return GameText.Champion(info.NumericId, name);
            }
        }
        return GameText.Champion(alias);
    }

    public void Dispose() => _timer.Stop();
}
