namespace LorleNia.Windows.Simulation;

/// <summary>What <see cref="LaunchSwitchRecognizer.Classify"/> found among the launch arguments and the exe name.</summary>
public enum LaunchSwitch
{
    /// <summary>No local-only switch: a normal launch.</summary>
    None,
    /// <summary><c>--verify-ui</c> / <c>--verify-overlays</c> or a <c>*.Verify.exe</c> name.</summary>
    Verify,
    /// <summary><c>--simulate-league</c> or a <c>*.Simulate.exe</c> name.</summary>
    Simulate,
    /// <summary>Verification and simulation asked for together.</summary>
    Conflict,
    /// <summary>A malformed or unrecognised verification/simulation switch.</summary>
    NearMiss,
}
