/*
 * Models a game-flow session read from JSON and derives a single map id from up to three places
 * the payload may carry one. Custom converters turn each map-id field into an int?, where null
 * means absent and the Malformed sentinel means present but not a 32-bit integer; ParseId and
 * ParseField hold that shared rule. ResolvedMapId then checks map.id, queue.mapId and the map
 * number in that order. It gives up on a malformed value or on two positive values that differ.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelroTro.Domain.Relaunch;

public sealed record GameflowSession(string Phase,
                                     [property: JsonPropertyName("gameData")] GameflowSession.GameData? Data = null,
                                     [property: JsonPropertyName("map")] GameflowSession.MapInfo? Map = null)
{
    // Sentinel for "present but not an integer" (a float, an object, a string,
    // a boolean).
    internal const int Malformed = int.MinValue;

    public sealed record GameData(IReadOnlyList<Player> TeamOne,
                                  IReadOnlyList<Player> TeamTwo,
                                  [property: JsonConverter(typeof(LenientMapIdConverter))] int? MapNumber = null,
                                  QueueInfo? Queue = null);

    // Converted with the lenient converter so a present-but-unreadable map is
    // located as informative but never actionable.
    [JsonConverter(typeof(MapInfoConverter))]
    public sealed record MapInfo(int? Id);

    /// <summary>
    /// A QueueInfo whose "mapId" is absent or null reads as MapId null; a non-object queue value
    /// reads as Malformed.
    /// </summary>
    [JsonConverter(typeof(QueueInfoConverter))]
    public sealed record QueueInfo(int? MapId);

    public sealed record Player(int? ChampionId,
                                string? SummonerName,
                                string? GameName,
                                string? TagLine,
                                int? TeamId,
                                string? Puuid,
                                long? SummonerId)
    {
        /// <summary>
        /// Empty strings count as missing, so GameName "" with SummonerName "Foo" gives "Foo".
        /// </summary>
        public string? DisplayName => !string.IsNullOrEmpty(GameName) ? GameName : !string.IsNullOrEmpty(SummonerName) ? SummonerName : null;
        /// <summary>
        /// Only set when both parts are non-empty; one part alone yields null.
        /// </summary>
        public (string GameName, string TagLine)? RiotId =>
            !string.IsNullOrEmpty(GameName) && !string.IsNullOrEmpty(TagLine) ? (GameName, TagLine) : null;
    }

    internal sealed class LenientMapIdConverter : JsonConverter<int?>
    {
        /// <summary>
        /// With this set, a JSON null also reaches Read and goes through ParseId like every other
        /// value.
        /// </summary>
        public override bool HandleNull => true;

        public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            ParseId(JsonElement.ParseValue(ref reader));

        public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
        {
            // A Malformed value is written back as the number int.MinValue, which reads as
            // Malformed again.
            if (value is { } id) writer.WriteNumberValue(id);
            else writer.WriteNullValue();
        }
    }

    internal sealed class MapInfoConverter : JsonConverter<MapInfo>
    {
        public override MapInfo? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var element = JsonElement.ParseValue(ref reader);
            // A null map object gives a null MapInfo rather than a MapInfo with a null Id. Any
            // other non-object value becomes Malformed through ParseField.
            return element.ValueKind == JsonValueKind.Null
                ? null
                : new MapInfo(ParseField(element, nameof(MapInfo.Id).ToLowerInvariant()));
        }

        public override void Write(Utf8JsonWriter writer, MapInfo value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            // An absent Id is left out of the object, which reads back as null.
            if (value.Id is { } id) writer.WriteNumber(nameof(MapInfo.Id).ToLowerInvariant(), id);
            writer.WriteEndObject();
        }
    }

    internal sealed class QueueInfoConverter : JsonConverter<QueueInfo>
    {
        public override QueueInfo? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var element = JsonElement.ParseValue(ref reader);
            return element.ValueKind == JsonValueKind.Null
                ? null
                : new QueueInfo(ParseField(element, "mapId"));
        }

        public override void Write(Utf8JsonWriter writer, QueueInfo value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            if (value.MapId is { } id) writer.WriteNumber("mapId", id);
            writer.WriteEndObject();
        }
    }

    // A present-but-unreadable id is Malformed (never actionable); an integer
    // is kept as-is. `null` and an absent member are "absent", never Malformed.
    private static int? ParseId(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Undefined => null,
        JsonValueKind.Number when element.TryGetInt32(out var id) => id is Malformed ? Malformed : id,
        JsonValueKind.Null => null,
        _ => Malformed,
    };

    /// <summary>
    /// The property lookup is case-sensitive, so only an exact "id" or "mapId" member is found.
    /// </summary>
    private static int? ParseField(JsonElement container, string field) =>
        container.ValueKind is JsonValueKind.Null ? null :
        container.ValueKind is not JsonValueKind.Object ? Malformed :
        container.TryGetProperty(field, out var element) ? ParseId(element) : null;

    public bool IsLoadingOrInGame => Phase is "GameStart" or "InProgress";

    // Keyed on map.id with queue.mapId and then the map number as fallbacks.
    // Sources that disagree yield null.
    [JsonIgnore]
    public int? ResolvedMapId
    {
        get
        {
            int? resolved = null;
            // Sources are checked in priority order; a null entry covers both a missing container
            // and an absent field.
            foreach (var id in new[] { Map?.Id, Data?.Queue?.MapId, Data?.MapNumber })
            {
                if (id is null)
                {
                    continue;
                }

                // A present-but-unreadable id makes the map genuinely unknown,
                // so no other source may be substituted.
                if (id is Malformed)
                {
                    return null;
                }

                // This must follow the Malformed check, because int.MinValue is also <= 0 and
                // would otherwise be skipped silently.
                if (id <= 0)
                {
                    continue;
                }

                // Example: map.id 11, queue.mapId 11 and map number 0 resolve to 11, but map.id 11
                // with queue.mapId 12 returns null.
                if (resolved is not null && resolved != id)
                {
                    return null;
                }

                resolved = id;
            }

            return resolved;
        }
    }
}
