/*
 * Builds and checks single presets without touching storage. Blank makes a new preset with fixed
 * default values and a default rune page. ValidationErrors collects readable messages about the
 * name, spells, runes and rich fields. AllErrors merges schema errors with those messages, keeping
 * each message once; PresetLibraryStore.Commit rejects a draft when this list is not empty.
 * UnknownRuneIDs reports rune IDs that the bundled catalog does not contain.
 */
namespace SelroTro.Domain.Phone.Presets;

using SelroTro.Domain.Phone.Protocol;

/// <summary>Rules over one editing build without store access.</summary>
public static class PresetRules
{
    public static BuildPreset Blank(
        string name,
        Guid id,
        long updatedAtMs,
        string catalogLabel = "Bundled offline catalog (2026-10 snapshot; may lag the current patch)") =>
        new(
            id, name, null, 4, 14,
            BundledRuneCatalog.DefaultPage(8100, 8300),
            updatedAtMs, catalogLabel, null, null, null, null);

    /// <summary>Returns human-readable problems, counting the name length in graphemes.</summary>
    public static IReadOnlyList<string> ValidationErrors(BuildPreset preset)
    {
        var errors = new List<string>();
        // Trimming first means a whitespace-only name counts as empty and surrounding spaces do
        // not count toward the length limit.
        var trimmed = preset.Name.Trim();
        if (trimmed.Length == 0)
        {
            errors.Add("Give the preset a name.");
        }

        // Counting graphemes means a character built from several code units, such as an emoji,
        // counts once.
        if (ProtocolText.GraphemeCount(trimmed) > PresetSchema.MaxNameLength)
        {
            errors.Add($"Use {40} characters or fewer.");
        }

        var spellError = BundledSpellCatalog.Validate(
            preset.Spell1ID, preset.Spell2ID, BundledSpellCatalog.ClassicIDs);
        if (spellError is not null)
        {
            errors.Add(spellError);
        }

        errors.AddRange(BundledRuneCatalog.Validate(preset.Runes).Select(static e => e.Description));
        errors.AddRange(preset.RichFieldErrors());
        return errors;
    }

    public static IReadOnlyList<string> AllErrors(BuildPreset preset)
    {
        var errors = new List<string>();
        // Schema errors come first, then validation errors, and only the first copy of a repeated
        // message is kept, so a message produced by both checks appears once.
        foreach (var error in preset.SchemaErrors().Concat(ValidationErrors(preset)))
        {
            if (!errors.Contains(error))
            {
                errors.Add(error);
            }
        }

        return errors;
    }

    /// <summary>Stable-order rune IDs that the bundled catalog does not know.</summary>
    public static IReadOnlyList<long> UnknownRuneIDs(BuildPreset preset)
    {
        // Style IDs are checked only against style IDs, while perk IDs are checked against every
        // style row and every shard row.
        var branchIDs = BundledRuneCatalog.Styles.Select(static s => s.Id).ToHashSet();
        var perkIDs = BundledRuneCatalog.Styles.SelectMany(static s => s.Rows.SelectMany(
            static r => r.Select(static p => p.Id)))
            .Concat(BundledRuneCatalog.ShardRows.SelectMany(static r => r.Select(static p => p.Id)))
            .ToHashSet();
        var result = new List<long>();
        // Style IDs are listed before perk IDs, and each unknown ID appears once; for example, an
        // unknown ID used as both primary and sub style yields one entry.
        foreach (var id in new[] { preset.Runes.PrimaryStyleID, preset.Runes.SubStyleID })
        {
            if (!branchIDs.Contains(id) && !result.Contains(id))
            {
                result.Add(id);
            }
        }

        foreach (var id in preset.Runes.PerkIDs)
        {
            if (!perkIDs.Contains(id) && !result.Contains(id))
            {
                result.Add(id);
            }
        }

        return result;
    }
}
