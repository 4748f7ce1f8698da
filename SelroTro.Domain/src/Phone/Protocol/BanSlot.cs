using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>One entry of a team's own bans: team is given, championID null until filled.</summary>
/// <param name="ChampionID">The banned champion, or <c>null</c> while the slot is still open.</param>
public sealed record BanSlot(Team Team, long? ChampionID)
{
    /// <summary>
    /// An open slot keeps championID null on the wire, which stays distinct from any real champion
    /// ID.
    /// </summary>
    internal JObject ToJson() => new JObject()
        .Enum("team", Team)
        .OptInt("championID", ChampionID);

    /// <summary>Rebuilds from a decoded object; see CandidateDescriptor.FromJson for the strictness contract.</summary>
    internal static BanSlot FromJson(JsonElement e)
    {
        // Rejects a non-object element before reading team or championID.
        WireRead.Object(e);
        return new BanSlot(
            WireRead.Enum<Team>(e, "team"),
            WireRead.OptInt(e, "championID"));
    }
}
