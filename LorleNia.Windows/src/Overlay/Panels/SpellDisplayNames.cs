using SelroTro.Domain.Localization;

namespace LorleNia.Windows.Overlay.Panels;

/// <summary>Display names for the summoner-spell keys the spell row shows (including the Smite and Teleport aliases).</summary>
public static class SpellDisplayNames
{
    /// <summary>
    /// Several raw keys map to the same display name so variant spells read alike. The lookup is
    /// case-sensitive on the exact key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>
    {
        ["SummonerFlash"] = "Flash",
        ["SummonerDot"] = "Ignite",
        ["SummonerHaste"] = "Ghost",
        ["SummonerBarrier"] = "Barrier",
        ["SummonerBoost"] = "Cleanse",
        ["SummonerExhaust"] = "Exhaust",
        ["SummonerHeal"] = "Heal",
        ["SummonerSmite"] = "Smite",
        ["SummonerSmitePlayerGank"] = "Smite",
        ["SummonerSmiteDuel"] = "Smite",
        ["SummonerTeleport"] = "Teleport",
        ["SummonerTeleportUpgrade"] = "Teleport",
        ["SummonerSnowball"] = "Mark",
        ["SummonerMana"] = "Clarity",
    };

    /// <summary>The display name for a spell key, or the key itself (minus the Summoner prefix) when unknown.</summary>
    public static string Label(string spellKey) =>
        Names.TryGetValue(spellKey, out var name) ? GameText.Spell(name) : spellKey.Replace("Summoner", "", StringComparison.Ordinal);
}
