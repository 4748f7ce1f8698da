using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelroTro.Domain.LiveClient;

namespace SelroTro.Domain.Cooldowns;

/// <summary>
/// Summoner-spell base cooldowns and the haste that shortens them:
/// cooldown = base × 100 ÷ (100 + haste), where haste is <see cref="IonianSsh"/> when the
/// player owns item 3158, plus <see cref="AramAuraSsh"/> on ARAM. Teleport switches to its
/// level-scaled cooldown once the game time reaches <see cref="TeleportScaling.UnleashedAt"/>.
/// </summary>
public sealed class SummonerCooldowns
{
    /// <summary>The game patch the table was built for.</summary>
    public string TargetPatch { get; }

    /// <summary>Haste granted by item 3158.</summary>
    public double IonianSsh { get; }

    /// <summary>Extra haste on ARAM; null when the data carries none.</summary>
    public double? AramAuraSsh { get; }

    /// <summary>Teleport's level-scaled cooldown; null when the data carries none.</summary>
    public TeleportScaling? Teleport { get; }

    /// <summary>Base cooldown per spell key.</summary>
    public IReadOnlyDictionary<string, double> Spells { get; }

    [JsonConstructor]
    public SummonerCooldowns(
        string targetPatch,
        double ionianSsh,
        IReadOnlyDictionary<string, double> spells,
        double? aramAuraSsh = null,
        TeleportScaling? teleport = null)
    {
        TargetPatch = targetPatch;
        IonianSsh = ionianSsh;
        Spells = spells;
        AramAuraSsh = aramAuraSsh;
        Teleport = teleport;
    }

    /// <summary>
    /// Spells is empty, so EffectiveCd returns null for every key.
    /// </summary>
    public static readonly SummonerCooldowns Empty =
        new("", 0.0, new Dictionary<string, double>(), null, null);

    /// <summary>The cooldown of a spell for a player with these items; null for an unknown
    /// spell key.</summary>
    public double? EffectiveCd(string spellKey, IReadOnlyList<LiveItem> items, double gameTime = 0, int? level = null, bool aram = false)
    {
        if (!Spells.TryGetValue(spellKey, out double baseCd)) return null;
        // Before UnleashedAt, Teleport keeps its base entry from Spells; the scaling applies only
        // once gameTime reaches it.
        if (spellKey == "SummonerTeleport" && Teleport is { } teleport && gameTime >= teleport.UnleashedAt)
            baseCd = teleport.Cd(level);
        // Owning several copies of 3158 still grants IonianSsh once.
        double haste = items.Any(i => i.ItemId == 3158) ? IonianSsh : 0.0;
        if (aram) haste += AramAuraSsh.GetValueOrDefault();
        // For example, a base of 300 with a haste of 18 gives 300 × 100 ÷ 118 ≈ 254.2.
        return baseCd * 100.0 / (100.0 + haste);
    }

    /// <summary>The spell key inside a raw spell name: the first '_'-separated token that
    /// starts with "Summoner" (other than "SummonerSpell"), with every Smite and Teleport
    /// variant folded to its base key; null when there is none.</summary>
    public static string? SpellKey(string raw)
    {
        string? token = raw.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(t => t.StartsWith("Summoner", StringComparison.Ordinal) && t != "SummonerSpell");
        if (token is null) return null;
        // Checking the prefix folds every suffixed Smite or Teleport token into the key used by
        // the Spells table.
        if (token.StartsWith("SummonerSmite", StringComparison.Ordinal)) return "SummonerSmite";
        if (token.StartsWith("SummonerTeleport", StringComparison.Ordinal)) return "SummonerTeleport";
        return token;
    }

    /// <summary>Teleport's cooldown as a linear function of level:
    /// cd(l) = MaxCd − (l − 1) × (MaxCd − MinCd)/17, with l clamped to [1,18].</summary>
    public sealed class TeleportScaling
    {
        public double UnleashedAt { get; }
        public double MaxCd { get; }
        public double MinCd { get; }
        [JsonConstructor]
        public TeleportScaling(double unleashedAt, double maxCd, double minCd)
        { UnleashedAt = unleashedAt; MaxCd = maxCd; MinCd = minCd; }

        /// <summary>The level's cooldown; <see cref="MinCd"/> when the level is unknown.</summary>
        public double Cd(int? level) => level is null
            ? MinCd
            : MaxCd - (Math.Min(Math.Max(level.Value, 1), 18) - 1) * (MaxCd - MinCd) / 17.0;
    }
}

/// <summary>
/// Loads summoner-cooldowns.json from the assembly's embedded resources;
/// <see cref="SummonerCooldowns.Empty"/> when it is missing or unreadable.
/// </summary>
public sealed class SummonerCooldownsLoader
{
    private const string ResourceFileName = "summoner-cooldowns.json";
    public SummonerCooldownsLoader() { }

    public SummonerCooldowns Load()
    {
        try
        {
            Assembly assembly = typeof(SummonerCooldownsLoader).Assembly;
            // Matching by suffix means the resource is found whatever its namespace prefix; if
            // several names match, the first is used.
            string? name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(ResourceFileName, StringComparison.Ordinal));
            if (name is null) return SummonerCooldowns.Empty;
            using Stream? stream = assembly.GetManifestResourceStream(name);
            if (stream is null) return SummonerCooldowns.Empty;
            // Case-insensitive matching lets camelCase JSON keys bind to the constructor
            // parameters.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<SummonerCooldowns>(stream, options) ?? SummonerCooldowns.Empty;
        }
        catch (Exception) { return SummonerCooldowns.Empty; } // a bad resource must never take the app down
    }
}
