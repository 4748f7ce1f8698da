/*
 * Score counts default to zero; Takedowns adds kills and assists, so 3+4=7.
 */
using System.Text.Json.Serialization;

namespace SelroTro.Domain.LiveClient;

public sealed record LiveScores(int Kills = 0, int Assists = 0, int CreepScore = 0)
{
    public int Takedowns => Kills + Assists;
}
