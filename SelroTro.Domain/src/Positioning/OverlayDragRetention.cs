namespace SelroTro.Domain.Positioning;

/// <summary>The overlay retention rules, extracted from the controller. Pure:
/// the gates are computed by the caller because each one reads live platform state
/// (game detection, capture resolution, foreground window, captured frame identity);
/// these functions only encode the decisions so they can be tested independently of
/// the WPF host.</summary>
public readonly record struct OverlayRetentionGates(
    /// <summary>Settings → Layout gate.</summary>
    bool UserEnabled,
    /// <summary>Game process detected.</summary>
    bool InGame,
    /// <summary>Reposition capture resolved a window/rect for this tick.</summary>
    bool Available,
    /// <summary>The game IS the foreground window.</summary>
    bool GameForeground,
    /// <summary>Captured frame exists.</summary>
    bool FrameKnown,
    /// <summary>Detected mode matches.</summary>
    bool ModeMatches,
    /// <summary>The panel is eligible to show.</summary>
    bool PanelEligible)
{
    /// <summary>Short-circuit AND of all seven gates.</summary>
    public bool AllHold => UserEnabled && InGame && Available && GameForeground
                           && FrameKnown && ModeMatches && PanelEligible;
}

/// <summary>Stateless retention rules.</summary>
public static class OverlayDragRetention
{
    /// <summary>Visible when the trigger wants it and the panel is eligible, or when it is
    /// the captured panel and every retention gate holds.</summary>
    public static bool ShouldShow(bool triggerWants, bool panelEligible,
        bool isCapturedPanel, OverlayRetentionGates gates)
    {
        // The captured panel stays visible without the trigger, but only while every retention
        // gate holds.
        return (triggerWants && panelEligible) || (isCapturedPanel && gates.AllHold);
    }

    /// <summary>Any retention gate break cancels an active drag — releasing a
    /// retained pill would commit geometry for an unresolved card/mode.</summary>
    public static bool ShouldCancel(bool dragActive, OverlayRetentionGates gates) => dragActive && !gates.AllHold;
}
