/*
 * Keeps a fixed table of champion ids and names and offers three views of it: a lookup by id, a
 * list sorted by name with PresetText.NameOrder, and a display label. The label checks an optional
 * caller-supplied map first, then the bundled names, and finally falls back to a numbered
 * placeholder. Both the lookup and the sorted list are built once from Entries when the class is
 * first used. Static field initializers run in textual order, so Entries must stay declared above
 * them, or it would still be null when they read it.
 */
namespace SelroTro.Domain.Phone.Presets;

public sealed record ChampionInfo(long Id, string Name);

public static class BundledChampionCatalog
{
    /// <summary>
    /// Ids have gaps, for example 46–47 and 49, so they can't be used as array indexes. Each id
    /// must appear only once, because ToDictionary throws on a duplicate key, and the failed static
    /// initializer would make the whole class unusable.
    /// </summary>
    private static readonly (long Id, string Name)[] Entries =
    {
        (1, "Annie"), (2, "Olaf"), (3, "Galio"), (4, "Twisted Fate"), (5, "Xin Zhao"),
        (6, "Urgot"), (7, "LeBlanc"), (8, "Vladimir"), (9, "Fiddlesticks"), (10, "Kayle"),
        (11, "Master Yi"), (12, "Alistar"), (13, "Ryze"), (14, "Sion"), (15, "Sivir"),
        (16, "Soraka"), (17, "Teemo"), (18, "Tristana"), (19, "Warwick"), (20, "Nunu & Willump"),
        (21, "Miss Fortune"), (22, "Ashe"), (23, "Tryndamere"), (24, "Jax"), (25, "Morgana"),
        (26, "Zilean"), (27, "Singed"), (28, "Evelynn"), (29, "Twitch"), (30, "Karthus"),
        (31, "Cho'Gath"), (32, "Amumu"), (33, "Rammus"), (34, "Anivia"), (35, "Shaco"),
        (36, "Dr. Mundo"), (37, "Sona"), (38, "Kassadin"), (39, "Irelia"), (40, "Janna"),
        (41, "Gangplank"), (42, "Corki"), (43, "Karma"), (44, "Taric"), (45, "Veigar"),
        (48, "Trundle"), (50, "Swain"), (51, "Caitlyn"), (53, "Blitzcrank"), (54, "Malphite"),
        (55, "Katarina"), (56, "Nocturne"), (57, "Maokai"), (58, "Renekton"), (59, "Jarvan IV"),
        (60, "Elise"), (61, "Orianna"), (62, "Wukong"), (63, "Brand"), (64, "Lee Sin"),
        (67, "Vayne"), (68, "Rumble"), (69, "Cassiopeia"), (72, "Skarner"), (74, "Heimerdinger"),
        (75, "Nasus"), (76, "Nidalee"), (77, "Udyr"), (78, "Poppy"), (79, "Gragas"),
        (80, "Pantheon"), (81, "Ezreal"), (82, "Mordekaiser"), (83, "Yorick"), (84, "Akali"),
        (85, "Kennen"), (86, "Garen"), (89, "Leona"), (90, "Malzahar"), (91, "Talon"),
        (92, "Riven"), (96, "Kog'Maw"), (98, "Shen"), (99, "Lux"), (101, "Xerath"),
        (102, "Shyvana"), (103, "Ahri"), (104, "Graves"), (105, "Fizz"), (106, "Volibear"),
        (107, "Rengar"), (110, "Varus"), (111, "Nautilus"), (112, "Viktor"), (113, "Sejuani"),
        (114, "Fiora"), (115, "Ziggs"), (117, "Lulu"), (119, "Draven"), (120, "Hecarim"),
        (121, "Kha'Zix"), (122, "Darius"), (126, "Jayce"), (127, "Lissandra"), (131, "Diana"),
        (133, "Quinn"), (134, "Syndra"), (136, "Aurelion Sol"), (141, "Kayn"), (142, "Zoe"),
        (143, "Zyra"), (145, "Kai'Sa"), (147, "Seraphine"), (150, "Gnar"), (154, "Zac"),
        (157, "Yasuo"), (161, "Vel'Koz"), (163, "Taliyah"), (164, "Camille"), (166, "Akshan"),
        (200, "Bel'Veth"), (201, "Braum"), (202, "Jhin"), (203, "Kindred"), (221, "Zeri"),
        (222, "Jinx"), (223, "Tahm Kench"), (233, "Briar"), (234, "Viego"), (235, "Senna"),
        (236, "Lucian"), (238, "Zed"), (240, "Kled"), (245, "Ekko"), (246, "Qiyana"),
        (254, "Vi"), (266, "Aatrox"), (267, "Nami"), (268, "Azir"), (350, "Yuumi"),
        (360, "Samira"), (412, "Thresh"), (420, "Illaoi"), (421, "Rek'Sai"), (427, "Ivern"),
        (429, "Kalista"), (432, "Bard"), (497, "Rakan"), (498, "Xayah"), (516, "Ornn"),
        (517, "Sylas"), (518, "Neeko"), (523, "Aphelios"), (526, "Rell"), (555, "Pyke"),
        (711, "Vex"), (777, "Yone"), (799, "Ambessa"), (800, "Mel"), (875, "Sett"),
        (876, "Lillia"), (887, "Gwen"), (888, "Renata Glasc"), (893, "Aurora"), (895, "Nilah"),
        (897, "K'Sante"), (901, "Smolder"), (902, "Milio"), (910, "Hwei"), (950, "Naafiri"),
    };

    private static readonly Dictionary<long, string> ByID = Entries.ToDictionary(e => e.Id, e => e.Name);
    /// <summary>
    /// Sorted by display name rather than by id, so callers that show a picker get alphabetical
    /// order while Entries stays grouped by id.
    /// </summary>
    public static readonly IReadOnlyList<ChampionInfo> All =
        Entries.Select(e => new ChampionInfo(e.Id, e.Name)).OrderBy(c => c.Name, PresetText.NameOrder).ToArray();

    /// <summary>
    /// Returns null for any id missing from the table, including 0 and negative ids.
    /// </summary>
    public static string? Name(long id) => ByID.GetValueOrDefault(id);

    /// <summary>
    /// Resolves in this order: a null or non-positive id gives "None"; an entry in extra wins over
    /// the bundled name for the same id; then the bundled table; otherwise a placeholder. For
    /// example, Label(1) gives "Annie", Label(0) gives "None" and Label(46) gives "Champion #46".
    /// </summary>
    public static string Label(long? id, IReadOnlyDictionary<long, string>? extra = null)
    {
        if (id is not { } value || value <= 0) return "None";
        if (extra is not null && extra.TryGetValue(value, out var name)) return name;
        // Invariant culture keeps the placeholder's digits free of culture-specific formatting.
        return ByID.TryGetValue(value, out name) ? name : "Champion #" + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
