using System.Text.Json;
using SelroTro.Domain.Storage;

namespace SelroTro.Domain.Positioning;

/// <summary>One stored double[] per (panel, mode), restored before defaults, cleared per
/// mode or all. Separate store, never mixed with drag internals.</summary>
public sealed class PanelPositionStore
{
    private readonly IKeyValueStore _store;

    public PanelPositionStore(IKeyValueStore store) => _store = store;

    // Drag persistence is per (panel, mode): "panelFraction.<panel>.<mode>".
    private static string Key(PanelId id, RepositionMode mode) =>
        $"panelFraction.{id.RawValue()}.{mode.RawValue()}";

    public Point2D? Fraction(PanelId id, RepositionMode mode) => ReadPoint(Key(id, mode));

    public void SetFraction(Point2D point, PanelId id, RepositionMode mode) =>
        WritePoint(Key(id, mode), point);

    public void Clear(RepositionMode mode)
    {
        // All PanelIds are cleared, including panels that never saved a position; removing a
        // missing key is expected to be harmless.
        foreach (var panel in PanelIdExtensions.AllCases)
            _store.Remove(Key(panel, mode));
    }

    public void ClearAll()
    {
        foreach (var mode in RepositionModeExtensions.AllCases)
            Clear(mode);
    }

    // One-shot migration off the legacy bare zone keys: the bare key's value MOVES to
    // summoners-rift only. Every other mode starts at the default zone and gets set on
    // its first drag. No-op once migrated.
    public void MigrateIfNeeded()
    {
        foreach (var (raw, panel) in new[]
        {
            ("topLeft", PanelId.Combos), ("leftCenter", PanelId.Cooldowns),
            ("rightUpper", PanelId.PopularBuild), ("rightLower", PanelId.Matchup),
            ("bottomCenter", PanelId.GoldTracker), ("hudRight", PanelId.FarmBenchmark),
        })
        {
            var legacy = $"panelFraction.{raw}";
            var target = Key(panel, RepositionMode.SummonersRift);
            // A target that already has a value skips the panel, so a second run never overwrites
            // a newer drag position.
            if (_store.GetString(target) != null) continue; // already migrated — idempotent
            if (_store.GetString(legacy) is { } value)
            {
                _store.SetString(target, value);
                // The legacy key is removed only after the target is written, so a failure in
                // between leaves the value still readable.
                _store.Remove(legacy);
            }
        }
    }

    private Point2D? ReadPoint(string key)
    {
        if (_store.GetString(key) is not { } text) return null;
        try
        {
            var values = JsonSerializer.Deserialize<double[]>(text);
            // Any value that is not a two-element array, or is malformed JSON, reads as absent, so
            // the default zone applies.
            return values is { Length: 2 } ? new Point2D(values[0], values[1]) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void WritePoint(string key, Point2D point) =>
        _store.SetString(key, JsonSerializer.Serialize(new[] { point.X, point.Y }));
}
