/*
 * Pairs two spell entries, each turning its raw display name into a key through SummonerCooldowns.
 */
using System.Text.Json.Serialization;
using SelroTro.Domain.Cooldowns;

namespace SelroTro.Domain.LiveClient;

public sealed record LiveSummonerSpells(LiveSummonerSpell SummonerSpellOne, LiveSummonerSpell SummonerSpellTwo);

public sealed record LiveSummonerSpell(string? RawDisplayName = null)
{
    /// <summary>
    /// A null name skips the lookup and yields a null key.
    /// </summary>
    public string? SpellKey => RawDisplayName is null ? null : SummonerCooldowns.SpellKey(RawDisplayName);
}
