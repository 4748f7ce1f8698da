/*
 * Holds a build preset of the phone protocol and reports how it breaks PresetSchema as readable
 * messages. FromJson builds a preset from a JSON object, and the only bound it applies itself is
 * the edit timestamp's range. SchemaErrors checks the core fields and then appends RichFieldErrors
 * for the optional role, queue, item groups and skill plan. An empty list from SchemaErrors means
 * every check passed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

public sealed record BuildPreset(
    System.Guid Id,
    string Name,
    long? ChampionID,
    long Spell1ID,
    long Spell2ID,
    RunePageSpec Runes,
    long UpdatedAtMs,
    string CatalogLabel,
    string? Role = null,
    string? Queue = null,
    ProtocolList<PresetItemBlock>? Items = null,
    PresetSkillPlan? Skills = null)
{
    public const int MaxNameLength = 40;

    /// <summary>
    /// True as soon as any one of the four optional fields is set, even to an empty item list.
    /// </summary>
    public bool HasRichFields => Role is not null || Queue is not null || Items is not null || Skills is not null;

    public IReadOnlyList<string> RichFieldErrors()
    {
        // Checks don't stop at the first failure, so one block can add several messages, and the
        // same message can appear once for each failing block.
        var errors = new List<string>();
        if (Role is not null && !PresetSchema.Roles.Contains(Role)) errors.Add("Unknown role.");
        if (Queue is not null && !PresetSchema.Queues.Contains(Queue)) errors.Add("Unknown queue.");
        if (Items is not null)
        {
            // A non-null but empty Items list passes, because only the upper bound on group count
            // is tested.
            if (Items.Count > PresetSchema.MaxItemBlocks) errors.Add("Use 4 item groups or fewer.");
            foreach (var block in Items)
            {
                if (!PresetSchema.ItemBlockKinds.Contains(block.Kind)) errors.Add("Unknown item group.");
                if (block.Label is not null && PresetSchema.BlockLabelError(block.Label) is { } label) errors.Add(label);
                // The pattern rejects both an empty group and one with more than MaxItemsPerBlock
                // (6) entries.
                if (block.Items.Count is 0 or > PresetSchema.MaxItemsPerBlock) errors.Add("An item group needs 1 to 6 items.");
                if (!block.Items.All(s => PresetSchema.IsGameID(s.Id))) errors.Add("Item IDs must be positive.");
                if (!block.Items.All(s => s.Count >= PresetSchema.MinItemCount && s.Count <= PresetSchema.MaxItemCount))
                    errors.Add("Item counts must be 1 to 9.");
                // Duplicates are found by comparing the distinct id count with the entry count:
                // ids 1055, 1055, 2003 give 2 against 3, so the message is added.
                if (block.Items.Select(s => s.Id).Distinct().Count() != block.Items.Count)
                    errors.Add("An item appears twice in one group; set its count instead.");
            }
        }
        if (Skills is not null)
        {
            if (Skills.Opening.Count > PresetSchema.MaxOpeningSkills) errors.Add("Use 6 opening skill steps or fewer.");
            if (!Skills.Opening.All(PresetSchema.SkillKeys.Contains)) errors.Add("Unknown skill key.");
            // SetEquals ignores repeats, so the count test is what rejects Q, W, E, Q; SetEquals
            // rejects Q, Q, W because E is missing.
            if (Skills.MaxOrder.Count != PresetSchema.MaxOrderKeys.Count
                || !PresetSchema.MaxOrderKeys.SetEquals(Skills.MaxOrder))
                errors.Add("Skill max order must list Q, W and E once each.");
        }
        return errors;
    }

    public IReadOnlyList<string> SchemaErrors()
    {
        // Messages come in check order: name, champion, spells, runes, catalog label, date, then
        // the rich-field messages.
        var errors = new List<string>();
        if (PresetSchema.NameError(Name) is { } nameError) errors.Add(nameError);
        if (ChampionID is { } champion && !PresetSchema.IsGameID(champion)) errors.Add("Champion ID must be positive.");
        if (!PresetSchema.IsGameID(Spell1ID) || !PresetSchema.IsGameID(Spell2ID)) errors.Add("Spell IDs must be positive.");
        // One message covers a bad style id, a perk count outside 1 to MaxPerks, and any perk id
        // outside the game-id range.
        if (!PresetSchema.IsGameID(Runes.PrimaryStyleID) || !PresetSchema.IsGameID(Runes.SubStyleID)
            || Runes.PerkIDs.Count is 0 or > PresetSchema.MaxPerks
            || !Runes.PerkIDs.All(PresetSchema.IsGameID))
            errors.Add("Rune IDs must be positive (1 to 9 choices).");
        if (!PresetSchema.IsLabel(CatalogLabel)) errors.Add("Catalog label is too long or has control characters.");
        if (!PresetSchema.IsMilliseconds(UpdatedAtMs)) errors.Add("Edit date is out of range.");
        errors.AddRange(RichFieldErrors());
        return errors;
    }

    internal static BuildPreset FromJson(JsonElement e)
    {
        WireRead.Object(e);
        var updatedAt = WireRead.Int(e, "updatedAt");
        // Only the timestamp is bounded here; this method applies no bounds to the name, ids or
        // other fields, which SchemaErrors covers.
        if (!PresetSchema.IsMilliseconds(updatedAt)) throw new WireDecodeFailure("Date out of range");
        return new BuildPreset(
            WireRead.Uuid(e, "id"),
            WireRead.Str(e, "name"),
            WireRead.OptInt(e, "championID"),
            WireRead.Int(e, "spell1ID"),
            WireRead.Int(e, "spell2ID"),
            RunePageSpec.FromJson(WireRead.Required(e, "runes")),
            updatedAt,
            WireRead.Str(e, "catalogLabel"),
            WireRead.OptStr(e, "role"),
            WireRead.OptStr(e, "queue"),
            WireRead.OptList(e, "items", PresetItemBlock.FromJson),
            WireRead.Optional(e, "skills") is { } s ? PresetSkillPlan.FromJson(s) : null);
    }
}
