using System.Text.Json;
using System.Net.Http.Json;
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Builds;

/// <summary>
/// Takes a champion's op.gg analysis, fetched through the injected delegate, and turns the DSL it
/// returns into a <see cref="MetaBuildAdvice"/>.
///
/// Trust model: op.gg analytics are treated as OUT OF TERMS, so every build this produces carries
/// <see cref="MetaFreshness.Unverified"/>. It never invents data — any failure (no text,
/// unrecognised or wrongly-shaped DSL) yields <see cref="MetaBuildAdvice.Unavailable"/> so the
/// caller can keep its base advice.
/// </summary>
public sealed class OpggMetaBuildProvider : IMetaBuildProvider
{
    private readonly Func<string, string, string, CancellationToken, Task<string?>> _fetchDslText;

    /// <param name="fetchDslText">
    /// Optional fetch: (gameMode, championKey, position) → DSL analysis script, or null on any
    /// failure. Null means every fetch yields no text, so the provider always reports unavailable.
    /// </param>
    public OpggMetaBuildProvider(Func<string, string, string, Task<string?>>? fetchDslText = null)
    {
        // A null fetch becomes one that always yields null text, so every lookup ends in the
        // "op.gg unavailable" result rather than a null-reference failure.
        var fetch = fetchDslText ?? ((_, _, _) => Task.FromResult<string?>(null));
        // The cancellation token is dropped here: a fetch without a token runs to completion even
        // after the caller cancels, and only the check after the await observes it.
        _fetchDslText = (mode, key, position, _) => fetch(mode, key, position);
    }

    /// <summary>Fetch with cancellation: (gameMode, championKey, position, token) → DSL script or null.</summary>
    public OpggMetaBuildProvider(Func<string, string, string, CancellationToken, Task<string?>> fetchDslText)
        => _fetchDslText = fetchDslText;

    /// <summary>
    /// Derives the op.gg champion key from a display name ("Dr. Mundo" → "DR_MUNDO",
    /// "Kai'Sa" → "KAISA", "Wukong" → "WUKONG"). Pure.
    /// </summary>
    public static string OpggChampionKey(string displayName)
        => new(displayName.ToUpperInvariant().Replace(" ", "_")
            .Where(c => (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') || c is '_').ToArray());

    public Task<MetaBuildAdvice> FetchAsync(string championDisplayName, MetaQuery query)
        => FetchAsync(championDisplayName, query, CancellationToken.None);

    public async Task<MetaBuildAdvice> FetchAsync(string championDisplayName, MetaQuery query, CancellationToken ct)
    {
        // Punctuation and spaces are stripped or mapped to underscores, so a name made only of
        // other characters gives an empty key and no fetch is made.
        var key = OpggChampionKey(championDisplayName);
        if (key.Length == 0) return MetaBuildAdvice.Unavailable("champion not identified");

        // op.gg cannot answer for a role Riot did not assign; do not call it.
        if (query is MetaQuery.SummonersRiftQuery { Role: MetaRole.Unknown }) return MetaBuildAdvice.Unavailable("role unknown — op.gg needs a lane");

        var text = await _fetchDslText(query.OpggGameMode, key, query.OpggPosition, ct).ConfigureAwait(false);
        // A fetch that ignores the token and returns late still ends in cancellation, not in a
        // result the caller has already given up on.
        ct.ThrowIfCancellationRequested();
        if (text is null) return MetaBuildAdvice.Unavailable("op.gg unavailable") with { AdviceComplete = false };

        // op.gg answers "no analysis published" (empty core item arrays) for part of its champion
        // pool. That is an answer, not an outage, so report it as a clean unavailable instead.
        var parsed = new OpggDslParser().Parse(text);
        // The empty-analysis test runs only when parsing failed, so a script that parses is used
        // even if it also holds an empty CoreItems call.
        if (parsed is null && IsRecognizedEmptyAnalysis(text)) return MetaBuildAdvice.Unavailable("no op.gg build for this pick");
        // AdviceComplete is false for outages and unrecognised scripts but left as is for the
        // published "no build" answer, which lets the caller tell the two apart.
        if (parsed is null) return MetaBuildAdvice.Unavailable("op.gg data not recognized") with { AdviceComplete = false };

        // The query itself says whether the core was derived from a real lane or from op.gg's
        // recommendation. ARAM carries no lane, so what op.gg recommended there is the core; it is
        // never applied to Summoner's Rift as though that lane had been played.
        var baseRole = query switch
        {
            MetaQuery.SummonersRiftQuery q => q.Role,
            MetaQuery.AramQuery => MetaRole.Mid,
            _ => throw new InvalidOperationException("unreachable MetaQuery case"),
        };
        var roleInferred = query switch
        {
            MetaQuery.SummonersRiftQuery q => q.RoleInferred,
            _ => false,
        };
        // Only an ARAM query marks the build with this flag; a Summoner's Rift query, inferred
        // role or not, leaves it false.
        var aram = query switch
        {
            MetaQuery.AramQuery => true,
            _ => false,
        };
        var build = new MetaBuild(parsed.Boots, parsed.CoreItems, parsed.PrimaryRune,
            baseRole, roleInferred, parsed.StarterItems, parsed.SituationalSlots, aram, parsed.RunePage,
            parsed.WeakCounters);

        // Every build from this source carries Unverified freshness, whatever the parse produced.
        return new MetaBuildAdvice(MetaBuildResult.FromBuild(build), MetaFreshness.Unverified, "op.gg popular — not recommended");
    }

    /// <summary>
    /// True for the response op.gg gives for a champion with no analysis yet: an analysis script
    /// whose <c>CoreItems</c> call takes two empty arrays.
    ///
    /// <para>The match is anchored on the <c>CoreItems(</c> function name at a call boundary so a
    /// longer identifier that merely ends in the text cannot satisfy it.</para>
    /// </summary>
    public static bool IsRecognizedEmptyAnalysis(string text)
        => text.Contains("LolGetChampionAnalysis(", StringComparison.Ordinal)
           && System.Text.RegularExpressions.Regex.IsMatch(text,
               "(?<![A-Za-z])CoreItems\\(\\s*\\[\\s*\\]\\s*,\\s*\\[\\s*\\]");

    /// <summary>
    /// Pulls the DSL analysis script out of op.gg's <c>lol_get_champion_analysis</c> MCP tool reply —
    /// either the raw JSON body or an SSE <c>data:</c> event — by decoding the JSON-RPC envelope and
    /// collecting the <c>text</c> blocks from <c>result.content</c>. We must not hand-slice the raw
    /// bytes: the reply carries many escaped quotes, so a fixed-width slice glues neighbouring envelope
    /// fragments (<c>content":[{"type":"text"</c>) onto the script and the DSL parser sees no calls.
    /// Returns null when no script is present (protocol error, empty content) so the caller degrades.
    /// </summary>
    public static string? ExtractToolText(string raw)
    {
        // A raw JSON body is tried first; SSE parsing is only the fallback when the whole reply is
        // not one decodable envelope.
        var decoded = DecodeEnvelope(raw);
        if (decoded is not null) return decoded;

        // SSE framing: find the first `data:` event whose payload is a JSON-RPC message, decode it.
        foreach (var line in raw.Split('\n'))
        {
            // SSE lines may end in CRLF; without trimming the carriage return, the payload would
            // keep a trailing '\r' before the JSON parse.
            var trimmed = line.TrimEnd('\r');
            if (!trimmed.StartsWith("data:", StringComparison.Ordinal)) continue;
            var payload = trimmed["data:".Length..].Trim();
            decoded = DecodeEnvelope(payload);
            // The first data event that decodes to text wins; later events, and earlier ones that
            // are errors or carry no text, are skipped.
            if (decoded is not null) return decoded;
        }
        return null;
    }

    /// <summary>
    /// Decodes one JSON-RPC envelope, returning the concatenated <c>text</c> blocks of its
    /// <c>result.content</c>, or null for any other shape (errors, empty content, invalid JSON).
    /// </summary>
    private static string? DecodeEnvelope(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A top-level array or scalar is valid JSON but cannot be a JSON-RPC reply, so it is
            // rejected before any property lookup.
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A JSON-RPC error carries no analysis text.
            if (root.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
                return null;
            if (!root.TryGetProperty("result", out var result)) return null;
            if (!result.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
                return null;

            var parts = new List<string>();
            foreach (var block in content.EnumerateArray())
            {
                // Non-object blocks and non-text blocks are skipped rather than failing the whole
                // envelope, so a mix of content types still yields its text.
                if (block.ValueKind != JsonValueKind.Object) continue;
                if (!block.TryGetProperty("type", out var type)
                    || type.ValueKind != JsonValueKind.String || type.GetString() != "text") continue;
                if (!block.TryGetProperty("text", out var text) || text.ValueKind != JsonValueKind.String) continue;
                parts.Add(text.GetString()!);
            }
            // Several text blocks are joined with newlines, e.g. two blocks "A" and "B" become
            // "A\nB"; no text blocks at all means null, not an empty string.
            return parts.Count == 0 ? null : string.Join("\n", parts);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
