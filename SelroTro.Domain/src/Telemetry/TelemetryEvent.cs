namespace SelroTro.Domain.Telemetry;

/// <summary>The feature a telemetry event belongs to.</summary>
public enum TelemetryFeature
{
    /// <summary>
    /// These categories are the closed set of telemetry values; adding a member widens what events
    /// can report.
    /// </summary>
    RuneApply,
    ItemExport,
    ChampionStudy,
    ScoutExpand,
    SpellTracker,
    PanelDrag,
}

/// <summary>Where a telemetry event was observed.</summary>
public enum TelemetrySource
{
    Opgg,
    Ddragon,
    Lcu,
    LiveClient,
}

/// <summary>The outcome class of a telemetry event.</summary>
public enum TelemetryOutcome
{
    Ok,
    Timeout,
    /// <summary>
    /// Http, Timeout and Parse separate transport, deadline and payload failures for one source.
    /// </summary>
    Http,
    Parse,
    Unsupported,
}

/// <summary>The game phase a telemetry event happened in.</summary>
public enum TelemetryPhase
{
    Idle,
    Client,
    Draft,
    InGame,
}
