namespace LorleNia.Windows.Overlay.Panels;

/// <summary>One recommended-build item line: its name, whether the player owns it, whether it's the next to buy,
/// its id + icon URL, and whether it gets a connector to the item before it in the line.
/// `Id` + `IconUrl` default to 0/null, so call sites that don't carry art keep compiling unchanged.</summary>
public sealed record BuildItemRow(string Name, bool Owned, bool IsNext, int Id = 0, string? IconUrl = null,
    bool ShowConnector = false);
