using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// The conservatively-classified outcome of a phone/driver command.
/// This is the Selrotro-facing
/// classification the CDP bridge reports; it is deliberately NOT the CDP
/// transport error. Kind names and the <see cref="RefusalCode"/> vocabulary are
/// fixed by the contract's acceptance criteria.
/// </summary>
/// <param name="Kind">The conservative outcome classification.</param>
/// <param name="Code">The refusal reason; meaningful only for NotSubmitted.</param>
/// <param name="Message">Human-readable detail; never branched on by the engine.</param>
public sealed record CommandOutcome(OutcomeKind Kind, RefusalCode? Code, string Message)
{
    /// <summary>
    /// False while the outcome may still change (<see cref="OutcomeKind.Submitted"/> or
    /// <see cref="OutcomeKind.Unknown"/>); true for every other kind.
    /// </summary>
    public bool IsSettled => Kind is not (OutcomeKind.Submitted or OutcomeKind.Unknown);

    /// <summary>
    /// The refusal code is required here and only here, so any outcome carrying a code is always
    /// NotSubmitted when built through these factories.
    /// </summary>
    public static CommandOutcome NotSubmitted(RefusalCode code, string message) =>
        new(OutcomeKind.NotSubmitted, code, message);

    /// <summary>
    /// Rejected, Observed, Unknown, Superseded and Submitted never carry a code; their JSON omits
    /// or nulls "code" through OptEnum.
    /// </summary>
    public static CommandOutcome Rejected(string message) => new(OutcomeKind.Rejected, null, message);

    public static CommandOutcome Observed(string message) =>
        new(OutcomeKind.EffectObserved, null, message);

    public static CommandOutcome Unknown(string message) => new(OutcomeKind.Unknown, null, message);

    public static CommandOutcome Superseded(string message) => new(OutcomeKind.Superseded, null, message);

    /// <summary>
    /// Submitted is one of the two unsettled kinds, so callers seeing it must keep waiting for a
    /// later outcome.
    /// </summary>
    public static CommandOutcome Submitted(string message) => new(OutcomeKind.Submitted, null, message);

    /// <summary>
    /// Keys are camelCase and must match the names FromJson reads; renaming one side breaks round
    /// trips.
    /// </summary>
    internal JObject ToJson() => new JObject()
        .Enum("kind", Kind)
        .OptEnum("code", Code)
        .Str("message", Message);

    /// <summary>Rebuilds from a decoded object; "code" is read as an optional enum value.</summary>
    internal static CommandOutcome FromJson(JsonElement e)
    {
        // Checks the element is an object before any field lookup, so a wrong-shaped message fails
        // here rather than mid-construction.
        WireRead.Object(e);
        return new CommandOutcome(
            WireRead.Enum<OutcomeKind>(e, "kind"),
            WireRead.OptEnum<RefusalCode>(e, "code"),
            WireRead.Str(e, "message"));
    }
}
