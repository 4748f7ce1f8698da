using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// One champ-select cell reduced to its settled identity: who occupies it and from
/// which team, and what that player has picked. The client exposing the draft adds
/// derived state and other slots freely; Selrotro reads exactly these fields and
/// treats the rest as opaque data.
/// </summary>
/// <param name="ChampionID">
/// The champion this player has picked, or <c>null</c> while the cell shows no
/// picked-champion entry (hover only, nobody there, anonymized).
/// </param>
public sealed record VisibleCell(
    long CellID,
    Team Team,
    string? Position,
    long? ChampionID,
    CellPickState PickState,
    long? Spell1ID,
    long? Spell2ID,
    bool IsLocalPlayer,
    bool IsActing)
{
    /// <summary>
    /// Nullable fields go through OptStr and OptInt so an empty cell keeps championID absent or
    /// null instead of zero.
    /// </summary>
    internal JObject ToJson() => new JObject()
        .Int("cellID", CellID)
        .Enum("team", Team)
        .OptStr("position", Position)
        .OptInt("championID", ChampionID)
        .Enum("pickState", PickState)
        .OptInt("spell1ID", Spell1ID)
        .OptInt("spell2ID", Spell2ID)
        .Bool("isLocalPlayer", IsLocalPlayer)
        .Bool("isActing", IsActing);

    /// <summary>Rebuilds from a decoded object; see CandidateDescriptor.FromJson for the strictness contract.</summary>
    internal static VisibleCell FromJson(JsonElement e)
    {
        // The object check runs first, ahead of nine field reads that would otherwise fail on a
        // non-object.
        WireRead.Object(e);
        // Argument order must follow the record's positional parameters; the two spell IDs and the
        // two booleans share types, so a swap still compiles.
        return new VisibleCell(
            WireRead.Int(e, "cellID"),
            WireRead.Enum<Team>(e, "team"),
            WireRead.OptStr(e, "position"),
            WireRead.OptInt(e, "championID"),
            WireRead.Enum<CellPickState>(e, "pickState"),
            WireRead.OptInt(e, "spell1ID"),
            WireRead.OptInt(e, "spell2ID"),
            WireRead.Bool(e, "isLocalPlayer"),
            WireRead.Bool(e, "isActing"));
    }
}
