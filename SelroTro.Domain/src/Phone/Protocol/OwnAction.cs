using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// The local player's own current draft action; <c>null</c> at a use site means no action
/// belongs to this player right now.
/// </summary>
/// <param name="ActionID">The client's own action identifier.</param>
/// <param name="Type">Pick, ban, hover/highlight, or an unmodeled future type.</param>
/// <param name="IsInProgress">Whether this action is the one currently being acted on.</param>
/// <param name="Completed">Whether this action has already been committed.</param>
/// <param name="ChampionID">The champion this action targets, or <c>null</c> before any selection is hovered/committed.</param>
public sealed record OwnAction(
    long ActionID,
    ActionType Type,
    bool IsInProgress,
    bool Completed,
    long? ChampionID)
{
    /// <summary>
    /// The own action is written field by field; a missing ChampionID means nothing is hovered or
    /// committed yet.
    /// </summary>
    internal JObject ToJson() => new JObject()
        .Int("actionID", ActionID)
        .Enum("type", Type)
        .Bool("isInProgress", IsInProgress)
        .Bool("completed", Completed)
        .OptInt("championID", ChampionID);

    /// <summary>Rebuilds from a decoded object; see CandidateDescriptor.FromJson for the strictness contract.</summary>
    internal static OwnAction FromJson(JsonElement e)
    {
        // Rejects non-object input before any required field is read.
        WireRead.Object(e);
        // IsInProgress and Completed are both booleans and sit next to each other, so their order
        // must match the constructor or the two flags get swapped without any error.
        return new OwnAction(
            WireRead.Int(e, "actionID"),
            WireRead.Enum<ActionType>(e, "type"),
            WireRead.Bool(e, "isInProgress"),
            WireRead.Bool(e, "completed"),
            WireRead.OptInt(e, "championID"));
    }
}
