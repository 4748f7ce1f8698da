namespace SelroTro.Domain.Ranked;

/// <summary>
/// An enrolled summoner's solo-queue ladder position — tier, division,
/// league points, and win/loss — as read from their public op.gg
/// `summoner-profile` page.
/// </summary>
public sealed record SummonerRankSnapshot(
    string Tier,
    int? Division,
    int? Lp,
    int Wins,
    int Losses)
{
    /// <summary>
    /// Integer win rate 0–100, or null with no solo games.
    /// </summary>
    public int? WinRatePercent
    {
        get
        {
            int games = Wins + Losses;
            if (games <= 0)
                return null;
            // Rounds half to even: 1 win of 8 games gives 12.5, reported as 12; 2 of 3 gives
            // 66.67, reported as 67.
            return (int)Math.Round((double)Wins / games * 100.0);
        }
    }

    /// <summary>
    /// Compact badge text, e.g. "GOLD 2 · 45 LP". The division and the
    /// LP part are left out when absent.
    /// </summary>
    public string ShortLabel
    {
        get
        {
            string label = Tier switch
            {
                "GRANDMASTER" => "GM",
                "CHALLENGER" => "CHALL",
                _ => Tier.Length <= 4 ? Tier : Tier[..4],
            };

            // A zero division or zero LP is still shown; only null is left out.
            if (Division is int division)
                label += $" {division}";
            if (Lp is int lp)
                label += $" · {lp} LP";
            return label;
        }
    }
}
