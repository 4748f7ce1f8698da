namespace SelroTro.Domain.PublicActions;

using System.Text;
using System.Text.Json.Nodes;
using SelroTro.Domain.Builds;

/// <summary>A Data Dragon item catalog together with the patch it was fetched for.</summary>
public sealed record ItemCatalogSnapshot(string Patch, ItemCatalog Catalog);

/// <summary>
/// One op.gg build as a League item set the player imports by hand (Item sets → Import item set):
/// a "Starting items" block, a "Core" block and a "Boots" block, tied to the champion and the
/// mode's map. Equality compares the item lists by value.
/// </summary>
public sealed record ItemSetImportRequest
{
    private ItemSetImportRequest(
        int championId, string championName, MetaModeRoute mode,
        IReadOnlyList<int> starterItemIds, IReadOnlyList<int> coreItemIds, int? bootsItemId)
    {
        ChampionId = championId;
        ChampionName = championName;
        Mode = mode;
        StarterItemIds = starterItemIds;
        CoreItemIds = coreItemIds;
        BootsItemId = bootsItemId;
    }

    public int ChampionId { get; }
    public string ChampionName { get; }
    public MetaModeRoute Mode { get; }
    public IReadOnlyList<int> StarterItemIds { get; }
    public IReadOnlyList<int> CoreItemIds { get; }
    public int? BootsItemId { get; }

    /// <summary>Every item id the file would name, starter first.</summary>
    public IReadOnlyList<int> AllItemIds =>
        StarterItemIds.Concat(CoreItemIds).Concat(BootsItemId is { } b ? [b] : Array.Empty<int>()).ToList();

    /// <summary>Null when the build has no item, the champion is unknown, or the mode is unsupported.</summary>
    public static ItemSetImportRequest? FromOpgg(ExportBuildPayload payload, int championId, MetaModeRoute mode, string championName)
    {
        if (championId <= 0 || mode is MetaModeRoute.UnsupportedRoute) return null;
        var starters = payload.StarterItemIds.Where(i => i > 0).ToList();
        var core = payload.CoreItemIds.Where(i => i > 0).ToList();
        int? boots = payload.BootsItemId is > 0 ? payload.BootsItemId : null;
        if (starters.Count == 0 && core.Count == 0 && boots is null) return null;
        return new ItemSetImportRequest(championId, championName, mode, starters, core, boots);
    }

    /// <summary>Summoner's Rift 11, ARAM 12, Arena 30.</summary>
    public int MapId => Mode switch
    {
        MetaModeRoute.AramRoute => 12,
        MetaModeRoute.ArenaRoute => 30,
        _ => 11,
    };

    private string ModeLabel => Mode switch
    {
        MetaModeRoute.AramRoute => "ARAM",
        MetaModeRoute.ArenaRoute => "Arena",
        _ => "Summoner's Rift",
    };

    public string Title => $"{ChampionName} op.gg {ModeLabel}";

    /// <summary>A file name without characters Windows forbids.</summary>
    public string ExportFileName
    {
        get
        {
            var invalid = new HashSet<char>("<>:\"/\\|?*");
            var safe = new string(Title.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
            return safe + ".json";
        }
    }

    /// <summary>Legal only against a live catalog that knows every item id of the set.</summary>
    public bool IsLegal(ItemCatalogSnapshot? items) =>
        items is not null &&
        !string.IsNullOrWhiteSpace(items.Patch) &&
        AllItemIds.All(items.Catalog.NameById.ContainsKey);

    /// <summary>The League client's item-set JSON, UTF-8 encoded.</summary>
    public byte[] ExportFileData()
    {
        static JsonObject Block(string type, IEnumerable<int> ids) => new()
        {
            ["type"] = type,
            ["items"] = new JsonArray(ids.Select(id => (JsonNode)new JsonObject
            {
                ["id"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["count"] = 1,
            }).ToArray()),
        };

        var blocks = new JsonArray();
        if (StarterItemIds.Count > 0) blocks.Add(Block("Starting items", StarterItemIds));
        if (CoreItemIds.Count > 0) blocks.Add(Block("Core", CoreItemIds));
        if (BootsItemId is { } boots) blocks.Add(Block("Boots", [boots]));

        var root = new JsonObject
        {
            ["title"] = Title,
            ["associatedMaps"] = new JsonArray(MapId),
            ["associatedChampions"] = new JsonArray(ChampionId),
            ["blocks"] = blocks,
        };
        return Encoding.UTF8.GetBytes(root.ToJsonString());
    }

    public bool Equals(ItemSetImportRequest? other) =>
        other is not null &&
        ChampionId == other.ChampionId &&
        ChampionName == other.ChampionName &&
        Mode == other.Mode &&
        BootsItemId == other.BootsItemId &&
        StarterItemIds.SequenceEqual(other.StarterItemIds) &&
        CoreItemIds.SequenceEqual(other.CoreItemIds);

    public override int GetHashCode() => HashCode.Combine(ChampionId, ChampionName, Mode, BootsItemId, AllItemIds.Count);
}
