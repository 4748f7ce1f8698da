namespace LorleNia.Windows.Shell;

/// <summary>The main window's tabs; <see cref="AppTabExtensions.AllCases"/> gives their order.</summary>
public enum AppTab
{
    Live,
    Home,
    Phone,
    Account,
    WhatsNew,
    Settings,
}

/// <summary>Where the lane-opponent matchup lookup stands for the draft actions.</summary>
public enum MatchupLoadState
{
    /// <summary>No opponent to look up.</summary>
    None,
    Loading,
    /// <summary>The source answered without data for this pair.</summary>
    NoData,
    Served,
    /// <summary>The lookup failed in a way a retry may fix.</summary>
    Transient,
}

public enum DraftTimerKind
{
    Unknown,
    Running,
    Expired,
    Infinite,
}

public enum FeedbackPhase
{
    Editing,
    Sending,
    Sent,
    Failed,
}

public enum SurveyPhase
{
    Editing,
    Sending,
    Sent,
}

/// <summary>The in-game build guide's state on the Live tab.</summary>
public enum InGameGuideState
{
    /// <summary>Not in a game, or the champion is not known yet.</summary>
    Waiting,
    /// <summary>In game; the popular build is still loading.</summary>
    Loading,
    /// <summary>A game mode without a build guide (Arena).</summary>
    UnsupportedMode,
    /// <summary>The popular build is there.</summary>
    Loaded,
    Unavailable,
    UnavailableRetrying,
}

/// <summary>The champion study panel's state.</summary>
public enum StudyPhase
{
    Idle,
    NeedsRole,
    Loading,
    Ready,
    Unavailable,
}

/// <summary>Which key binding the settings screen is capturing, if any.</summary>
public enum KeyCaptureTarget
{
    None,
    Shop,
}

/// <summary>The section shown on the settings screen.</summary>
public enum SettingsTab
{
    General,
}
