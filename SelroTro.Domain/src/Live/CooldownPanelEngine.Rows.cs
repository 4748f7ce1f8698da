using SelroTro.Domain.Cooldowns;
using SelroTro.Domain.Workspace;

namespace SelroTro.Domain.Live;

public sealed partial class CooldownPanelEngine
{
    /// <summary>
    /// One row per enemy, in snapshot order (the row id is the enemy index the Mark methods take):
    /// the champion's catalog key, both summoner-spell cells and, once its data has loaded, the
    /// ult cell. Called under <c>_sync</c>.
    /// </summary>
    private void RebuildRows(double gameTime)
    {
        var rows = new List<EnemyRow>(_enemies.Count);
        for (var i = 0; i < _enemies.Count; i++)
        {
            var player = _enemies[i];
            var cells = new List<SpellCell>(2);
            AddSpellCell(cells, i, 0, player.SummonerSpells?.SummonerSpellOne, gameTime);
            AddSpellCell(cells, i, 1, player.SummonerSpells?.SummonerSpellTwo, gameTime);
            var withIcons = cells.Select(c => c with { IconUrl = DDragonAssets.SummonerSpell(Version, c.SpellKey) }).ToList();

            UltCell? ult = null;
            if (_ults.TryGetValue(player.ChampionName, out var info))
            {
                ult = new UltCell(
                    info.SpellId,
                    _tracker.Remaining(new CooldownTracker.Key(i, 2), gameTime),
                    info.Trackable,
                    player.Level is int level && UltInfo.Rank(level) is not null);
            }

            // The catalog id is the portrait and label key; an unknown champion gets none.
            var key = _catalog.ByName.TryGetValue(player.ChampionName, out var champion) ? champion.Id : "";
            rows.Add(new EnemyRow(i, key, ult, withIcons));
        }
        Rows = rows;
    }
}
