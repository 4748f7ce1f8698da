namespace SelroTro.Domain.Phone.Host;

using SelroTro.Domain.Phone.Protocol;

/// <summary>
/// A champ-select action as reported by the local client. This is not the protocol's
/// <see cref="ActionType"/>, which only has Pick and Ban: the client may report further
/// action kinds that have no protocol wire equivalent, so the host keeps its own kind and
/// reports no wire action for the ones it cannot phrase on the wire.
/// </summary>
/// <param name="Id">The client-assigned action id.</param>
/// <param name="IsInProgress">Whether the client reports this action as happening right now.</param>
/// <param name="IsAllyAction">Whether the client reports this action as taken by our own team.</param>
public sealed record ClientAction(
    long Id, 
    long ActorCellID, 
    long ChampionID, 
    bool Completed, 
    bool IsInProgress, 
    bool IsAllyAction, 
    ClientActionKind Kind, 
    string? OtherKindName = null)
{
    /// <summary>
    /// The protocol wire action this maps onto, or null when there is no equivalent.
    /// </summary>
    public ActionType? Wire =>
        this.Kind switch
        {
            ClientActionKind.Pick => ActionType.Pick,
            ClientActionKind.Ban => ActionType.Ban,
            _ => null,
        };
}

/// <summary>
/// One draft seat as reported by the local client. The spell ids are nullable so a seat
/// that omits them maps to "no spell known" rather than an invented zero.
/// </summary>
/// <param name="IsAlly">Whether the client reports this seat as being on our team.</param>
/// <param name="PickIntentChampionID">The hovered champion, not a pick.</param>
public sealed record ClientCell(
    long CellID,
    bool IsAlly,
    string AssignedPosition,
    long ChampionID,
    long PickIntentChampionID,
    long? Spell1ID,
    long? Spell2ID);
