/*
 * Holds one draft's loadout candidates as a wire record that can check its own shape and convert
 * to and from JSON. IsWellFormed combines per-field limits with cross-field rules between the
 * status, the candidate list and each candidate's notes. ToJson and FromJson use the same key
 * names, so a written record reads back under the same keys.
 */
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>Read-only loadout candidates for this phone's own draft evidence.</summary>
public sealed record PreparationCandidates(
    string RequestID,
    string DraftID,
    string ContextID,
    long ChampionID,
    long? QueueID,
    string? ModeLabel,
    string? Role,
    CandidateRoleBasis? RoleBasis,
    CandidateStatus Status,
    string? StatusDetail,
    string Source,
    string Provenance,
    string? Scope,
    string? Patch,
    CandidateFreshness Freshness,
    string? FreshnessDetail,
    bool Complete,
    long FetchAgeMs,
    long? SourceQueueID,
    string? SourceQueueLabel,
    ProtocolList<LoadoutCandidate> Candidates)
{
    /// <summary>
    /// Upper bound on the Candidates count enforced by IsWellFormed.
    /// </summary>
    public const int MaxCandidates = 6;
    /// <summary>
    /// Measured in graphemes by Text, not in UTF-16 chars.
    /// </summary>
    public const int MaxTextLength = 120;

    /// <summary>True when the visible rows came from a different queue than this session.</summary>
    public bool UsesOtherQueueData => SourceQueueID is { } source && QueueID is { } queue && source != queue;

    /// <summary>
    /// Everything must hold at once. Status Available requires at least one candidate, and any
    /// other status requires none, so Available with zero rows fails. Each candidate ID must be
    /// non-empty, at most 64 graphemes, and unique under ordinal comparison. Runes and RunesNote
    /// are mutually exclusive. The two spells come as a pair, and a pair is present exactly when
    /// SpellsNote is absent.
    /// </summary>
    public bool IsWellFormed =>
        ProtocolText.TryParseUuid(RequestID, out _) &&
        ChampionID > 0 &&
        Candidates.Count <= MaxCandidates &&
        WireLimits.IsValid(FetchAgeMs, 600000) &&
        new string?[] { StatusDetail, Source, Provenance, Scope, Patch, FreshnessDetail, ModeLabel, Role, SourceQueueLabel }.All(Text) &&
        (SourceQueueID is not { } sourceValue || sourceValue > 0) &&
        Candidates.Select(c => c.CandidateID).Distinct(StringComparer.Ordinal).Count() == Candidates.Count &&
        (Status == CandidateStatus.Available) == (Candidates.Count > 0) &&
        Candidates.All(c =>
            c.CandidateID.Length > 0 && ProtocolText.GraphemeCount(c.CandidateID) <= 64 &&
            new[] { c.Label, c.RunesNote, c.SpellsNote, c.Provenance, c.Scope, c.Patch }.All(Text) &&
            ((c.Runes is null) == (c.RunesNote is not null)) &&
            ((c.Spell1ID is null) == (c.Spell2ID is null)) &&
            ((c.Spell1ID is null) == (c.SpellsNote is not null)));

    /// <summary>
    /// Nullable members go through the Opt writers and required ones through the plain writers,
    /// matching the reader chosen for each key in FromJson.
    /// </summary>
    internal JObject ToJson() => new JObject()
        .Str("requestID", RequestID).Str("draftID", DraftID).Str("contextID", ContextID).Int("championID", ChampionID)
        .OptInt("queueID", QueueID).OptStr("modeLabel", ModeLabel).OptStr("role", Role)
        .OptEnum("roleBasis", RoleBasis).Enum("status", Status).OptStr("statusDetail", StatusDetail)
        .Str("source", Source).Str("provenance", Provenance).OptStr("scope", Scope).OptStr("patch", Patch)
        .Enum("freshness", Freshness).OptStr("freshnessDetail", FreshnessDetail).Bool("complete", Complete)
        .Int("fetchAgeMs", FetchAgeMs).OptInt("sourceQueueID", SourceQueueID).OptStr("sourceQueueLabel", SourceQueueLabel)
        .Arr("candidates", Candidates.Select(c => c.ToJson()));

    internal static PreparationCandidates FromJson(JsonElement e)
    {
        // Runs before any field is read.
        WireRead.Object(e);
        // The arguments are positional and must follow the record's parameter order. Many
        // neighbours share a type, so a swap would still compile.
        return new(
            WireRead.Str(e, "requestID"), WireRead.Str(e, "draftID"), WireRead.Str(e, "contextID"), WireRead.Int(e, "championID"),
            WireRead.OptInt(e, "queueID"), WireRead.OptStr(e, "modeLabel"), WireRead.OptStr(e, "role"),
            WireRead.OptEnum<CandidateRoleBasis>(e, "roleBasis"), WireRead.Enum<CandidateStatus>(e, "status"),
            WireRead.OptStr(e, "statusDetail"), WireRead.Str(e, "source"), WireRead.Str(e, "provenance"),
            WireRead.OptStr(e, "scope"), WireRead.OptStr(e, "patch"), WireRead.Enum<CandidateFreshness>(e, "freshness"),
            WireRead.OptStr(e, "freshnessDetail"), WireRead.Bool(e, "complete"), WireRead.Int(e, "fetchAgeMs"),
            WireRead.OptInt(e, "sourceQueueID"), WireRead.OptStr(e, "sourceQueueLabel"),
            WireRead.List(e, "candidates", LoadoutCandidate.FromJson));
    }

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, null passes outright, and any other text must
    /// satisfy both the length and the control-character test.
    /// </summary>
    internal static bool Text(string? text) => text is null || ProtocolText.GraphemeCount(text) <= MaxTextLength &&
        !ProtocolText.ContainsControl(text);
}
