using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Combos;
using SelroTro.Domain.PlayerTags;
using SelroTro.Domain.Ranked;
using SelroTro.Domain.Telemetry;

namespace SelroTro.Domain.Opgg;

/// op.gg MCP client. Posts JSON-RPC `tools/call` requests to
/// `https://mcp-api.op.gg/mcp` and returns the tool text unwrapped
/// from the MCP envelope.
/// Auth is optional — we don't send `x-api-key`.
public sealed class OpggMcpClient
{
    private static readonly Uri Endpoint = new("https://mcp-api.op.gg/mcp");

    private readonly HttpClient _http;
    private readonly Action<string>? _logError;

    public OpggMcpClient(HttpMessageHandler? handler = null, Action<string>? logError = null)
    {
        // Only one client per instance; the 15-second timeout surfaces as TaskCanceledException,
        // reported as a timeout below.
        _http = new HttpClient(handler ?? new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
        _logError = logError;
    }

    /// Calls one op.gg MCP tool. Returns null on transport / MCP-level
    /// failure — callers fall through to their own null path. Returns
    /// the unwrapped tool text otherwise.
    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "Any failure falls through to null so callers can use their own fallback.")]
    public async Task<string?> CallToolAsync(
        string name,
        IReadOnlyDictionary<string, object?> arguments,
        CancellationToken ct = default)
    {
        var payload = new Dictionary<string, object?>
        {
            ["jsonrpc"] = "2.0",
            ["id"] = 1,
            ["method"] = "tools/call",
            ["params"] = new Dictionary<string, object?>
            {
                ["name"] = name,
                ["arguments"] = arguments,
            },
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json"),
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The server may answer either as plain JSON or as an event stream; ExtractToolText is
        // handed the raw body in both cases.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var extracted = OpggMetaBuildProvider.ExtractToolText(raw);
            // A successful status with no extractable tool text counts as Unsupported rather than
            // Http, so format changes are told apart from transport errors.
            UsageTelemetryHooks.Source(
                TelemetrySource.Opgg,
                extracted is not null
                    ? TelemetryOutcome.Ok
                    : response.IsSuccessStatusCode
                        ? TelemetryOutcome.Unsupported
                        : TelemetryOutcome.Http);
            return extracted;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (HttpRequestException)
        {
            UsageTelemetryHooks.Source(TelemetrySource.Opgg, TelemetryOutcome.Http);
            return null;
        }
        catch (TaskCanceledException)
        {
            UsageTelemetryHooks.Source(TelemetrySource.Opgg, TelemetryOutcome.Timeout);
            return null;
        }
        catch (Exception ex)
        {
            UsageTelemetryHooks.Source(TelemetrySource.Opgg, TelemetryOutcome.Unsupported);
            // Only unexpected failures are logged, with the full exception text.
            var message = $"op.gg MCP call '{name}' failed: {ex}";
            _logError?.Invoke(message);
            return null;
        }
    }
}

/// Bridges `OpggMcpClient` into the Func-shaped APIs that the build,
/// matchup, player-tag and rank consumers expect, so the bridge is
/// written in one place.
public static class OpggProviderFactory
{
    /// `lol_get_champion_analysis`: every per-champion meta sub-table.
    /// Builds a typed `OpggMetaBuildProvider` over the client.
    public static OpggMetaBuildProvider CreateMetaBuildProvider(OpggMcpClient client) =>
        new(async (gameMode, championKey, position, ct) =>
        {
            var args = new Dictionary<string, object?>
            {
                ["game_mode"] = gameMode,
                ["champion"] = championKey,
                ["position"] = position,
                ["desired_output_fields"] = ChampionAnalysisFields,
            };
            return await client.CallToolAsync("lol_get_champion_analysis", args, ct)
                .ConfigureAwait(false);
        });

    /// `lol_get_lane_matchup_guide`: structured lane-matchup guide
    /// against a specific opponent. Builds a typed `OpggMatchupProvider`
    /// over the client.
    public static OpggMatchupProvider CreateMatchupProvider(OpggMcpClient client) =>
        new(async (position, myChampionKey, opponentChampionKey, ct) =>
        {
            var args = new Dictionary<string, object?>
            {
                ["position"] = position,
                ["my_champion"] = myChampionKey,
                ["opponent_champion"] = opponentChampionKey,
            };
            // No desired_output_fields here: the default payload is used as is.
            return await client.CallToolAsync("lol_get_lane_matchup_guide", args, ct)
                .ConfigureAwait(false);
        });

    /// `lol_list_summoner_matches`: per-Riot-ID recent match list,
    /// with field projection to keep the markdown small.
    public static PlayerTagFetcher CreatePlayerTagFetcher(OpggMcpClient client) =>
        new(async (gameName, tagLine, region, limit) =>
        {
            var args = new Dictionary<string, object?>
            {
                ["game_name"] = gameName,
                ["tag_line"] = tagLine,
                ["region"] = region,
                ["limit"] = limit,
                ["desired_output_fields"] = MatchListFields,
            };
            // The fetcher signature carries no token, so this call cannot be cancelled by the
            // caller.
            return await client.CallToolAsync("lol_list_summoner_matches", args, CancellationToken.None)
                .ConfigureAwait(false);
        });

    /// `lol_get_summoner_profile` with narrowed fields: per-queue
    /// league entries (tier / LP / wins / losses).
    public static SummonerProfileFetcher CreateSummonerProfileFetcher(OpggMcpClient client) =>
        new(async (gameName, tagLine, region) =>
        {
            var args = new Dictionary<string, object?>
            {
                ["game_name"] = gameName,
                ["tag_line"] = tagLine,
                ["region"] = region,
                ["desired_output_fields"] = SummonerProfileFields,
            };
            // No token here either; the call ends only on completion or the client timeout.
            return await client.CallToolAsync("lol_get_summoner_profile", args)
                .ConfigureAwait(false);
        });

    /// `lol_get_champion_analysis` without a field projection: the full
    /// analysis script carries the champion's `SkillCombo(...)` entries.
    /// Builds a typed `OpggComboProvider` over the client.
    public static OpggComboProvider CreateComboProvider(OpggMcpClient client) =>
        new(async (gameMode, championKey, position) =>
        {
            var args = new Dictionary<string, object?>
            {
                ["game_mode"] = gameMode,
                ["champion"] = championKey,
                ["position"] = position,
            };
            return await client.CallToolAsync("lol_get_champion_analysis", args)
                .ConfigureAwait(false);
        });

    // Champion-analysis projection: item slots (starter, boots, core, fourth,
    // fifth and last items) with their ids, names and rates, plus the rune pages.
    private static readonly IReadOnlyList<string> ChampionAnalysisFields = new[]
    {
        "champion",
        "data.starter_items.ids",
        "data.starter_items.ids_names",
        "data.boots.ids",
        "data.boots.ids_names",
        "data.boots.pick_rate",
        "data.core_items.ids",
        "data.core_items.ids_names",
        "data.core_items.win",
        "data.fourth_items[].ids",
        "data.fourth_items[].ids_names",
        "data.fourth_items[].pick_rate",
        "data.fourth_items[].win",
        "data.fifth_items[].ids",
        "data.fifth_items[].ids_names",
        "data.fifth_items[].play",
        "data.last_items[].ids",
        "data.last_items[].ids_names",
        "data.last_items[].play",
        "data.last_items[].win",
        "data.runes.primary_page_name",
        "data.runes.primary_rune_ids",
        "data.runes.primary_rune_names",
        "data.runes.secondary_page_name",
        "data.runes.secondary_rune_ids",
        "data.runes.secondary_rune_names",
        "data.runes.stat_mod_ids",
        "data.runes.pick_rate",
        "data.runes.win",
        "data.runes.play",

        // Counter pool: explicit `weak_counters` plus the broader per-role
        // `counters` list, which carries win rates.
        "data.weak_counters",
        "data.summary.positions[].counters[].{champion_id,champion_name,play,win}",
    };

    /// <summary>
    /// Only champion names per participant are requested, to keep the reply small.
    /// </summary>
    private static readonly IReadOnlyList<string> MatchListFields = new[]
    {
        "data.game_history[].participants[].champion_name",
    };

    // Narrow to just the per-queue league entries instead of the full profile.
    private static readonly IReadOnlyList<string> SummonerProfileFields = new[]
    {
        "data.summoner.league_stats[].game_type",
        "data.summoner.league_stats[].win",
        "data.summoner.league_stats[].lose",
        "data.summoner.league_stats[].tier_info.tier",
        "data.summoner.league_stats[].tier_info.division",
        "data.summoner.league_stats[].tier_info.lp",
    };
}
