/*
 * Fetches the raw lane-list text by calling the lane meta tool once for all positions in English.
 */
using SelroTro.Domain.Opgg;

namespace SelroTro.Domain.Workspace;

public sealed class OpggLaneIndexFetcher(OpggMcpClient client) : ILaneIndexFetcher
{
    /// <summary>
    /// RequestFields narrows each lane's rows to champion and role_rate, the only fields
    /// LaneIndexDecoder reads.
    /// </summary>
    public Task<string> FetchLaneListTextAsync(CancellationToken ct) =>
        client.CallToolAsync(
            "lol_list_lane_meta_champions",
            new Dictionary<string, object?>
            {
                ["position"] = "all",
                ["lang"] = "en_US",
                ["desired_output_fields"] = LaneIndexDecoder.RequestFields,
            },
            ct);
}
