/*
 * Groups the active player, the player list and game data into one record whose JSON reading and
 * writing go through a custom converter.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace SelroTro.Domain.LiveClient;

[JsonConverter(typeof(AllGameDataConverter))]
public sealed record AllGameData(
    ActivePlayer ActivePlayer,
    IReadOnlyList<LivePlayer> AllPlayers,
    GameData GameData);
