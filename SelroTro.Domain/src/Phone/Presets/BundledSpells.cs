/*
 * Lists nine summoner spells with their ids and exposes those ids in list order. It maps an id to
 * a display name and checks a chosen pair of spells against an allowed list that the caller
 * supplies.
 */
using System.Globalization;

namespace SelroTro.Domain.Phone.Presets;

public sealed record SummonerSpellInfo(long Id, string Name);

public static class BundledSpellCatalog
{
    public static readonly IReadOnlyList<SummonerSpellInfo> All =
    [
        new(4, "Flash"), new(14, "Ignite"), new(12, "Teleport"),
        new(11, "Smite"), new(7, "Heal"), new(21, "Barrier"),
        new(3, "Exhaust"), new(6, "Ghost"), new(1, "Cleanse"),
    ];

    public static readonly IReadOnlyList<long> ClassicIDs = All.Select(s => s.Id).ToArray();

    /// <summary>
    /// A null id gives "Unknown", and an id not in All gives a placeholder; for example, Name(2)
    /// gives "Spell #2". The lookup is a linear scan of the nine entries.
    /// </summary>
    public static string Name(long? id) =>
        id is { } value ? All.FirstOrDefault(s => s.Id == value)?.Name ?? "Spell #" + value.ToString(CultureInfo.InvariantCulture) : "Unknown";

    /// <summary>
    /// Returns null when the pair is acceptable and a message otherwise. The duplicate check runs
    /// first, so (4, 4) reports "different spells" even when 4 is allowed.
    /// </summary>
    public static string? Validate(long spell1, long spell2, IReadOnlyList<long> allowed)
    {
        if (spell1 == spell2) return "Choose two different spells.";
        return allowed.Contains(spell1) && allowed.Contains(spell2)
            ? null
            : "One of these spells isn't available in this mode.";
    }
}
