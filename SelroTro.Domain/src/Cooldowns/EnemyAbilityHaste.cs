/*
 * Estimates an enemy's ability haste as a per-champion base plus the summed haste of each listed
 * item id plus a flat bump for the game mode. ResolveMode turns a raw game-mode string and map
 * number into a Mode. HasteBump maps that Mode to its bump. Assumed combines the champion table,
 * the item table and that bump into one number. Apart from the two lookup tables, the class keeps
 * no state, so its methods can be called in any order.
 */
namespace SelroTro.Domain.Cooldowns;

/// <summary>
/// Estimates an enemy's ability haste for remote-cooldown scaling:
/// champion base (<see cref="DefaultRuneHaste"/> when the champion has no entry) + the haste
/// of matched items + a game-mode bump.
/// </summary>
public static class EnemyAbilityHaste
{
    public enum Mode { Standard, Aram, Arena }

    /// <summary>The champion base used when <see cref="ChampRuneHaste"/> has no entry.</summary>
    public const double DefaultRuneHaste = 10.0;

    /// <summary>
    /// A Mode value outside the three named members, such as one cast from an integer, throws here
    /// instead of giving a bump of zero.
    /// </summary>
    public static double HasteBump(this Mode mode) => mode switch
    {
        Mode.Standard => 0.0,
        Mode.Aram => 10.0,
        Mode.Arena => 40.0,
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>
    /// Both inputs may be null. A null map number matches neither map check, and a null game mode
    /// fails the comparison, so the result is Standard.
    /// </summary>
    public static Mode ResolveMode(string? gameMode, int? mapNumber)
    {
        // The map check runs first, so map 12 gives Aram even when the game mode is CHERRY.
        if (mapNumber == 12) return Mode.Aram;
        // Either condition is enough on its own; for example, map 11 with "cherry" in any letter
        // case gives Arena.
        if (mapNumber == 30 || string.Equals(gameMode, "CHERRY", StringComparison.OrdinalIgnoreCase))
            return Mode.Arena;
        return Mode.Standard;
    }

    // Haste per item id; an id this table doesn't know resolves 0.
    public static readonly IReadOnlyDictionary<int, double> ItemHaste = new Dictionary<int, double>
    {
        [1111] = 10.0, [2020] = 10.0, [2022] = 5.0, [2049] = 20.0, [2050] = 15.0,
        [2065] = 15.0, [2502] = 15.0, [2503] = 20.0, [2510] = 20.0, [2520] = 15.0,
        [2522] = 10.0, [2524] = 15.0, [2525] = 20.0, [3003] = 25.0, [3004] = 15.0,
        [3024] = 10.0, [3040] = 25.0, [3042] = 15.0, [3050] = 10.0, [3057] = 10.0,
        [3065] = 10.0, [3067] = 10.0, [3068] = 10.0, [3071] = 20.0, [3074] = 15.0,
        [3078] = 15.0, [3100] = 10.0, [3107] = 15.0, [3108] = 10.0, [3109] = 10.0,
        [3110] = 20.0, [3115] = 15.0, [3118] = 15.0, [3119] = 15.0, [3121] = 15.0,
        [3133] = 10.0, [3137] = 20.0, [3152] = 20.0, [3156] = 15.0, [3158] = 10.0,
        [3165] = 15.0, [3171] = 20.0, [3172] = 30.0, [3177] = 15.0, [3179] = 15.0,
        [3190] = 10.0, [3222] = 15.0, [3430] = 15.0, [3508] = 20.0, [3802] = 10.0,
        [4005] = 20.0, [4011] = 15.0, [4016] = 25.0, [4628] = 25.0, [4629] = 25.0,
        [4633] = 15.0, [4642] = 10.0, [6333] = 15.0, [6609] = 15.0, [6610] = 10.0,
        [6616] = 15.0, [6617] = 20.0, [6620] = 20.0, [6655] = 10.0, [6660] = 5.0,
        [6662] = 15.0, [6664] = 10.0, [6692] = 15.0, [6694] = 15.0, [6696] = 20.0,
        [6697] = 10.0, [6698] = 10.0, [6699] = 10.0, [8010] = 15.0, [8020] = 15.0,
        [223069] = 25.0, [223185] = 10.0, [224403] = 20.0, [226630] = 20.0,
        [228001] = 20.0, [228002] = 20.0, [443061] = 30.0, [443062] = 20.0,
        [443063] = 25.0, [443193] = 15.0, [444636] = 25.0, [444644] = 25.0,
        [446632] = 20.0, [446656] = 25.0, [446691] = 20.0, [446693] = 20.0,
        [447101] = 40.0, [447103] = 30.0, [447104] = 20.0, [447105] = 30.0,
        [447108] = 20.0, [447112] = 20.0, [447113] = 20.0, [447116] = 30.0,
        [447118] = 15.0, [447122] = 25.0, [447123] = 40.0,
    };

    // Champion base haste keyed by champion alias; champions without an entry resolve to
    // DefaultRuneHaste.
    public static readonly IReadOnlyDictionary<string, double> ChampRuneHaste = new Dictionary<string, double>
    {
        ["Lux"] = 18, ["Karma"] = 18, ["Orianna"] = 18, ["Viktor"] = 18, ["Cassiopeia"] = 18,
        ["Anivia"] = 18, ["Ahri"] = 15, ["Syndra"] = 15, ["Veigar"] = 18, ["Vladimir"] = 15,
        ["Swain"] = 18, ["Seraphine"] = 18, ["Ziggs"] = 15, ["Xerath"] = 15, ["VelKoz"] = 15,
        ["Lissandra"] = 18, ["Taliyah"] = 15, ["Zoe"] = 15, ["Janna"] = 18, ["Lulu"] = 18,
        ["Soraka"] = 18, ["Nami"] = 18, ["Sona"] = 18, ["Yuumi"] = 18, ["Renata"] = 18,
        ["Karma2"] = 18, ["Milio"] = 18, ["Ekko"] = 15, ["Sylas"] = 15, ["Maokai"] = 15,
        ["Sejuani"] = 12, ["Amumu"] = 15, ["Zac"] = 12,
    };

    public static double Assumed(string champion, IReadOnlyList<int> itemIds, Mode mode = Mode.Standard)
    {
        // The champion lookup uses the dictionary's default case-sensitive key match, so "lux"
        // misses the table and falls back to DefaultRuneHaste.
        double baseHaste = ChampRuneHaste.TryGetValue(champion, out double b) ? b : DefaultRuneHaste;
        // Unknown ids add 0, an empty list adds 0, and a repeated id is counted once for each time
        // it appears.
        double itemHaste = itemIds.Sum(id => ItemHaste.TryGetValue(id, out double h) ? h : 0.0);
        // Worked example: Lux with items 3158 and 3003 on Aram gives 18 + (10 + 25) + 10 = 63.
        return baseHaste + itemHaste + mode.HasteBump();
    }
}
