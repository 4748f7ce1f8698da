#nullable enable
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelroTro.Domain.Blitz;

/// <summary>
/// A validated query-object URL: host, path and every parameter come from
/// constants, the value parameters from validated enums.
/// </summary>
public sealed record BlitzBuildRequest
{
    /// <summary>The one host. Never a line argument, never environment.</summary>
    public const string Endpoint = "https://data.v2.iesdev.com/api/v1/query_objects/prod/lol/champion_builds_tags";

    /// <summary>
    /// A scope is queue-specific: RANKED_SOLO_5X5 and HOWLING_ABYSS_ARAM
    /// share no data combinations and are never dragged into each other.
    /// </summary>
    public static BlitzBuildRequest? Create(int championId, BlitzQueue queue, BlitzRole? role, int? matchupChampionId = null)
    {
        // Champion ids must be positive; zero and negative values yield no request.
        if (championId <= 0) return null;
        // A matchup must name a different, positive champion; a champion matched against itself is
        // rejected.
        if (matchupChampionId is { } enemy && (enemy <= 0 || enemy == championId)) return null;
        // Ranked requires a role; ARAM accepts neither a role nor a matchup. Every other
        // combination yields null.
        return queue switch
        {
            BlitzQueue.RankedSolo when role is not null => new BlitzBuildRequest(championId, queue, role, matchupChampionId),
            BlitzQueue.Aram when role is null && matchupChampionId is null => new BlitzBuildRequest(championId, queue, null, null),
            _ => null,
        };
    }

    private BlitzBuildRequest(int championId, BlitzQueue queue, BlitzRole? role, int? matchupChampionId)
    {
        ChampionId = championId;
        Queue = queue;
        Role = role;
        MatchupChampionId = matchupChampionId;
    }

    public int ChampionId { get; }
    public BlitzQueue Queue { get; }
    public BlitzRole? Role { get; }
    public int? MatchupChampionId { get; }

    /// <summary>What a Ranked build block's own building_position must equal.</summary>
    public string ExpectedResponseRole => Role?.ResponseLiteral() ?? "ALL";

    /// <summary>
    /// With no matchup set, the expected matchup is "ALL".
    /// </summary>
    public string ExpectedMatchup => MatchupChampionId?.ToString(CultureInfo.InvariantCulture) ?? "ALL";

    /// <summary>
    /// Only Ranked queries set build_tier, so only they carry an expected tier.
    /// </summary>
    public string? ExpectedBuildTier => Queue is BlitzQueue.RankedSolo ? "Standard" : null;

    public System.Uri Url
    {
        get
        {
            var query = new List<string> { "champion_id=" + ChampionId.ToString(CultureInfo.InvariantCulture), "queue_id=" + Queue.RequestLiteral() };
            // An ARAM URL carries only the champion and the queue.
            if (Queue is BlitzQueue.RankedSolo && Role is { } role)
            {
                query.Add("build_tier=Standard");
                query.Add("individual_position=" + role.RequestLiteral());
                if (MatchupChampionId is { } enemy) query.Add("match_up_champion_id=" + enemy.ToString(CultureInfo.InvariantCulture));
            }
            // Every value is an invariant-culture integer or a constant literal, so no escaping is
            // needed.
            return new System.Uri(Endpoint + "?" + string.Join("&", query));
        }
    }
}
