/*
 * Translates BlitzQueue and BlitzRole into the strings and queue ids that BlitzBuildRequest sends
 * in its URL and expects back, and converts champion-select MetaRole values into BlitzRole.
 */
#nullable enable
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Blitz;

/// <summary>
/// Local scope to wire literals. Request literals and response/expected
/// literals can differ, and each has its own mapping; an unmapped member throws.
/// </summary>
public static class BlitzScopeLiterals
{
    /// <summary>
    /// Supplies the queue_id query value; the same queue is also checked by its numeric id from
    /// ResponseQueueId.
    /// </summary>
    public static string RequestLiteral(this BlitzQueue queue) => queue switch
    {
        BlitzQueue.RankedSolo => "RANKED_SOLO_5X5",
        BlitzQueue.Aram => "HOWLING_ABYSS_ARAM",
        _ => throw new ArgumentOutOfRangeException(nameof(queue)),
    };

    /// <summary>The queue id the endpoint answers with.</summary>
    public static int ResponseQueueId(this BlitzQueue queue) => queue switch
    {
        BlitzQueue.RankedSolo => 420,
        BlitzQueue.Aram => 450,
        _ => throw new ArgumentOutOfRangeException(nameof(queue)),
    };

    /// <summary>
    /// Used only for individual_position, which the URL adds just for RankedSolo.
    /// </summary>
    public static string RequestLiteral(this BlitzRole role) => role switch
    {
        BlitzRole.Top => "TOP",
        BlitzRole.Jungle => "JUNGLE",
        BlitzRole.Mid => "MID",
        BlitzRole.Bot => "BOT",
        BlitzRole.Support => "SUPPORT",
        _ => throw new ArgumentOutOfRangeException(nameof(role)),
    };

    /// <summary>
    /// Feeds ExpectedResponseRole, so a Mid request sent as "MID" must come back as "MIDDLE".
    /// </summary>
    public static string ResponseLiteral(this BlitzRole role) => role switch
    {
        BlitzRole.Top => "TOP",
        BlitzRole.Jungle => "JUNGLE",
        BlitzRole.Mid => "MIDDLE",
        BlitzRole.Bot => "BOTTOM",
        BlitzRole.Support => "UTILITY",
        _ => throw new ArgumentOutOfRangeException(nameof(role)),
    };

    /// <summary>
    /// Unlike the other mappings, an unmapped role yields null instead of throwing; Create then
    /// rejects RankedSolo, while Aram requires that null role.
    /// </summary>
    public static BlitzRole? FromMetaRole(MetaRole role) => role switch
    {
        MetaRole.Top => BlitzRole.Top,
        MetaRole.Jungle => BlitzRole.Jungle,
        MetaRole.Mid => BlitzRole.Mid,
        MetaRole.Adc => BlitzRole.Bot,
        MetaRole.Support => BlitzRole.Support,
        _ => null,
    };
}
