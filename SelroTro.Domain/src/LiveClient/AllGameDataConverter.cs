using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelroTro.Domain.LiveClient;

/// <summary>
/// Name-case-insensitive decoder for the Riot Live Client Data API's <c>/allgamedata</c> payload. Decodes the documented wire schema into
/// <see cref="AllGameData" />.
/// </summary>
/// <remarks>
/// Every property lookup is <see cref="StringComparison.OrdinalIgnoreCase" />-insensitive, so any future Riot patch that reshuffles casing on a stable field name does not
/// break the decoder.
/// </remarks>
internal sealed class AllGameDataConverter : JsonConverter<AllGameData>
{
    public override AllGameData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        ActivePlayer? activePlayer = null;
        // An absent or JSON-null activePlayer is tolerated and leaves the active player null,
        // unlike the two sections below.
        if (TryGetProperty(root, "activePlayer", out var activePlayerElement) && activePlayerElement.ValueKind != JsonValueKind.Null)
        {
            activePlayer = JsonSerializer.Deserialize<ActivePlayer>(activePlayerElement, options);
        }

        if (!TryGetProperty(root, "allPlayers", out var allPlayersElement))
        {
            throw new JsonException("AllGameData.allPlayers is required but missing from the Live Client payload.");
        }

        // An explicit JSON null here deserializes to null, so it is rejected just like a missing
        // section.
        IReadOnlyList<LivePlayer> allPlayers = JsonSerializer.Deserialize<IReadOnlyList<LivePlayer>>(allPlayersElement, options)
            ?? throw new JsonException("AllGameData.allPlayers decoded to null.");

        if (!TryGetProperty(root, "gameData", out var gameDataElement))
        {
            throw new JsonException("AllGameData.gameData is required but missing from the Live Client payload.");
        }

        // A null gameData section is rejected rather than producing a record with no game time.
        GameData gameData = JsonSerializer.Deserialize<GameData>(gameDataElement, options) ?? throw new JsonException("AllGameData.gameData decoded to null.");
        return new AllGameData(activePlayer, allPlayers, gameData);
    }

    /// <summary>
    /// Serializing AllGameData through these options always throws.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AllGameData value, JsonSerializerOptions options) =>
        throw new NotSupportedException("AllGameData is decode-only (no write path in this app).");

    /// <summary>Resolves a wire property by ordinal case-insensitive name lookup, returning <c>true</c> when the property is present.</summary>
    private static bool TryGetProperty(JsonElement root, string propertyName, out JsonElement value)
    {
        // Returns the first name that matches ignoring case, so if two properties differ only in
        // casing, the later one is ignored.
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        // The default element is only returned alongside false and must not be read.
        value = default;
        return false;
    }
}
