/*
 * Holds bundled rune data and derives page names, validation and defaults from it. The data is
 * five styles, each with a keystone row and three minor rows, plus three stat-shard rows. Lookups
 * scan these lists by id, and unknown ids get placeholder labels instead of failing. Validate
 * checks a nine-position page: four primary picks, two secondary picks, then three shards.
 * DefaultPage fills that same layout from each row's first entry, so reordering a row changes the
 * defaults. The preset editing code reuses RowContains, MinorRow and KnownPerkName for its own
 * edits.
 */
using System.Globalization;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Presets;

/// <summary>
/// Curated offline rune-page data: the five primary trees with complete
/// rows plus the stat-shard rows, so any validate-accepted page
/// selection has a real name even offline.
/// Layout matches Riot rune-row order: per-row lists with the row's
/// first perk as the default pick (DefaultPage relies on it).
/// </summary>
public static class BundledRuneCatalog
{
    // RunePerk's Id/Name are domain-canonical well-known values
    // (RunePerk owns carrying them); only this bundled catalog's
    // composition is local.
    private static IReadOnlyList<RunePerk> Perks(
        params (long Id, string Name)[] list) =>
        list.Select(p => new RunePerk(p.Id, p.Name)).ToArray();

    /// <summary>
    /// List order matters: DefaultPage falls back to index 1 for an unknown primary and to the
    /// first style differing from the primary for the secondary. Validate and MinorRow index
    /// Rows[0] to Rows[3] directly, so every style must keep four rows.
    /// </summary>
    public static readonly IReadOnlyList<RuneStyle> Styles =
    [
        new(8000, "Precision",
            [
                Perks((8005, "Press the Attack"), (8008, "Lethal Tempo"),
                      (8021, "Fleet Footwork"), (8010, "Conqueror")),
                Perks((9101, "Absorb Life"), (9111, "Triumph"),
                      (8009, "Presence of Mind")),
                Perks((9104, "Legend: Alacrity"), (9105, "Legend: Haste"),
                      (9103, "Legend: Bloodline")),
                Perks((8014, "Coup de Grace"), (8017, "Cut Down"),
                      (8299, "Last Stand"))
            ]),
        new(8100, "Domination",
            [
                Perks((8112, "Electrocute"), (8128, "Dark Harvest"),
                      (9923, "Hail of Blades")),
                Perks((8126, "Cheap Shot"), (8139, "Taste of Blood"),
                      (8143, "Sudden Impact")),
                Perks((8137, "Sixth Sense"), (8140, "Grisly Mementos"),
                      (8141, "Deep Ward")),
                Perks((8135, "Treasure Hunter"), (8105, "Relentless Hunter"),
                      (8106, "Ultimate Hunter"))
            ]),
        new(8200, "Sorcery",
            [
                Perks((8214, "Summon Aery"), (8229, "Arcane Comet"),
                      (8230, "Phase Rush")),
                Perks((8224, "Axiom Arcanist"), (8226, "Manaflow Band"),
                      (8275, "Nimbus Cloak")),
                Perks((8210, "Transcendence"), (8234, "Celerity"),
                      (8233, "Absolute Focus")),
                Perks((8237, "Scorch"), (8232, "Waterwalking"),
                      (8236, "Gathering Storm"))
            ]),
        new(8400, "Resolve",
            [
                Perks((8437, "Grasp of the Undying"), (8439, "Aftershock"),
                      (8465, "Guardian")),
                Perks((8446, "Demolish"), (8463, "Font of Life"),
                      (8401, "Shield Bash")),
                Perks((8429, "Conditioning"), (8444, "Second Wind"),
                      (8473, "Bone Plating")),
                Perks((8451, "Overgrowth"), (8453, "Revitalize"),
                      (8242, "Unflinching"))
            ]),
        new(8300, "Inspiration",
            [
                Perks((8351, "Glacial Augment"), (8360, "Unsealed Spellbook"),
                      (8369, "First Strike")),
                Perks((8306, "Hextech Flashtraption"), (8304, "Magical Footwear"),
                      (8321, "Cash Back")),
                Perks((8313, "Triple Tonic"), (8352, "Time Warp Tonic"),
                      (8345, "Biscuit Delivery")),
                Perks((8347, "Cosmic Insight"), (8410, "Approach Velocity"),
                      (8316, "Jack of All Trades"))
            ])
    ];

    /// <summary>
    /// Shard row i is checked only against page position 6 + i, so an id may appear in several rows
    /// (5008, 5001). KnownPerkName returns the first match, which carries the same name.
    /// </summary>
    public static readonly IReadOnlyList<IReadOnlyList<RunePerk>> ShardRows =
    [
        Perks((5008, "Adaptive Force"), (5005, "Attack Speed"), (5007, "Ability Haste")),
        Perks((5008, "Adaptive Force"), (5010, "Move Speed"), (5001, "Health Scaling")),
        Perks((5011, "Health"), (5013, "Tenacity and Slow Resist"), (5001, "Health Scaling"))
    ];

    /// <summary>
    /// Four primary picks + two secondary picks + three shards = 9.
    /// </summary>
    public const int PageLength = 9;

    /// <summary>
    /// Null for an unknown id; each caller chooses its own fallback.
    /// </summary>
    public static RuneStyle? Style(long id) =>
        Styles.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// An id with no bundled name, e.g. 9999, becomes "Rune #9999"; invariant culture keeps the
    /// number's text the same in every locale.
    /// </summary>
    public static string PerkName(long id) =>
        KnownPerkName(id) ?? "Rune #" + id.ToString(CultureInfo.InvariantCulture);

    public static string StyleName(long id) =>
        Style(id)?.Name ?? "Path #" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Searches style rows in list order, then shard rows, returning the first match or null; style
    /// ids themselves are not searched here.
    /// </summary>
    internal static string? KnownPerkName(long id)
    {
        foreach (var style in Styles)
        foreach (var row in style.Rows)
        {
            var perk = row.FirstOrDefault(p => p.Id == id);
            if (perk is not null) return perk.Name;
        }
        foreach (var row in ShardRows)
        {
            var shard = row.FirstOrDefault(p => p.Id == id);
            if (shard is not null) return shard.Name;
        }
        return null;
    }

    internal static bool RowContains(IReadOnlyList<RunePerk> row, long id) =>
        row.Any(p => p.Id == id);

    /// <summary>
    /// The first three checks return a single error at once, because later checks index perks[0..8]
    /// and the styles' rows. After that every remaining error is collected, so one page can report
    /// several; an empty list means the page is valid. Example: an 8-perk page yields only
    /// WrongPerkCount with value 8.
    /// </summary>
    public static IReadOnlyList<RuneValidationError> Validate(RunePageSpec page)
    {
        var perks = page.PerkIDs;
        if (perks.Count != PageLength)
            return [new(RuneValidationErrorKind.WrongPerkCount, perks.Count)];
        var primary = Style(page.PrimaryStyleID);
        if (primary is null)
            return [new(RuneValidationErrorKind.UnknownStyle, page.PrimaryStyleID)];
        var sub = Style(page.SubStyleID);
        if (sub is null)
            return [new(RuneValidationErrorKind.UnknownStyle, page.SubStyleID)];
        var errors = new List<RuneValidationError>();
        // Checking continues after this error, so the secondary picks are then matched against the
        // primary style's own minor rows.
        if (primary.Id == sub.Id)
            errors.Add(new(RuneValidationErrorKind.SameStyleTwice, 0));
        if (!RowContains(primary.Rows[0], perks[0]))
            errors.Add(new(RuneValidationErrorKind.KeystoneNotInPrimary, 0));
        // Rows 1 to 3 line up with page positions 1 to 3, and each error carries the row number.
        for (var row = 1; row <= 3; row++)
            if (!RowContains(primary.Rows[row], perks[row]))
                errors.Add(new(RuneValidationErrorKind.PrimaryRowMismatch, row));
        // Secondary picks may come from any of rows 1 to 3 but not the keystone row, and not twice
        // from one row. With Inspiration as the sub style, 8306 and 8304 both sit in row 1, giving
        // SecondarySameRow. A missing pick adds only SecondaryNotInSubStyle.
        var secondaryRow1 = MinorRow(sub, perks[4]);
        var secondaryRow2 = MinorRow(sub, perks[5]);
        if (secondaryRow1 is null || secondaryRow2 is null)
            errors.Add(new(RuneValidationErrorKind.SecondaryNotInSubStyle, 0));
        else if (secondaryRow1 == secondaryRow2)
            errors.Add(new(RuneValidationErrorKind.SecondarySameRow, 0));
        // Shard errors carry a 1-based row number, 1 to 3.
        for (var shard = 0; shard < 3; shard++)
            if (!RowContains(ShardRows[shard], perks[6 + shard]))
                errors.Add(new(RuneValidationErrorKind.ShardRowMismatch, shard + 1));
        return errors;
    }

    /// <summary>
    /// An unknown primary falls back to Styles[1]. The sub style is kept unless it is unknown or
    /// equals the primary; then the first other style is used. Example: DefaultPage(8000, 8000)
    /// gives Precision with Domination. The secondary picks come from rows 1 and 2, so the result
    /// passes Validate.
    /// </summary>
    public static RunePageSpec DefaultPage(long primary = 8100, long sub = 8300)
    {
        var primaryStyle = Style(primary) ?? Styles[1];
        var subStyle = Style(sub) is { } chosen && chosen.Id != primaryStyle.Id
            ? chosen
            : Styles.First(s => s.Id != primaryStyle.Id);
        return new RunePageSpec(
            primaryStyle.Id,
            subStyle.Id,
            [
                primaryStyle.Rows[0][0].Id, primaryStyle.Rows[1][0].Id,
                primaryStyle.Rows[2][0].Id, primaryStyle.Rows[3][0].Id,
                subStyle.Rows[1][0].Id, subStyle.Rows[2][0].Id,
                ShardRows[0][0].Id, ShardRows[1][0].Id, ShardRows[2][0].Id
            ]);
    }

    /// <summary>
    /// Yields a "Primary + Sub" header, then one name per perk in page order, with placeholders for
    /// unknown ids; an empty perk list gives only the header.
    /// </summary>
    public static IReadOnlyList<string> Describe(RunePageSpec page) =>
    [
        StyleName(page.PrimaryStyleID) + " + " + StyleName(page.SubStyleID),
        .. page.PerkIDs.Select(PerkName)
    ];

    /// <summary>
    /// Searches rows 1 to 3 top-down and returns the first row holding the perk; row 0 is not
    /// searched, so a keystone yields null.
    /// </summary>
    internal static int? MinorRow(RuneStyle style, long perkID)
    {
        for (var row = 1; row <= 3; row++)
            if (RowContains(style.Rows[row], perkID)) return row;
        return null;
    }
}
