/*
 * Tracks spell recommendation fetches per me|role|enemy key with three stores: cached results,
 * in-flight keys and retry deadlines. A caller calls Begin, keeps Generation, then calls Complete
 * or Fail with it. Their bool tells whether the result still belongs to the current generation.
 */
namespace SelroTro.Domain.ChampSelect;

public sealed class SpellRecState
{
    public int Generation { get; private set; }
    private readonly Dictionary<string, IReadOnlyList<SpellRec>> _cache = new();
    private readonly HashSet<string> _inFlight = new();
    private readonly Dictionary<string, DateTimeOffset> _retryAt = new();

    public static string Key(string me, MetaRole role, string enemy) => $"{me}|{role.RawValue()}|{enemy}";

    /// <summary>
    /// Bumps Generation and clears in-flight keys but keeps the cache and retry deadlines. Fetches
    /// started earlier still fill the cache and then return false.
    /// </summary>
    public void Reset()
    {
        Generation++;
        _inFlight.Clear();
    }

    public bool TryGetCached(string key, out IReadOnlyList<SpellRec> spells) =>
        _cache.TryGetValue(key, out spells!);

    public bool Begin(string key)
    {
        if (_cache.ContainsKey(key) || _inFlight.Contains(key)) return false;
        _inFlight.Add(key);
        return true;
    }

    public void Release(string key) => _inFlight.Remove(key);

    /// <summary>
    /// Refuses before the recorded retry time, e.g. retryAt 10:00:30 with now 10:00:20 gives false.
    /// </summary>
    public bool Begin(string key, DateTimeOffset now)
    {
        if (_retryAt.TryGetValue(key, out var at) && now < at) return false;
        return Begin(key);
    }

    public bool Fail(string key, int generation, DateTimeOffset retryAt)
    {
        _inFlight.Remove(key);
        _retryAt[key] = retryAt;
        return generation == Generation;
    }

    /// <summary>
    /// A key is retrying when a failure was recorded and no result is cached yet.
    /// </summary>
    public bool IsRetrying(string key) => _retryAt.ContainsKey(key) && !_cache.ContainsKey(key);

    public bool Complete(string key, int generation, IReadOnlyList<SpellRec> spells)
    {
        _inFlight.Remove(key);
        _retryAt.Remove(key);
        _cache[key] = spells;
        return generation == Generation;
    }
}
