using System.Text.Json;
using System.Text.Json.Serialization;
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Builds;

/// <summary>
/// Live matchup counter-advice from op.gg: takes two champion slugs and a lane, fetches the
/// matchup payload through the injected fetcher and decodes it into a build, rune page, skill
/// order, summoner spells, lane verdict and play tips. Reads are stateless; no caching here.
/// </summary>
public sealed class OpggMatchupProvider : IMatchupBuildProvider, ISummonerSpellRecProvider
{
    /// <summary>(position, my, opponent) → payload text, or null.</summary>
    private readonly Func<string, string, string, CancellationToken, Task<string?>> _fetchText;

    /// <summary>
    /// This overload's fetcher takes no token. Cancellation is honoured only by the check after the
    /// await. With no fetcher every lookup yields null, so every result is "unavailable" rather
    /// than an error.
    /// </summary>
    public OpggMatchupProvider(Func<string, string, string, Task<string?>>? fetchText = null)
    {
        Func<string, string, string, Task<string?>> fetch = fetchText ?? ((_, _, _) => Task.FromResult<string?>(null));
        _fetchText = (p, m, o, _) => fetch(p, m, o);
    }

    public OpggMatchupProvider(Func<string, string, string, CancellationToken, Task<string?>> fetchText)
        => _fetchText = fetchText;

    public Task<MatchupAdvice> FetchMatchupAsync(string myChampion, string opponentChampion, MetaRole role)
        => FetchMatchupAsync(myChampion, opponentChampion, role, CancellationToken.None);

    public async Task<MatchupAdvice> FetchMatchupAsync(string myChampion, string opponentChampion, MetaRole role,
        CancellationToken ct)
    {
        var mine = OpggMetaBuildProvider.OpggChampionKey(myChampion);
        var opponent = OpggMetaBuildProvider.OpggChampionKey(opponentChampion);
        if (mine.Length == 0 || opponent.Length == 0)
            return MatchupAdvice.Unavailable("champion not identified");
        if (role == MetaRole.Unknown)
            return MatchupAdvice.Unavailable("role unknown — op.gg needs a lane");

        // The lane goes first, then my champion, then the opponent's, matching the fetcher's
        // parameter order.
        var text = await _fetchText(role.OpggPosition(), mine, opponent, ct).ConfigureAwait(false);
        // Checked again after the fetch because a token-ignoring fetcher can still return after
        // cancellation. A cancelled call then throws instead of returning advice.
        ct.ThrowIfCancellationRequested();
        if (text is null) return MatchupAdvice.Unavailable("op.gg unavailable");
        return Decode(text, myChampion, opponentChampion, role);
    }

    // ISummonerSpellRecProvider — the matchup payload's data.summoner_spells, projected to SpellRecs.
    // null on a null fetch, no coverage or a malformed payload.
    public Task<IReadOnlyList<SpellRec>?> FetchSummonerSpellsAsync(string my, string opponent, MetaRole role)
        => FetchSummonerSpellsAsync(my, opponent, role, CancellationToken.None);

    public async Task<IReadOnlyList<SpellRec>?> FetchSummonerSpellsAsync(string my, string opponent, MetaRole role,
        CancellationToken ct)
    {
        // Same pairing gate as the matchup advice — without both champs there is no query.
        var mine = OpggMetaBuildProvider.OpggChampionKey(my);
        var theirs = OpggMetaBuildProvider.OpggChampionKey(opponent);
        // The same gate as the matchup advice, but reported as null rather than a reason string.
        if (mine.Length == 0 || theirs.Length == 0 || role == MetaRole.Unknown) return null;

        var text = await _fetchText(role.OpggPosition(), mine, theirs, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return text is null ? null : DecodeSummonerSpells(text);
    }

    public async Task<SpellRecOutcome> FetchSummonerSpellOutcomeAsync(string my, string opponent, MetaRole role,
        CancellationToken ct)
    {
        var mine = OpggMetaBuildProvider.OpggChampionKey(my);
        var theirs = OpggMetaBuildProvider.OpggChampionKey(opponent);
        // Missing champions or lane mean the pairing cannot be asked, which is no coverage, not a
        // failure.
        if (mine.Length == 0 || theirs.Length == 0 || role == MetaRole.Unknown) return SpellRecOutcome.NoCoverage;
        var text = await _fetchText(role.OpggPosition(), mine, theirs, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return text is null ? SpellRecOutcome.Failed("op.gg unavailable") : DecodeSummonerSpellOutcome(text);
    }

    // The payload's summoner_spells arm: the set with the highest pick rate, projected to SpellRecs.
    /// <summary>Decodes a <see cref="SpellRecOutcome"/> retaining truthful no-coverage vs failure semantics.</summary>
    public static SpellRecOutcome DecodeSummonerSpellOutcome(string text)
    {
        Payload? payload;
        try { payload = JsonSerializer.Deserialize<Payload>(text); }
        catch (JsonException) { return SpellRecOutcome.Failed("op.gg data not recognized"); }
        if (payload?.Data is null) return SpellRecOutcome.Failed("op.gg data not recognized");
        var best = Top(payload.Data.SummonerSpells);
        // An empty or absent spell list is reported as no coverage. Only unparseable JSON or a
        // missing data object counts as a failure.
        if (best is null || best.Ids.Count == 0) return SpellRecOutcome.NoCoverage;
        // Ids drive the list. A missing or shorter names list leaves the trailing spells with an
        // empty name rather than dropping them.
        var spells = best.Ids.Select((id, i) => new SpellRec(id, NameAt(best.IdsNames, i))).ToList();
        return new SpellRecOutcome.SpellsCase(spells);
    }

    public static IReadOnlyList<SpellRec>? DecodeSummonerSpells(string text)
    {
        Payload? payload;
        try { payload = JsonSerializer.Deserialize<Payload>(text); }
        catch (JsonException) { return null; }
        if (payload?.Data is null) return null;
        var best = Top(payload.Data.SummonerSpells);
        // Here both no coverage and malformed input collapse to null. Use the outcome variant to
        // tell them apart.
        if (best is null || best.Ids.Count == 0) return null;
        return best.Ids.Select((id, i) => new SpellRec(id, NameAt(best.IdsNames, i))).ToList();
    }

    // The raw payload re-laid-out into the advice the panel renders: the recommended build (callout =
    // the first boots pick), the verdict from the payload's own lane_advantage_champion (none → an even,
    // unverified line), and the keystone / skill order / summoners / tips sections.
    public static MatchupAdvice Decode(string text, string myChampion, string opponentChampion,
        MetaRole role)
    {
        Payload? payload;
        // Malformed JSON is treated like a missing data object, giving one "not recognized"
        // result.
        try { payload = JsonSerializer.Deserialize<Payload>(text); }
        catch (JsonException) { payload = null; }
        if (payload?.Data is null) return MatchupAdvice.Unavailable("op.gg data not recognized");
        var data = payload.Data;

        var coreSet = Top(data.CoreItems);
        var primaryRune = Top(data.Runes);
        // Only a core set with items and a named primary tree are required. Every other section
        // may be missing and simply renders empty or null.
        if (coreSet is null || coreSet.Ids.Count == 0 || primaryRune?.PrimaryPageName is not { Length: > 0 })
            return MatchupAdvice.Unavailable("no op.gg matchup for this pick");
        var starterSet = Top(data.StarterItems);
        var bootsSet = Top(data.Boots);
        var coreIds = new HashSet<int>(coreSet.Ids);
        // Late items whose first id is already a core item are skipped, so the three shown are
        // additions to the core build. Sets with no ids are skipped too.
        var items = (data.LastItems ?? [])
            .Where(s => s.Ids.Count > 0 && !coreIds.Contains(s.Ids[0]))
            .Take(3).Select(Items).ToList();
        var primaryRunePage = RunePageFrom(primaryRune);
        var build = new MetaBuild(
            bootsSet is { Ids.Count: > 0 } s ? new MetaItem(s.Ids[0], NameAt(s.IdsNames, 0)) : null,
            Items(coreSet),
            primaryRune.PrimaryPageName!,
            role, false,
            starterSet is null ? [] : Items(starterSet),
            items,
            runePage: primaryRunePage);
        // The lane winner is published (lane_advantage_champion) — absence means even.
        var laneWinner = NilIfBlank(data.LaneAdvantageChampion);
        // The published winner is normalised the same way as the two picks so the comparison is
        // slug against slug.
        var winnerKey = laneWinner is null ? null : OpggMetaBuildProvider.OpggChampionKey(laneWinner);
        var mine = OpggMetaBuildProvider.OpggChampionKey(myChampion);
        var theirs = OpggMetaBuildProvider.OpggChampionKey(opponentChampion);

        // op.gg's lane winner names the side this lane favors — whichever of the two
        // slugs it is. Any other champion gives no verdict, and a mirror is even.
        var verdict = winnerKey is { Length: > 0 } && mine != theirs
            ? winnerKey == mine ? MatchupVerdict.Favored : winnerKey == theirs ? MatchupVerdict.Unfavored : (MatchupVerdict?)null
            : null;
        // Without a verdict the line shows as even and unverified. That covers no winner
        // published, a third champion named, or a mirror.
        var extras = new MatchupExtras(
            verdict ?? MatchupVerdict.Even,
            opponentChampion,
            VerdictKnown: verdict is not null,
            Keystone: StringList(primaryRune.PrimaryRuneNames)?.FirstOrDefault(),
            SkillOrder: Top(data.Skills) is { } skill ? SkillPriority(skill.Order) : null,
            SummonerSpells: Top(data.SummonerSpells)?.IdsNames,
            PlayStyle: EditorialSanitizer.Sanitize(data.RecommendedPlayStyle, myChampion, opponentChampion),
            OpponentTip: EditorialSanitizer.Sanitize(data.OpponentChampionTip, myChampion, opponentChampion));
        // Matchup data is always marked unverified, whatever the payload says.
        return new MatchupAdvice(MatchupResult.FromBuild(build, extras),
            MetaFreshness.Unverified, "op.gg matchup · all ranks");
    }

    // Allowed stat shard ids, one row per shard slot.
    private static readonly int[][] OfficialShardRows = [[5008, 5005, 5007], [5008, 5010, 5001], [5011, 5013, 5001]];
    private static MetaRunePage? RunePageFrom(RuneDto r)
    {
        // Returning null here leaves the build without a rune page, but the advice is still
        // produced from the primary page name.
        if (NilIfBlank(r.PrimaryPageName) is not { } page) return null;
        // A full page needs a distinct secondary tree, four primary and two secondary runes with
        // names, and three stat shards.
        if (StringValue(r.SecondaryPageName) is not { } sec || NilIfBlank(sec) is null
            || string.Equals(page, sec, StringComparison.OrdinalIgnoreCase)) return null;
        if (IntList(r.PrimaryRuneIds) is not { Count: 4 } prim
            || IntList(r.SecondaryRuneIds) is not { Count: 2 } second
            || IntList(r.StatModIds) is not { Count: 3 } mods) return null;
        if (StringList(r.PrimaryRuneNames) is not { Count: 4 } pNames
            || StringList(r.SecondaryRuneNames) is not { Count: 2 } sNames) return null;
        // Every name must be present, every id positive, and no rune repeated across both trees.
        if (pNames.Concat(sNames).Any(string.IsNullOrWhiteSpace)) return null;
        if (prim.Concat(second).Concat(mods).Any(i => i <= 0)) return null;
        // Six distinct ids out of four primary plus two secondary means no rune is repeated within
        // or across trees. Stat shards are left out because the same shard may appear in two rows.
        if (prim.Concat(second).Distinct().Count() != 6) return null;
        // Each shard must belong to its row.
        for (var r2 = 0; r2 < 3; r2++) if (!OfficialShardRows[r2].Contains(mods[r2])) return null;
        // A pick rate outside (0, 1] is dropped rather than clamped.
        var pick = r.PickRate is > 0 and <= 1 ? r.PickRate : null;
        return new MetaRunePage(page, prim, pNames, NilIfBlank(sec)!, second, sNames, mods, pick, null, false);
    }

    private static string? StringValue(JsonElement? e) => e is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    private static List<string>? StringList(JsonElement? e)
    {
        if (e is not { ValueKind: JsonValueKind.Array } v) return null;
        var list = new List<string>();
        foreach (var el in v.EnumerateArray())
        {
            // One non-string element rejects the whole list. A partial list would misalign names
            // with their ids.
            if (el.ValueKind != JsonValueKind.String || el.GetString() is not { } s) return null;
            list.Add(s);
        }
        return list;
    }
    private static List<int>? IntList(JsonElement? e)
    {
        if (e is not { ValueKind: JsonValueKind.Array } v) return null;
        var list = new List<int>();
        foreach (var el in v.EnumerateArray())
        {
            // TryGetInt32 rejects fractional and out-of-range numbers, which also voids the whole
            // list.
            if (el.ValueKind != JsonValueKind.Number || !el.TryGetInt32(out var i)) return null;
            list.Add(i);
        }
        return list;
    }

    // Q/W/E ordered by when each skill gets its fifth point, then by how many points it gets,
    // then by when it is first taken.
    public static IReadOnlyList<string> SkillPriority(IReadOnlyList<string> order) =>
        new[] { "Q", "W", "E" }.OrderBy(a =>
        {
            // Indices into the level-up order where this skill was taken. Case is ignored, and "R"
            // or any other entry never matches.
            var levels = order.Select((v, i) => (v, i)).Where(t => t.v.ToUpperInvariant() == a).Select(t => t.i).ToList();
            // Tuples compare element by element, so the earliest fifth point wins, then more
            // points, then the earliest first point. For "Q,E,W,Q,Q,R,Q,E,Q" Q gets its fifth
            // point at index 8, while E and W never reach five, so Q leads. E (2 points) beats W
            // (1 point), giving Q, E, W. A skill absent from the order sorts last through
            // int.MaxValue and a count of 0.
            return (levels.Count >= 5 ? levels[4] : int.MaxValue, -levels.Count,
                levels.Count > 0 ? levels[0] : int.MaxValue);
        }).ToList();

    private static T? Top<T>(List<T>? arr) where T : class, IRateRanked
    {
        // The entry with the highest pick rate; a missing rate counts as 0.
        if (arr is null || arr.Count == 0) return null;
        // Strict greater-than keeps the earlier entry on a tie, so among equal or missing rates
        // the first listed set wins.
        return arr.Aggregate((a, b) => b.PickRate.GetValueOrDefault() > a.PickRate.GetValueOrDefault() ? b : a);
    }
    private interface IRateRanked { double? PickRate { get; } }

    private static List<MetaItem> Items(ItemSetDto s) =>
        s.Ids.Select((id, i) => new MetaItem(id, NameAt(s.IdsNames, i))).ToList();

    private static string NameAt(List<string>? names, int i) =>
        names is not null && i < names.Count ? names[i] : "";

    private static string? NilIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    // The wire shape.
    private sealed class Payload { [JsonPropertyName("data")] public PayloadData? Data { get; set; } }
    private sealed class PayloadData
    {
        [JsonPropertyName("core_items")] public List<ItemSetDto>? CoreItems { get; set; }
        [JsonPropertyName("boots")] public List<ItemSetDto>? Boots { get; set; }
        [JsonPropertyName("starter_items")] public List<ItemSetDto>? StarterItems { get; set; }
        [JsonPropertyName("last_items")] public List<ItemSetDto>? LastItems { get; set; }
        [JsonPropertyName("summoner_spells")] public List<SpellsDto>? SummonerSpells { get; set; }
        [JsonPropertyName("runes")] public List<RuneDto>? Runes { get; set; }
        [JsonPropertyName("skills")] public List<SkillDto>? Skills { get; set; }
        [JsonPropertyName("lane_advantage_champion")] public string? LaneAdvantageChampion { get; set; }
        [JsonPropertyName("recommended_play_style")] public string? RecommendedPlayStyle { get; set; }
        [JsonPropertyName("opponent_champion_tip")] public string? OpponentChampionTip { get; set; }
    }
    private sealed class ItemSetDto : IRateRanked
    {
        [JsonPropertyName("ids")] public List<int> Ids { get; set; } = [];
        [JsonPropertyName("ids_names")] public List<string>? IdsNames { get; set; }
        [JsonPropertyName("pick_rate")] public double? PickRate { get; set; }
    }
    private sealed class SpellsDto : IRateRanked
    {
        [JsonPropertyName("ids")] public List<int> Ids { get; set; } = [];
        [JsonPropertyName("ids_names")] public List<string>? IdsNames { get; set; }
        [JsonPropertyName("pick_rate")] public double? PickRate { get; set; }
    }
    private sealed class RuneDto : IRateRanked
    {
        [JsonPropertyName("primary_page_name")] public string? PrimaryPageName { get; set; }
        /// <summary>
        /// These rune fields are kept as raw JsonElement so a wrong-typed value cannot fail the
        /// whole payload's deserialization. A bad field only drops the rune page in RunePageFrom.
        /// </summary>
        [JsonPropertyName("primary_rune_names")] public JsonElement? PrimaryRuneNames { get; set; }
        [JsonPropertyName("primary_rune_ids")] public JsonElement? PrimaryRuneIds { get; set; }
        [JsonPropertyName("secondary_page_name")] public JsonElement? SecondaryPageName { get; set; }
        [JsonPropertyName("secondary_rune_ids")] public JsonElement? SecondaryRuneIds { get; set; }
        [JsonPropertyName("secondary_rune_names")] public JsonElement? SecondaryRuneNames { get; set; }
        [JsonPropertyName("stat_mod_ids")] public JsonElement? StatModIds { get; set; }
        [JsonPropertyName("pick_rate")] public double? PickRate { get; set; }
    }
    private sealed class SkillDto : IRateRanked
    {
        [JsonPropertyName("order")] public List<string> Order { get; set; } = [];
        [JsonPropertyName("pick_rate")] public double? PickRate { get; set; }
    }
}
