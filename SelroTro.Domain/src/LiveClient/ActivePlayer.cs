/*
 * Carries two optional player names; each defaults to null when absent.
 */
using System.Text.Json.Serialization;

namespace SelroTro.Domain.LiveClient;

public sealed record ActivePlayer(string? SummonerName = null, string? RiotIdGameName = null);
