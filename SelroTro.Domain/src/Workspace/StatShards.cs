/*
 * Maps a stat shard id to a fixed display name and a relative icon path, both looked up in one
 * static table.
 */
namespace SelroTro.Domain.Workspace;

public static class StatShards
{
    /// <summary>
    /// Any id not in the table, such as 5004, gives null for both name and icon rather than
    /// throwing.
    /// </summary>
    public static string? Name(int id) => Table.TryGetValue(id, out var e) ? e.Name : null;
    public static string? IconPath(int id) => Table.TryGetValue(id, out var e) ? e.Icon : null;

    /// <summary>
    /// Icon paths are relative and contain no "..", so DDragonAssets.Rune accepts them and appends
    /// them under the unversioned img route.
    /// </summary>
    private static readonly Dictionary<int, (string Name, string Icon)> Table = new()
    {
        [5001] = ("Health Scaling", "perk-images/StatMods/StatModsHealthScalingIcon.png"),
        [5002] = ("Armor", "perk-images/StatMods/StatModsArmorIcon.png"),
        [5003] = ("Magic Resist", "perk-images/StatMods/StatModsMagicResIcon.png"),
        [5005] = ("Attack Speed", "perk-images/StatMods/StatModsAttackSpeedIcon.png"),
        [5007] = ("Ability Haste", "perk-images/StatMods/StatModsCDRScalingIcon.png"),
        [5008] = ("Adaptive Force", "perk-images/StatMods/StatModsAdaptiveForceIcon.png"),
        [5010] = ("Move Speed", "perk-images/StatMods/StatModsMovementSpeedIcon.png"),
        [5011] = ("Health", "perk-images/StatMods/StatModsHealthPlusIcon.png"),
        [5013] = ("Tenacity and Slow Resist", "perk-images/StatMods/StatModsTenacityIcon.png"),
    };
}
