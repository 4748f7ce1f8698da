using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// The observed state of the client's single global draft timer at one instant.
/// Absence is never encoded as a value: <see cref="RemainingMs"/> and
/// <see cref="TotalMs"/> are <c>null</c> when unknown — notably for the unlimited and
/// pre-resolution phases, realistically the entire observable ban phase.
/// </summary>
/// <param name="Phase">The client's raw phase tag as carried at capture.</param>
/// <param name="RemainingMs">Milliseconds left on the global timer, or <c>null</c> if unlimited or unresolved.</param>
/// <param name="TotalMs">The full configured window in milliseconds, or <c>null</c> if unlimited or unresolved.</param>
/// <param name="IsInfinite">Whether the timer is the unlimited pre-resolution kind.</param>
public sealed record TimerSnapshot(DraftPhase Phase, long? RemainingMs, long? TotalMs, bool IsInfinite)
{
    /// <summary>
    /// Unknown remaining and total times stay null rather than zero, since zero would read as an
    /// expired timer.
    /// </summary>
    internal JObject ToJson() => new JObject()
        .Enum("phase", Phase)
        .OptInt("remainingMs", RemainingMs)
        .OptInt("totalMs", TotalMs)
        .Bool("isInfinite", IsInfinite);

    /// <summary>Rebuilds from a decoded object; see CandidateDescriptor.FromJson for the strictness contract.</summary>
    internal static TimerSnapshot FromJson(JsonElement e)
    {
        // Verifies the object shape first; remainingMs and totalMs may be missing or null, while
        // phase and isInfinite are required.
        WireRead.Object(e);
        // IsInfinite is read separately rather than derived from the null times, so a snapshot may
        // carry both.
        return new TimerSnapshot(
            WireRead.Enum<DraftPhase>(e, "phase"),
            WireRead.OptInt(e, "remainingMs"),
            WireRead.OptInt(e, "totalMs"),
            WireRead.Bool(e, "isInfinite"));
    }
}
