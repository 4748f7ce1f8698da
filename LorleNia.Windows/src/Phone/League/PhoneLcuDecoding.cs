/*
 * Turns raw JSON byte payloads from the game client into domain records: the gameflow phase,
 * account identity, queue, ready check, champion ids, rune pages, champion summaries and the
 * champion select session. Each public method parses the bytes with a depth cap, then walks the
 * tree through small helpers that check the JSON kind and throw PhoneLcuDecodeException with a
 * label naming the payload. A single wrongly typed or missing required field therefore fails the
 * whole decode. CreatedPageID and ChampionSummary catch that exception and return null or an empty
 * map, while the other methods let it propagate.
 */
using System.Text.Json;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.League;

internal static class PhoneLcuDecoding
{
    /// <summary>
    /// Caps nesting at 64 levels, so deeper input fails while parsing and comes out of Parse as a
    /// labelled decode exception rather than a raw JsonException.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new() { MaxDepth = 64 };

    /// <summary>
    /// Converts JsonException into PhoneLcuDecodeException carrying the label, so callers and the
    /// catch blocks below deal with one exception type for malformed text.
    /// </summary>
    private static JsonDocument Parse(byte[] data, string label)
    {
        try
        {
            return JsonDocument.Parse(data, DocumentOptions);
        }
        catch (JsonException)
        {
            throw new PhoneLcuDecodeException(label);
        }
    }

    /// <summary>
    /// Object and Array return the element unchanged, so they serve both as bare guards whose
    /// result is discarded and as pass-throughs inside chained calls.
    /// </summary>
    private static JsonElement Object(JsonElement element, string label) =>
        element.ValueKind == JsonValueKind.Object ? element : throw new PhoneLcuDecodeException(label);
    private static JsonElement Array(JsonElement element, string label) =>
        element.ValueKind == JsonValueKind.Array ? element : throw new PhoneLcuDecodeException(label);

    /// <summary>
    /// Treats an explicit JSON null the same as a missing key, so {"puuid":null} fails exactly like
    /// {}.
    /// </summary>
    private static JsonElement Required(JsonElement obj, string name, string label)
    {
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            throw new PhoneLcuDecodeException(label);
        return value;
    }

    /// <summary>
    /// Collapses null to absence but does no kind check; the typed Optional helpers below still
    /// throw when a present value has the wrong kind.
    /// </summary>
    private static JsonElement? Optional(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;

    /// <summary>
    /// Accepts only JSON numbers that fit Int64 exactly: 1.5 and 1e30 fail TryGetInt64, and the
    /// string "5" fails the kind check.
    /// </summary>
    private static long Int(JsonElement value, string label) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result) ? result : throw new PhoneLcuDecodeException(label);

    private static long RequiredInt(JsonElement obj, string name, string label) => Int(Required(obj, name, label), label);

    /// <summary>
    /// Optional means the field may be missing or null, not malformed: a present non-integer value
    /// still throws.
    /// </summary>
    private static long? OptionalInt(JsonElement obj, string name, string label) =>
        Optional(obj, name) is { } value ? Int(value, label) : null;

    /// <summary>
    /// Only the literals true and false pass; 0, 1 and "true" throw.
    /// </summary>
    private static bool Bool(JsonElement value, string label) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new PhoneLcuDecodeException(label),
    };

    private static bool RequiredBool(JsonElement obj, string name, string label) => Bool(Required(obj, name, label), label);

    private static bool? OptionalBool(JsonElement obj, string name, string label) =>
        Optional(obj, name) is { } value ? Bool(value, label) : null;

    /// <summary>
    /// GetString returns non-null for a String element, which is what the null-forgiving operator
    /// relies on.
    /// </summary>
    private static string Str(JsonElement value, string label) =>
        value.ValueKind == JsonValueKind.String ? value.GetString()! : throw new PhoneLcuDecodeException(label);

    private static string RequiredString(JsonElement obj, string name, string label) => Str(Required(obj, name, label), label);

    private static string? OptionalString(JsonElement obj, string name, string label) =>
        Optional(obj, name) is { } value ? Str(value, label) : null;

    /// <summary>
    /// Preallocates from the array length, and any single non-integer element fails the whole array
    /// under the caller's label.
    /// </summary>
    private static long[] IntArray(JsonElement value, string label)
    {
        Array(value, label);
        var result = new long[value.GetArrayLength()];
        var index = 0;
        foreach (var element in value.EnumerateArray())
            result[index++] = Int(element, label);
        return result;
    }

    /// <summary>
    /// Checks the range before narrowing because the cast would otherwise wrap silently, for
    /// example 2147483648 becoming -2147483648.
    /// </summary>
    private static int ToInt32(long value, string label)
    {
        if (value is < int.MinValue or > int.MaxValue) throw new PhoneLcuDecodeException(label);
        return (int)value;
    }

    /// <summary>
    /// The root must be a bare JSON string of 1 to 63 characters; "" and strings of 64 or more
    /// characters are rejected.
    /// </summary>
    public static string Phase(byte[] data)
    {
        using var document = Parse(data, "gameflow phase");
        var phase = Str(document.RootElement, "gameflow phase");
        if (phase.Length == 0 || phase.Length >= 64) throw new PhoneLcuDecodeException("gameflow phase");
        return phase;
    }

    /// <summary>
    /// The name is chosen in order: gameName "Foo" with tagLine "EUW" gives "Foo#EUW", "Foo" with
    /// no tagLine gives "Foo", and an empty or absent gameName falls to displayName, then to
    /// "Current account". tagLine is tested only for null, so an empty tagLine yields "Foo#".
    /// </summary>
    public static AccountIdentity Account(byte[] data)
    {
        using var document = Parse(data, "current summoner");
        var summoner = Object(document.RootElement, "current summoner");
        var puuid = RequiredString(summoner, "puuid", "current summoner");
        var gameName = OptionalString(summoner, "gameName", "current summoner");
        var tagLine = OptionalString(summoner, "tagLine", "current summoner");
        var displayName = OptionalString(summoner, "displayName", "current summoner");
        if (puuid.Length == 0) throw new PhoneLcuDecodeException("current summoner");
        var name = !string.IsNullOrEmpty(gameName) ? tagLine is null ? gameName : $"{gameName}#{tagLine}" : displayName ?? "Current account";
        return new AccountIdentity(puuid, name);
    }

    /// <summary>
    /// Walks session.gameData.queue.id, requiring every level to be an object. The queue id must
    /// fit Int32, while gameId is optional and may have any sign.
    /// </summary>
    public static (int QueueId, long? GameId) Queue(byte[] data)
    {
        using var document = Parse(data, "gameflow session");
        var session = Object(document.RootElement, "gameflow session");
        var gameData = Object(Required(session, "gameData", "gameflow session"), "gameflow session");
        var queue = Object(Required(gameData, "queue", "gameflow session"), "gameflow session");
        var queueId = ToInt32(RequiredInt(queue, "id", "gameflow session"), "gameflow session");
        return (queueId, OptionalInt(gameData, "gameId", "gameflow session"));
    }

    /// <summary>
    /// The timer is optional, but when present it must be a number, and fractional seconds are
    /// allowed. gameID is passed through only when positive; 0 or a negative value becomes null.
    /// </summary>
    public static ReadyCheckRead ReadyCheck(byte[] data, long? gameID)
    {
        using var document = Parse(data, "ready check");
        var root = Object(document.RootElement, "ready check");
        var state = RequiredString(root, "state", "ready check");
        var response = RequiredString(root, "playerResponse", "ready check");
        double? seconds = null;
        if (Optional(root, "timer") is { } timerElement)
        {
            if (timerElement.ValueKind != JsonValueKind.Number || !timerElement.TryGetDouble(out var number))
                throw new PhoneLcuDecodeException("ready check");
            seconds = number;
        }

        // Unknown state strings throw under their own label rather than mapping to a default
        // value.
        var cleanState = ReadyCheckClientStateExtensions.FromWire(state) ?? throw new PhoneLcuDecodeException("ready check state");
        // Matching is exact and case-sensitive, so "accepted" throws.
        var cleanResponse = response switch
        {
            "None" => ReadyCheckResponse.None, "Accepted" => ReadyCheckResponse.Accepted, "Declined" => ReadyCheckResponse.Declined,
            _ => throw new PhoneLcuDecodeException("ready check response"),
        };
        return new(cleanState, cleanResponse, ReadyCheckElapsedMs(seconds), gameID is > 0 ? gameID : null);
    }

    /// <summary>
    /// Converts seconds to floored milliseconds, for example 2.3456 becomes 2345.6 and then 2345.
    /// NaN, infinity, negative values and products above MaxElapsedMs yield null instead of
    /// throwing. The bound is checked on the unfloored product.
    /// </summary>
    internal static long? ReadyCheckElapsedMs(double? seconds) =>
        seconds is { } value && double.IsFinite(value) && value >= 0 && value * 1000 <= ReadyCheckLifecycleTracker.MaxElapsedMs
            ? (long)Math.Floor(value * 1000)
            : null;

    /// <summary>
    /// The root must be an integer array; ids of 0 or less are dropped and duplicates collapse in
    /// the set.
    /// </summary>
    public static IReadOnlySet<long> ChampionIDs(byte[] data)
    {
        using var document = Parse(data, "champion ids");
        return IntArray(document.RootElement, "champion ids").Where(id => id > 0).ToHashSet();
    }

    /// <summary>
    /// Takes two payloads. The pages document is disposed in its own block before the inventory is
    /// parsed. Both use the "rune pages" label, so a failure does not say which payload was bad.
    /// Page order is preserved.
    /// </summary>
    public static RunePagesRead.Pages RunePages(byte[] pagesData, byte[] inventoryData)
    {
        IReadOnlyList<RunePageRecord> pages;
        using (var pagesDocument = Parse(pagesData, "rune pages"))
        {
            var array = Array(pagesDocument.RootElement, "rune pages");
            var result = new List<RunePageRecord>(array.GetArrayLength());
            foreach (var element in array.EnumerateArray()) result.Add(RunePage(element, "rune pages"));
            pages = result;
        }

        using var inventoryDocument = Parse(inventoryData, "rune pages");
        // ownedPageCount must be a required integer that fits Int32.
        var owned = ToInt32(RequiredInt(Object(inventoryDocument.RootElement, "rune pages"), "ownedPageCount", "rune pages"), "rune pages");
        return new RunePagesRead.Pages(owned, pages);
    }

    /// <summary>
    /// Every field is required, and an entry that is not an object fails the whole list.
    /// </summary>
    private static RunePageRecord RunePage(JsonElement page, string label)
    {
        Object(page, label);
        var id = RequiredInt(page, "id", label);
        var name = RequiredString(page, "name", label);
        var editable = RequiredBool(page, "isEditable", label);
        var primary = RequiredInt(page, "primaryStyleId", label);
        var subStyle = RequiredInt(page, "subStyleId", label);
        var selected = IntArray(Required(page, "selectedPerkIds", label), label);
        return new RunePageRecord(id, name, editable, new RunePageSpec(primary, subStyle, new ProtocolList<long>(selected)));
    }

    /// <summary>
    /// Validates the entire page, not just its id; any decode failure yields null. Other exception
    /// types still propagate.
    /// </summary>
    public static long? CreatedPageID(byte[] data)
    {
        try
        {
            using var document = Parse(data, "created page");
            return RunePage(document.RootElement, "created page").Id;
        }
        catch (PhoneLcuDecodeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Works in two passes. The first validates every entry, so one bad entry throws and the catch
    /// returns an empty map. The second keeps ids above 0, and TryAdd keeps the first name for a
    /// repeated id, so [{1,"A"},{1,"B"},{-1,"C"}] gives {1:"A"}.
    /// </summary>
    public static IReadOnlyDictionary<long, string> ChampionSummary(byte[] data)
    {
        try
        {
            using var document = Parse(data, "champion summary");
            var array = Array(document.RootElement, "champion summary");
            var summaries = new List<(long Id, string Name)>(array.GetArrayLength());
            foreach (var element in array.EnumerateArray())
            {
                Object(element, "champion summary");
                summaries.Add((RequiredInt(element, "id", "champion summary"), RequiredString(element, "name", "champion summary")));
            }

            var result = new Dictionary<long, string>();
            foreach (var (id, name) in summaries)
                if (id > 0) result.TryAdd(id, name);
            return result;
        }
        catch (PhoneLcuDecodeException)
        {
            return new Dictionary<long, string>();
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other string maps to Unknown rather than throwing.
    /// </summary>
    public static DraftPhase TimerPhase(string raw) => raw switch
    {
        "PLANNING" => DraftPhase.Planning,
        "BAN_PICK" => DraftPhase.BanPick,
        "FINALIZATION" => DraftPhase.Finalization,
        "GAME_STARTING" => DraftPhase.GameStarting,
        _ => DraftPhase.Unknown,
    };

    /// <summary>
    /// Reads and type-checks every field first, then applies cross-field rules. queueID, pickable,
    /// bannable and the read wall time come from the caller and pass into the result without being
    /// checked here.
    /// </summary>
    public static ChampSelectState ChampSelect(
        byte[] data,
        int queueID,
        long? expectedGameID,
        IReadOnlySet<long> pickable,
        IReadOnlySet<long> bannable,
        long? readWallMs)
    {
        using var document = Parse(data, "champion select session");
        var root = Object(document.RootElement, "champion select session");
        var gameId = RequiredInt(root, "gameId", "champion select session");
        var localCellId = RequiredInt(root, "localPlayerCellId", "champion select session");
        var isSpectating = OptionalBool(root, "isSpectating", "champion select session");
        // actions is an array of groups, each itself an array; the groups are flattened in order
        // into rawActions.
        var actions = Array(Required(root, "actions", "champion select session"), "champion select session");
        var rawActions = new List<RawAction>();
        foreach (var group in actions.EnumerateArray())
        {
            Array(group, "champion select session");
            foreach (var element in group.EnumerateArray())
            {
                Object(element, "champion select session");
                rawActions.Add(new RawAction(
                    RequiredInt(element, "id", "champion select session"),
                    RequiredInt(element, "actorCellId", "champion select session"),
                    RequiredInt(element, "championId", "champion select session"),
                    RequiredBool(element, "completed", "champion select session"),
                    RequiredBool(element, "isInProgress", "champion select session"),
                    OptionalBool(element, "isAllyAction", "champion select session"),
                    RequiredString(element, "type", "champion select session")));
            }
        }
        var myTeam = Members(Required(root, "myTeam", "champion select session"), "champion select session");
        var theirTeam = Members(Required(root, "theirTeam", "champion select session"), "champion select session");
        var bans = Object(Required(root, "bans", "champion select session"), "champion select session");
        var myBans = IntArray(Required(bans, "myTeamBans", "champion select session"), "champion select session");
        var theirBans = IntArray(Required(bans, "theirTeamBans", "champion select session"), "champion select session");
        var timer = Object(Required(root, "timer", "champion select session"), "champion select session");
        var phaseRaw = RequiredString(timer, "phase", "champion select session");
        var adjusted = RequiredInt(timer, "adjustedTimeLeftInPhase", "champion select session");
        var total = OptionalInt(timer, "totalTimeInPhase", "champion select session");
        var infinite = RequiredBool(timer, "isInfinite", "champion select session");
        var stampMs = OptionalInt(timer, "internalNowInEpochMs", "champion select session");
        // gameId must be positive. expectedGameID is compared only when it is positive, so null or
        // 0 skips the check; expected 42 against session 43 throws.
        if (gameId <= 0) throw new PhoneLcuDecodeException("missing draft identity");
        if (expectedGameID is > 0 and var expected && expected != gameId) throw new PhoneLcuDecodeException("draft identity disagreement");
        var all = myTeam.Select(m => (m, true)).Concat(theirTeam.Select(m => (m, false))).ToArray();
        // Cell ids must be unique across both teams combined, so the same cell on both teams is
        // rejected.
        if (all.Select(c => c.m.CellID).Distinct().Count() != all.Length) throw new PhoneLcuDecodeException("duplicate cells");
        // The local cell must be on myTeam; finding it only on theirTeam throws.
        if (!myTeam.Any(m => m.CellID == localCellId)) throw new PhoneLcuDecodeException("local player missing");
        // Action ids must be unique across all groups, not just within one group.
        if (rawActions.Select(a => a.Id).Distinct().Count() != rawActions.Count) throw new PhoneLcuDecodeException("duplicate actions");

        var cells = all.Select(c =>
        {
            var (member, ally) = c;
            // Positions are kept only for allies and lowercased invariantly, so "MIDDLE" becomes
            // "middle"; an empty or absent position becomes null.
            var position = ally && !string.IsNullOrEmpty(member.Position) ? member.Position.ToLowerInvariant() : null;
            // championPickIntent and spell1/2Id are
            // unset unless the occupant is you or your own team. Zero it for the rival
            // team so a value the LCU leaked for them cannot reach the accessibility
            // tree -- and from there a screen reader.
            var pickIntent = ally ? member.PickIntent ?? 0 : 0;
            // Spell ids are kept only for allies and only when positive; 0 becomes null.
            var spell1 = ally && member.Spell1 is > 0 ? member.Spell1 : null;
            var spell2 = ally && member.Spell2 is > 0 ? member.Spell2 : null;
            return new ClientCell(member.CellID, ally, position, member.ChampionID, pickIntent, spell1, spell2);
        }).ToArray();
        var actionRecords = rawActions.Select(a =>
        {
            // Type matching is case-sensitive. Only Other keeps the raw type string; pick and ban
            // pass null.
            var kind = a.Type switch { "pick" => ClientActionKind.Pick, "ban" => ClientActionKind.Ban, _ => ClientActionKind.Other };
            // When isAllyAction is absent, whether the action is allied is inferred from whether
            // its actor cell is on myTeam.
            return new ClientAction(a.Id, a.ActorCellID, a.ChampionID, a.Completed, a.IsInProgress,
                a.IsAllyAction ?? myTeam.Any(m => m.CellID == a.ActorCellID), kind, kind == ClientActionKind.Other ? a.Type : null);
        }).ToArray();
        // Ban ids of 0 or less are dropped. The remaining phase time is validated by PhaseDuration
        // and then aged by Aged. An invalid remaining or total time becomes null instead of
        // throwing.
        return new ChampSelectState(
            gameId,
            queueID,
            localCellId,
            isSpectating ?? false,
            cells,
            actionRecords,
            [.. myBans.Where(id => id > 0)],
            [.. theirBans.Where(id => id > 0)],
            TimerPhase(phaseRaw),
            PhaseDuration(adjusted) is { } remaining ? Aged(remaining, stampMs, readWallMs) : null,
            total is { } phaseTotal ? PhaseDuration(phaseTotal) : null,
            infinite,
            pickable,
            bannable,
            BundledSpellCatalog.ClassicIDs);
    }

    /// <summary>
    /// cellId and championId are required; the intent, position and spell fields are optional but
    /// still type-checked.
    /// </summary>
    private static Member[] Members(JsonElement team, string label)
    {
        Array(team, label);
        var result = new List<Member>(team.GetArrayLength());
        foreach (var element in team.EnumerateArray())
        {
            Object(element, label);
            result.Add(new Member(
                RequiredInt(element, "cellId", label),
                RequiredInt(element, "championId", label),
                OptionalInt(element, "championPickIntent", label),
                OptionalString(element, "assignedPosition", label),
                OptionalInt(element, "spell1Id", label),
                OptionalInt(element, "spell2Id", label)));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Subtracts the time between the client's stamp and the local read time: remaining 30000,
    /// stamp 1000 and now 4500 give 26500. A negative gap is clamped to 0 so it never adds time,
    /// and the result never goes below 0. A missing or non-positive stamp, or a missing now,
    /// returns the input unchanged.
    /// </summary>
    internal static long Aged(long remainingMs, long? stampMs, long? readWallMs) =>
        stampMs is > 0 and var stamp && readWallMs is { } now ? Math.Max(0, remainingMs - Math.Max(0, now - stamp)) : remainingMs;

    /// <summary>
    /// Keeps the value only when WireLimits.IsValid accepts it against MaxPhaseMs; otherwise null.
    /// </summary>
    internal static long? PhaseDuration(long value) => WireLimits.IsValid(value, WireLimits.MaxPhaseMs) ? value : null;
    
    /// <summary>
    /// Member keeps the raw team fields for both sides; rival values are masked only when the cells
    /// are built.
    /// </summary>
    private sealed record Member(long CellID, long ChampionID, long? PickIntent, string? Position, long? Spell1, long? Spell2);
    /// <summary>
    /// RawAction holds an action before ally inference and kind mapping, so the duplicate-id check
    /// can run over all groups.
    /// </summary>
    private sealed record RawAction(long Id, long ActorCellID, long ChampionID, bool Completed, bool IsInProgress, bool? IsAllyAction, string Type);
}
