namespace SelroTro.Domain.Builds;

// A subset of Riot Data Dragon's champion.json: the per-champion tags + attack/magic ratings that drive
// the threat profile. Keyed by English display name (what the Live Client returns).
public sealed record ChampionInfo(IReadOnlyList<string> Tags, int Attack, int Magic, string Id = "", int? NumericId = null);
public sealed record ChampionCatalog(IReadOnlyDictionary<string, ChampionInfo> ByName, string Patch)
{
    /// <summary>
    /// Shared empty catalog with a blank patch; every name lookup against it misses.
    /// </summary>
    public static readonly ChampionCatalog Empty = new(new Dictionary<string, ChampionInfo>(), "");
}

// Per enemy_ccCoverage: the count + how we got it.
//   Exact(n)   - every enemy connected and reported 429: an authoritative count (n = 0 is a real "they have no hard CC").
//   AtLeast(n) - ≥1 enemy timed out (no 429), so the sum of what we did hear is a lower bound: n = 0 means
//                "unknown", n > 0 still contributes. Never a confident "0" / "no hard CC".
public abstract record CCCoverage
{
    /// <summary>
    /// Private constructor keeps the two nested records as the only subtypes.
    /// </summary>
    private CCCoverage() { }

    public sealed record ExactCoverage(int Value) : CCCoverage;
    public sealed record AtLeastCoverage(int Value) : CCCoverage;

    // Only the two nested cases can exist (the constructor is private); anything else is unreachable.
    public int Count => this switch
    {
        ExactCoverage e    => e.Value,
        AtLeastCoverage a  => a.Value,
        _                  => throw new InvalidOperationException("unreachable CCCoverage case")
    };
    /// <summary>
    /// True only for AtLeast, where a zero count means unknown rather than none.
    /// </summary>
    public bool IsPartial => this is AtLeastCoverage;

    public static CCCoverage Exact(int n)    => new ExactCoverage(n);
    public static CCCoverage AtLeast(int n)  => new AtLeastCoverage(n);
}
// AdWeight/ApWeight/DamageAmbiguous are derived.
public sealed record ThreatProfile(int AdCount, int ApCount, int MixedCount, int UnknownCount, CCCoverage CcCoverage, bool AssassinThreat)
{
    /// <summary>
    /// A mixed champion counts half to each side: 2 AD, 1 AP, 2 mixed gives 3.0 AD and 2.0 AP.
    /// </summary>
    public double AdWeight => AdCount + 0.5 * MixedCount;
    public double ApWeight => ApCount + 0.5 * MixedCount;
    // |AdWeight - ApWeight| < 1 -> damage-neutral.
    public bool DamageAmbiguous => Math.Abs(AdWeight - ApWeight) < 1;
}
