using System.Net.Http;
using System.Text.Json;
using SelroTro.Domain.Relaunch;

namespace SelroTro.Domain.Telemetry;

/// <summary>
/// Counts what the usage ping reports: features used, source outcomes, and app ticks spent in
/// each game phase (the phase follows the observed gameflow). <see cref="TakeSnapshot"/> hands the
/// counts over and starts afresh. Thread-safe.
/// </summary>
public sealed class UsageTelemetry
{
    private readonly object _gate = new();
    private Dictionary<TelemetryFeature, int> _features = new();
    private Dictionary<(TelemetrySource, TelemetryOutcome), int> _sources = new();
    private Dictionary<TelemetryPhase, int> _phaseTicks = new();

    private TelemetryPhase _phase = TelemetryPhase.Idle;

    public sealed record Snapshot(
        IReadOnlyDictionary<TelemetryFeature, int> Features,
        IReadOnlyDictionary<(TelemetrySource Source, TelemetryOutcome Outcome), int> Sources,
        IReadOnlyDictionary<TelemetryPhase, int> PhaseTicks);

    public void Feature(TelemetryFeature feature)
    {
        lock (_gate) _features[feature] = _features.GetValueOrDefault(feature) + 1;
    }

    public void Source(TelemetrySource source, TelemetryOutcome outcome)
    {
        lock (_gate) _sources[(source, outcome)] = _sources.GetValueOrDefault((source, outcome)) + 1;
    }

    /// <summary>One app tick, counted against the current phase.</summary>
    public void Tick()
    {
        lock (_gate) _phaseTicks[_phase] = _phaseTicks.GetValueOrDefault(_phase) + 1;
    }

    /// <summary>Unreachable client → Idle; no game → Client; champ select → Draft; a loading or running game → InGame.</summary>
    public void ObserveGameflow(GameflowFetch fetch)
    {
        var phase = fetch switch
        {
            GameflowFetch.SessionFetch { Session: var s } when s.IsLoadingOrInGame => TelemetryPhase.InGame,
            GameflowFetch.SessionFetch { Session.Phase: "ChampSelect" } => TelemetryPhase.Draft,
            GameflowFetch.UnreachableFetch => TelemetryPhase.Idle,
            _ => TelemetryPhase.Client,
        };
        lock (_gate) _phase = phase;
    }

    public Snapshot TakeSnapshot()
    {
        lock (_gate)
        {
            var snapshot = new Snapshot(_features, _sources.ToDictionary(kv => kv.Key, kv => kv.Value), _phaseTicks);
            _features = new();
            _sources = new();
            _phaseTicks = new();
            return snapshot;
        }
    }
}

/// <summary>
/// The ambient hook the library's features and sources report through. Reports go nowhere while
/// <see cref="Current"/> is null (telemetry not wired).
/// </summary>
public static class UsageTelemetryHooks
{
    private static UsageTelemetry? _current;

    public static UsageTelemetry? Current
    {
        get => Volatile.Read(ref _current);
        set => Volatile.Write(ref _current, value);
    }

    public static void Feature(TelemetryFeature feature) => Current?.Feature(feature);

    public static void Source(TelemetrySource source, TelemetryOutcome outcome) => Current?.Source(source, outcome);

    /// <summary>The outcome class of a failed source call.</summary>
    public static TelemetryOutcome Classify(Exception ex) => ex switch
    {
        TaskCanceledException or TimeoutException => TelemetryOutcome.Timeout,
        JsonException or FormatException or InvalidOperationException => TelemetryOutcome.Parse,
        NotSupportedException => TelemetryOutcome.Unsupported,
        _ => TelemetryOutcome.Http,
    };
}
