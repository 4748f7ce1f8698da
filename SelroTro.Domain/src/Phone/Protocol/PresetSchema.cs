/*
 * Holds the limits and allowed value pools that presets are checked against, plus helpers that
 * normalize names and convert instants to and from whole Unix milliseconds. Name and label checks
 * measure text in both grapheme clusters and UTF-8 bytes through ProtocolText, and a name passes
 * only when it is already in sanitized form. The candidate request and loadout candidate messages
 * serialize to JObject and decode from JsonElement under matching keys. Decoding them doesn't
 * apply the IsWellFormed bounds.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>Bounds and pools shared by preset pushes and replies.</summary>
public static class PresetSchema
{
    /// <summary>The current preset schema version.</summary>
    public const long Version = 1;
    public const int MaxNameLength = 40;
    /// <summary>
    /// The byte limits are four bytes per character of the grapheme limits: 4 × 40 = 160 here, and
    /// 4 × 120 = 480 for labels.
    /// </summary>
    public const int MaxNameUtf8Bytes = 160;
    public const int MaxLabelLength = 120;
    public const int MaxLabelUtf8Bytes = 480;
    public const long MaxGameID = 9999999;
    public const int MaxPerks = 9;
    public const int MaxItemBlocks = 4;
    public const int MaxItemsPerBlock = 6;
    public const long MinItemCount = 1;
    public const long MaxItemCount = 9;
    public const int MaxOpeningSkills = 6;
    public const long MaxMilliseconds = 253402300799999;

    /// <summary>
    /// Ordinal comparers make every pool case-sensitive, so "Top" or "q" is rejected.
    /// </summary>
    public static readonly IReadOnlySet<string> Roles = new HashSet<string>(StringComparer.Ordinal)
        { "top", "jungle", "middle", "bottom", "utility" };
    /// <summary>Queue name to queue id.</summary>
    public static readonly IReadOnlyDictionary<string, long> QueueIDs = new Dictionary<string, long>(StringComparer.Ordinal)
    {
        ["draftPick"] = 400, ["rankedSolo"] = 420, ["rankedFlex"] = 440,
    };
    /// <summary>
    /// Built from QueueIDs' keys, so adding a queue to the dictionary also makes it an accepted
    /// Queue value.
    /// </summary>
    public static readonly IReadOnlySet<string> Queues = new HashSet<string>(QueueIDs.Keys, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> ItemBlockKinds = new HashSet<string>(StringComparer.Ordinal)
        { "starter", "core", "situational" };
    public static readonly IReadOnlySet<string> SkillKeys = new HashSet<string>(StringComparer.Ordinal)
        { "Q", "W", "E", "R" };
    /// <summary>
    /// R may appear in opening steps but not in the max order.
    /// </summary>
    public static readonly IReadOnlySet<string> MaxOrderKeys = new HashSet<string>(StringComparer.Ordinal)
        { "Q", "W", "E" };

    /// <summary>True if the number is a definite Riot catalog id.</summary>
    public static bool IsGameID(long id) => id is >= 1 and <= MaxGameID;

    /// <summary>True if the number represents a whole millisecond Unix timestamp in the allowed range.</summary>
    public static bool IsMilliseconds(long value) => value is >= 0 and <= MaxMilliseconds;

    /// <summary>The wire form of an instant, with tick rounding instead of truncation.</summary>
    public static long Milliseconds(DateTimeOffset date)
    {
        // DateTimeOffset ticks are 100 ns each, so 10000 ticks make one millisecond, and
        // subtracting the epoch's ticks gives a signed offset.
        long ticks = date.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks;
        long milliseconds = ticks / 10000;
        // Division truncates toward zero and the remainder takes the offset's sign, so halves
        // round away from zero: 15000 ticks give 1 remainder 5000 and become 2 ms, and -15000
        // ticks give -2 ms.
        long remainder = ticks % 10000;
        if (remainder >= 5000) milliseconds += 1;
        else if (remainder <= -5000) milliseconds -= 1;
        return milliseconds;
    }

    /// <summary>The instant represented by a valid wire timestamp.</summary>
    public static DateTimeOffset Date(long milliseconds) => DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);

    /// <summary>Trims whitespace, collapses whitespace runs to one space and drops forbidden characters.</summary>
    public static string SanitizedName(string raw)
    {
        StringBuilder result = new(raw.Length);
        // Whitespace only marks a pending space, which is written as one U+0020 before the next
        // kept rune. Leading whitespace is dropped because nothing is kept yet, and trailing
        // whitespace is dropped because no rune follows, so "  Mid\t\tlane  " becomes "Mid lane".
        bool pendingSpace = false;
        foreach (Rune rune in raw.EnumerateRunes())
        {
            if (ProtocolText.IsWhitespaceProperty(rune)) pendingSpace = result.Length > 0;
            else if (!ProtocolText.IsForbidden(rune))
            {
                // Forbidden runes are skipped without clearing pendingSpace, so whitespace on both
                // sides of one still collapses to a single space.
                if (pendingSpace) result.Append(' ');
                pendingSpace = false;
                result.Append(rune.ToString());
            }
        }
        return result.ToString();
    }

    public static string? NameError(string name)
    {
        // A name that sanitizing would change is rejected rather than cleaned. Because this check
        // runs first, an all-whitespace name gets this message and not the empty-name one.
        if (!string.Equals(name, SanitizedName(name), StringComparison.Ordinal))
            return "Preset names can't have control characters or extra spaces.";
        if (name.Length == 0) return "Give the preset a name.";
        // Both limits must hold, so a few grapheme clusters built from many code points can still
        // exceed 160 bytes.
        if (ProtocolText.GraphemeCount(name) > MaxNameLength ||
            ProtocolText.Utf8Count(name) > MaxNameUtf8Bytes) return $"Use {MaxNameLength} characters or fewer.";
        return null;
    }

    /// <summary>
    /// Item group labels use the name rules and name limits (40 graphemes, 160 bytes) rather than
    /// MaxLabelLength, and every failure gives the same message.
    /// </summary>
    public static string? BlockLabelError(string label) =>
        !string.Equals(label, SanitizedName(label), StringComparison.Ordinal) || label.Length == 0 ||
            ProtocolText.GraphemeCount(label) > MaxNameLength || ProtocolText.Utf8Count(label) > MaxNameUtf8Bytes
            ? $"Item group labels need 1 to {MaxNameLength} characters without control characters."
            : null;

    /// <summary>True when a label fits its length bounds and has no forbidden characters.</summary>
    public static bool IsLabel(string label) => ProtocolText.GraphemeCount(label) <= MaxLabelLength &&
        ProtocolText.Utf8Count(label) <= MaxLabelUtf8Bytes && !ProtocolText.ContainsForbidden(label);
}

/// <summary>Asks for loadout candidates for one champion.</summary>
public sealed record CandidateRequest(
    string RequestID,
    string ContextID,
    long? ActionID,
    long ChampionID)
{
    /// <summary>
    /// Each call creates a new UUID string for RequestID, so two requests built from equal
    /// arguments still differ.
    /// </summary>
    public static CandidateRequest Make(string contextID, long? actionID, long championID) =>
        new(ProtocolText.NewUuidString(), contextID, actionID, championID);

    /// <summary>True when every field is in its bounded domain.</summary>
    public bool IsWellFormed =>
        ProtocolText.TryParseUuid(RequestID, out _) && ProtocolBytes.IsIdentifier(ContextID, RiftProtocol.IdentifierBytes) &&
        ChampionID > 0 && ActionID is null or >= 0;

    internal JObject ToJson() => new JObject().Str("requestID", RequestID).Str("contextID", ContextID)
        .OptInt("actionID", ActionID).Int("championID", ChampionID);
    /// <summary>
    /// FromJson doesn't evaluate IsWellFormed, so a decoded request needs that test before its
    /// fields are relied on.
    /// </summary>
    internal static CandidateRequest FromJson(JsonElement e)
    { WireRead.Object(e); return new(WireRead.Str(e, "requestID"), WireRead.Str(e, "contextID"),
        WireRead.OptInt(e, "actionID"), WireRead.Int(e, "championID")); }
}

/// <summary>A suggested rune page and summoner spell pair.</summary>
public sealed record LoadoutCandidate(
    string CandidateID,
    string Label,
    RunePageSpec? Runes,
    string? RunesNote,
    long? Spell1ID,
    long? Spell2ID,
    string? SpellsNote,
    string? Provenance = null,
    string? Scope = null,
    string? Patch = null)
{
    /// <summary>The simultaneous pair, when both catalog ids are present.</summary>
    public (long Spell1, long Spell2)? Spells => Spell1ID is { } a && Spell2ID is { } b ? (a, b) : null;

    /// <summary>
    /// Nullable fields go through the Opt writers, and every key name matches one that FromJson
    /// reads back.
    /// </summary>
    internal JObject ToJson() => new JObject().Str("candidateID", CandidateID).Str("label", Label)
        .OptObj("runes", Runes?.ToJson()).OptStr("runesNote", RunesNote).OptInt("spell1ID", Spell1ID)
        .OptInt("spell2ID", Spell2ID).OptStr("spellsNote", SpellsNote).OptStr("provenance", Provenance)
        .OptStr("scope", Scope).OptStr("patch", Patch);
    /// <summary>
    /// A missing runes value decodes to null instead of failing. The two spell ids are read
    /// independently, so Spells is null when only one of them is present.
    /// </summary>
    internal static LoadoutCandidate FromJson(JsonElement e)
    {
        WireRead.Object(e);
        return new(WireRead.Str(e, "candidateID"), WireRead.Str(e, "label"),
            WireRead.Optional(e, "runes") is { } runes ? RunePageSpec.FromJson(runes) : null,
            WireRead.OptStr(e, "runesNote"), WireRead.OptInt(e, "spell1ID"), WireRead.OptInt(e, "spell2ID"),
            WireRead.OptStr(e, "spellsNote"), WireRead.OptStr(e, "provenance"),
            WireRead.OptStr(e, "scope"), WireRead.OptStr(e, "patch"));
    }
}
