using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelroTro.Domain.Cooldowns;

/// <summary>
/// A champion's ult (R) cooldowns by rank, taken from the unscaled Data Dragon base values.
/// Live in-game haste isn't known, so the base, optionally scaled by an assumed ability haste,
/// serves as a conservative estimate.
/// </summary>
public sealed record UltInfo(string SpellId, IReadOnlyList<double> CooldownByRank)
{
    /// <summary>Ults whose first-rank base cooldown is below this are not tracked.</summary>
    public const double MinTrackableUltCd = 30.0;

    /// <summary>
    /// An empty rank list is how Select marks an ult that cannot be tracked.
    /// </summary>
    public bool Trackable => CooldownByRank.Count > 0;

    /// <summary>1-based ult rank at <paramref name="level"/> (ranks up at 6/11/16), or null below level 6.</summary>
    public static int? Rank(int level) =>
        level >= 16 ? 3 : level >= 11 ? 2 : level >= 6 ? 1 : null;

    /// <summary>Exact unscaled base CD at <paramref name="level"/>; null if untrackable / not yet ranked.</summary>
    public double? BaseCd(int level)
    {
        if (!Trackable) return null;
        var r = Rank(level);
        if (r is null) return null;
        var i = r.Value - 1;
        // This bounds check keeps a short rank list from throwing.
        return i >= 0 && i < CooldownByRank.Count ? CooldownByRank[i] : null;
    }

    /// <summary>
    /// Base CD scaled by the assumed ability haste (negative haste counts as zero).
    /// null if there is no base CD at this level.
    /// </summary>
    public double? ConservativeCd(int level, double assumedAbilityHaste)
    {
        var b = BaseCd(level);
        // Haste divides rather than subtracts, so it never drives the cooldown to zero. For
        // example, a base of 100 with 25 haste gives 100*100/125 = 80.
        return b is null ? null : b.Value * 100.0 / (100.0 + Math.Max(0.0, assumedAbilityHaste));
    }

    /// <summary>
    /// Matching is exact and case-sensitive against display names.
    /// </summary>
    public static readonly IReadOnlySet<string> ResetOnTakedown = new HashSet<string> { "Katarina", "Darius", "Pyke", "Master Yi" };
    public static bool ResetsOnTakedown(string championName) => ResetOnTakedown.Contains(championName);

    /// <summary>
    /// Id from <see cref="UltSpellId"/>; cooldowns from spells[3] if it has maxrank 3, at least three
    /// cooldowns and cds[0]≥30, unless spells[3]'s id doesn't end in 'R' while another spell's does.
    /// Otherwise an empty (untrackable) Info. null with fewer than four spells.
    /// </summary>
    public static UltInfo? Select(IReadOnlyList<(string Id, int Maxrank, IReadOnlyList<double> Cooldown)> spells)
    {
        var id = UltSpellId(spells);
        if (id is null) return null;

        // Cooldowns always come from spells[3]; if the R id sits in another slot, they can't be trusted.
        var candidate = spells[3];
        // This is true only when spells[3] lacks the R suffix and some other slot has it. In that
        // case UltSpellId reports that other id, but the cooldowns below would still be read from
        // spells[3].
        var rElsewhere = spells.Where((_, idx) => idx != 3).Any(s => s.Id.EndsWith("R", StringComparison.Ordinal)) &&
                         !candidate.Id.EndsWith("R", StringComparison.Ordinal);

        // Each condition must hold, or the ult is returned with no ranks and is not tracked. That
        // includes a first-rank cooldown below MinTrackableUltCd.
        if (!rElsewhere &&
            candidate.Maxrank == 3 &&
            candidate.Cooldown.Count >= 3 &&
            candidate.Cooldown[0] >= MinTrackableUltCd)
        {
            // Only the first three ranks are kept, so any extra cooldown entries are dropped.
            return new UltInfo(id, candidate.Cooldown.Take(3).ToList());
        }

        // A known id with no cooldowns still tells the caller which spell is the ult, but BaseCd
        // returns null at every level.
        return new UltInfo(id, Array.Empty<double>());
    }

    /// <summary>
    /// The R spell id: spells[3]'s, or the first spell whose id ends in 'R' if spells[3]'s doesn't.
    /// null with fewer than four spells.
    /// </summary>
    public static string? UltSpellId(IReadOnlyList<(string Id, int Maxrank, IReadOnlyList<double> Cooldown)> spells)
    {
        // Below four spells, spells[3] does not exist, so both this method and Select return null.
        if (spells.Count < 4) return null;

        // Default spells[3] (base R id).
        var candidate = spells[3];
        if (!candidate.Id.EndsWith("R", StringComparison.Ordinal))
        {
            var first = spells.FirstOrDefault(s => s.Id.EndsWith("R", StringComparison.Ordinal));
            // The tuple defaults to a null Id when no spell ends in 'R', so the code falls back to
            // spells[3].
            if (first.Id != null) return first.Id;
        }

        return candidate.Id;
    }
}

/// <summary>
/// Fetches a champion's ult cooldown data from Data Dragon with a 15 s timeout.
/// Returns null for an unknown champion; throws on an HTTP failure.
/// </summary>
public sealed class UltCooldownsLoader : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<UltInfo?> LoadAsync(string championId, string version, CancellationToken cancellationToken = default)
    {
        // Empty inputs would build a malformed URL, so they return null without any request.
        if (string.IsNullOrEmpty(championId) || string.IsNullOrEmpty(version)) return null;
        var url = $"https://ddragon.leagueoflegends.com/cdn/{version}/data/en_US/champion/{championId}.json";
        using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // A non-success status throws here rather than returning null, so callers can tell a
        // failed request from an unknown champion.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var file = await JsonSerializer.DeserializeAsync<DdChampFile>(stream, options, cancellationToken).ConfigureAwait(false)
                   ?? throw new JsonException("empty ddragon champion payload");
        // The data dictionary is keyed by the champion id used in the URL.
        if (!file.Data.TryGetValue(championId, out var champ)) return null;
        // The list is copied into tuples so that Select stays independent of the JSON types.
        return UltInfo.Select(champ.Spells.Select(s => (s.Id, s.Maxrank, (IReadOnlyList<double>)s.Cooldown)).ToList());
    }

    /// <summary>Data Dragon champion payload: data.{ChampionId}.spells[].</summary>
    private sealed class DdChampFile
    {
        [JsonPropertyName("data")]
        public Dictionary<string, DdChamp> Data { get; set; } = new();
    }

    private sealed class DdChamp
    {
        [JsonPropertyName("spells")]
        public List<DdSpell> Spells { get; set; } = new();
    }

    private sealed class DdSpell
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("maxrank")]
        public int Maxrank { get; set; }

        [JsonPropertyName("cooldown")]
        public List<double> Cooldown { get; set; } = new();
    }

    public void Dispose() => _http.Dispose();
}
