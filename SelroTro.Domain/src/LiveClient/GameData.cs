/*
 * Carries game time plus optional mode and map, decoded from gameData.
 */
using System.Text.Json.Serialization;

namespace SelroTro.Domain.LiveClient;

public sealed record GameData(double GameTime, string? GameMode = null, int? MapNumber = null);
