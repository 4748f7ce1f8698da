using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Presets;

// Every edit the phone app can make to a preset, as pure functions over the value type. Each
// returns the SAME preset when the edit would be rejected, so a caller can see that nothing
// changed.
public static class PresetEditing
{
	#region Constants

	// The max order used when a preset has none.
	public static readonly IReadOnlyList<string> DefaultMaxOrder = ["Q", "W", "E"];

	// The order a preset's item groups appear in.
	public static readonly IReadOnlyList<string> ItemBlockOrder = ["starter", "core", "situational"];

	// The order a menu lists roles in - Riot's own role names.
	public static readonly IReadOnlyList<string> RoleOrder = ["top", "jungle", "middle", "bottom", "utility"];

	// The order a menu lists queues in.
	public static readonly IReadOnlyList<string> QueueOrder = ["draftPick", "rankedSolo", "rankedFlex"];

	// The four abilities a preset's pre-planned opening may mention.
	public static readonly IReadOnlyList<string> OpeningSkillKeys = ["Q", "W", "E", "R"];

	#endregion

	#region Enum wording

	// The sentence for one item-group edit rejection, shared by every surface that offers group
	// editing so they cannot drift apart.
	public static string Description(PresetItemEditError error) =>
		error switch
		{
			PresetItemEditError.BlockFull => "An item group holds up to 6 items.",
			PresetItemEditError.AlreadyInBlock => "That item is already in this group; change its count instead.",
			PresetItemEditError.TooManyBlocks => "A preset has up to 4 item groups.",
			_ => "That item group no longer exists.",
		};

	#endregion

	#region Basics

	/// <summary>
	/// The name is stored as given; it is tidied only when the preset is prepared for sending.
	/// </summary>
	public static BuildPreset SetName(BuildPreset preset, string? name) => preset with { Name = name };

	// `null` erases the champion; an unknown id is accepted on purpose, so a preset still naming a
	// champion the bundled catalog has never heard of stays editable.
	public static BuildPreset SetChampion(BuildPreset preset, long? championID) =>
		preset with { ChampionID = championID };

	// `null` erases the role; a role Riot does not use is rejected.
	public static BuildPreset SetRole(BuildPreset preset, string? role) =>
		role is { } check && !PresetSchema.Roles.Contains(check) ? preset : preset with { Role = role };

	// `null` erases the queue; a queue the build context does not use is rejected.
	public static BuildPreset SetQueue(BuildPreset preset, string? queue) =>
		queue is { } check && !PresetSchema.Queues.Contains(check) ? preset : preset with { Queue = queue };

	#endregion

	#region Summoner spells

	// Assigns a spell to the D or F slot. Choosing the other slot's spell swaps the two slots
	// rather than leaving both on the same spell - what everyone expects of this control.
	public static BuildPreset SetSpell(BuildPreset preset, long spellID, int slot) => slot switch
	{
		0 => preset with
		{
			Spell1ID = spellID,
			Spell2ID = preset.Spell2ID == spellID ? preset.Spell1ID : preset.Spell2ID,
		},
		1 => preset with
		{
			Spell2ID = spellID,
			Spell1ID = preset.Spell1ID == spellID ? preset.Spell2ID : preset.Spell1ID,
		},
		_ => preset,
	};

	public static BuildPreset SwapSpells(BuildPreset preset) =>
		preset with { Spell1ID = preset.Spell2ID, Spell2ID = preset.Spell1ID };

	#endregion

	#region Runes

	// Switching paths means switching which perks fit, so every slot the new path cannot hold
	// resets to that path's first pick - and a secondary path left sitting on the new primary is
	// moved, because a page cannot have the same path twice. Every change that bought a repair is
	// named in `Notes`.
	public static PresetEdit SetPrimaryStyle(BuildPreset preset, long styleID)
	{
		// On rejection, Unchanged carries the same preset instance so the caller can tell nothing
		// changed.
		var runes = preset.Runes;
		// Every rune edit works on a full nine-slot page: 4 primary, 2 secondary, 3 shards. Any
		// other length is rejected rather than repaired, and reselecting the current primary is
		// also a no-op.
		if (runes.PerkIDs.Count != BundledRuneCatalog.PageLength
			|| runes.PrimaryStyleID == styleID
			|| BundledRuneCatalog.Style(styleID) is not { } style)
		{
			return PresetEdit.Unchanged(preset);
		}
		var perks = runes.PerkIDs.ToArray();
		var notes = new List<string>();
		var primaryRunesReset = false;
		// Rows 0-3 are the keystone and the three primary rows, held at PerkIDs[0..3]. A pick the
		// new path already carries in the same row is kept, so only the slots that do not fit are
		// reset.
		for (var row = 0; row <= 3; row++)
		{
			if (BundledRuneCatalog.RowContains(style.Rows[row], perks[row]))
			{
				continue;
			}
			perks[row] = style.Rows[row][0].Id;
			primaryRunesReset = true;
		}
		if (primaryRunesReset)
		{
			notes.Add($"Keystone and primary runes reset to {style.Name}'s first choices.");
		}
		var subStyleID = runes.SubStyleID;
		if (subStyleID == styleID)
		{
			// The secondary path moves out of the way - onto the path the page had before this
			// change when that is still possible, and onto the first path that is not the new
			// primary otherwise.
			var movedTo = BundledRuneCatalog.Style(runes.PrimaryStyleID)
				?? BundledRuneCatalog.Styles.First(s => s.Id != styleID);
			subStyleID = movedTo.Id;
			// Secondary picks come only from rows 1 and 2 of a path, never its keystone row 0, so
			// perks[4] and perks[5] take the first choice of each.
			perks[4] = movedTo.Rows[1][0].Id;
			perks[5] = movedTo.Rows[2][0].Id;
			notes.Add($"Secondary path moved to {movedTo.Name} and its runes reset.");
		}
		return new PresetEdit(
			preset with { Runes = new RunePageSpec(styleID, subStyleID, perks) },
			notes);
	}

	// Choosing the primary's own path, or the path already in use, is rejected; the two secondary
	// picks reset to the new path's first choices.
	public static PresetEdit SetSecondaryStyle(BuildPreset preset, long styleID)
	{
		var runes = preset.Runes;
		// Rejecting the current secondary here keeps its picks from being wiped by a no-op
		// selection.
		if (runes.PerkIDs.Count != BundledRuneCatalog.PageLength
			|| styleID == runes.PrimaryStyleID
			|| styleID == runes.SubStyleID
			|| BundledRuneCatalog.Style(styleID) is not { } style)
		{
			return PresetEdit.Unchanged(preset);
		}
		var perks = runes.PerkIDs.ToArray();
		perks[4] = style.Rows[1][0].Id;
		perks[5] = style.Rows[2][0].Id;
		return new PresetEdit(
			preset with { Runes = new RunePageSpec(runes.PrimaryStyleID, styleID, perks) },
			[$"Secondary runes reset to {style.Name}'s first choices."]);
	}

	// Picks a keystone or primary rune; only perks that really belong in that row of the page's
	// primary path are accepted.
	public static BuildPreset SetPrimaryRune(BuildPreset preset, long perkID, int row)
	{
		var runes = preset.Runes;
		if (runes.PerkIDs.Count != BundledRuneCatalog.PageLength || row is < 0 or > 3
			|| BundledRuneCatalog.Style(runes.PrimaryStyleID) is not { } style
			|| !BundledRuneCatalog.RowContains(style.Rows[row], perkID))
		{
			return preset;
		}
		var perks = runes.PerkIDs.ToArray();
		perks[row] = perkID;
		return preset with { Runes = runes with { PerkIDs = perks } };
	}

	// The row of a secondary path a perk belongs to, or null when that path does not carry it.
	public static int? SecondaryRow(long perkID, long styleID) =>
		BundledRuneCatalog.Style(styleID) is { } style
			? BundledRuneCatalog.MinorRow(style, perkID)
			: null;

	// Whether a perk is one of the page's two secondary picks.
	public static bool IsSecondarySelected(BuildPreset preset, long perkID) =>
		preset.Runes.PerkIDs.Count == BundledRuneCatalog.PageLength
			&& (preset.Runes.PerkIDs[4] == perkID || preset.Runes.PerkIDs[5] == perkID);

	// Picks a secondary rune: a pick in a row already taken replaces that row's pick, otherwise
	// the upper pick gives way, and the two picks are stored top row first. A perk already picked,
	// or one the secondary path does not carry, leaves the SAME preset.
	public static BuildPreset ToggleSecondaryRune(BuildPreset preset, long perkID)
	{
		var runes = preset.Runes;
		if (runes.PerkIDs.Count != BundledRuneCatalog.PageLength
			|| BundledRuneCatalog.Style(runes.SubStyleID) is not { } style
			|| BundledRuneCatalog.MinorRow(style, perkID) is not { } row)
		{
			return preset;
		}
		var perks = runes.PerkIDs.ToArray();
		if (perks[4] == perkID || perks[5] == perkID)
		{
			return preset;
		}
		var first = perks[4];
		var second = perks[5];
		var firstRow = BundledRuneCatalog.MinorRow(style, first);
		var secondRow = BundledRuneCatalog.MinorRow(style, second);
		// Compare rows, not perks: a perk already on the page was caught above, so a match here
		// means the new perk takes over a row that is already picked.
		if (firstRow == row)
		{
			first = perkID;
		}
		else if (secondRow == row)
		{
			second = perkID;
		}
		else
		{
			// No pick shares the new perk's row, so the top pick drops, the lower pick moves up
			// and the new one fills the second place; the sort below then restores top-row-first
			// order.
			first = second;
			second = perkID;
		}
		// The two picks stay ordered top row first.
		if ((BundledRuneCatalog.MinorRow(style, first) ?? int.MaxValue)
			> (BundledRuneCatalog.MinorRow(style, second) ?? int.MaxValue))
		{
			(first, second) = (second, first);
		}
		perks[4] = first;
		perks[5] = second;
		return preset with { Runes = runes with { PerkIDs = perks } };
	}

	// Picks a shard; only perks that really belong in that shard row are accepted.
	public static BuildPreset SetShard(BuildPreset preset, long perkID, int row)
	{
		var runes = preset.Runes;
		if (runes.PerkIDs.Count != BundledRuneCatalog.PageLength || row is < 0 or > 2
			|| !BundledRuneCatalog.RowContains(BundledRuneCatalog.ShardRows[row], perkID))
		{
			return preset;
		}
		var perks = runes.PerkIDs.ToArray();
		// Shards sit after the six path picks, so shard row 0-2 maps to PerkIDs[6..8].
		perks[6 + row] = perkID;
		return preset with { Runes = runes with { PerkIDs = perks } };
	}

	// Back to the default picks of the page's own paths, keeping both paths.
	public static BuildPreset ResetRunes(BuildPreset preset) =>
		preset with { Runes = BundledRuneCatalog.DefaultPage(preset.Runes.PrimaryStyleID, preset.Runes.SubStyleID) };

	#endregion

	#region Item groups

	// The preset's groups, or none when it has none yet.
	public static IReadOnlyList<PresetItemBlock> Blocks(BuildPreset preset) =>
		preset.Items ?? ProtocolList<PresetItemBlock>.Empty;

	public static PresetItemEdit AddBlock(BuildPreset preset, string kind)
	{
		if (!PresetSchema.ItemBlockKinds.Contains(kind))
		{
			return new PresetItemEdit(preset, PresetItemEditError.NoSuchBlock);
		}
		var blocks = Blocks(preset).ToList();
		// The limit of 4 matches the wording in Description for TooManyBlocks.
		if (blocks.Count >= PresetSchema.MaxItemBlocks)
		{
			return new PresetItemEdit(preset, PresetItemEditError.TooManyBlocks);
		}
		blocks.Add(new PresetItemBlock(kind, null, ProtocolList<PresetItemSelection>.Empty));
		return new PresetItemEdit(WithBlocks(preset, blocks));
	}

	public static BuildPreset RemoveBlock(BuildPreset preset, int block)
	{
		var blocks = Blocks(preset).ToList();
		if (block < 0 || block >= blocks.Count)
		{
			return preset;
		}
		blocks.RemoveAt(block);
		return WithBlocks(preset, blocks);
	}

	public static BuildPreset MoveBlock(BuildPreset preset, int block, int offset)
	{
		var blocks = Blocks(preset).ToList();
		var destination = block + offset;
		// offset 0 is rejected so that a no-op move returns the same preset instead of an equal
		// copy.
		if (block < 0 || block >= blocks.Count || destination < 0 || destination >= blocks.Count || offset == 0)
		{
			return preset;
		}
		(blocks[block], blocks[destination]) = (blocks[destination], blocks[block]);
		return WithBlocks(preset, blocks);
	}

	// An empty label is no label at all.
	public static BuildPreset SetBlockLabel(BuildPreset preset, string? label, int block) =>
		UpdateBlock(preset, block, b => b with
		{
			Label = string.IsNullOrEmpty(label) ? null : label,
		}) ?? preset;

	public static BuildPreset SetBlockKind(BuildPreset preset, string kind, int block) =>
		PresetSchema.ItemBlockKinds.Contains(kind)
			? UpdateBlock(preset, block, b => b with { Kind = kind }) ?? preset
			: preset;

	// Adds an item unless it is already somewhere in the group (changing its count is the way to
	// ask for more) or the group is full. Passing `replacing` instead swaps the item at that
	// position - an error if that item is already elsewhere in the group - so picking a
	// replacement from the catalog keeps its place; a position that is missing adds instead.
	public static PresetItemEdit SetItem(BuildPreset preset, long itemID, int block, int? replacing = null)
	{
		var blocks = Blocks(preset).ToList();
		if (block < 0 || block >= blocks.Count)
		{
			return new PresetItemEdit(preset, PresetItemEditError.NoSuchBlock);
		}
		var items = blocks[block].Items.ToList();
		var existing = items.FindIndex(s => s.Id == itemID);
		// A replacing position outside the list is ignored, and the call falls through to the
		// normal add checks instead of failing.
		if (replacing is { } position && position >= 0 && position < items.Count)
		{
			// Replacing an item with itself, where existing equals position, passes and leaves the
			// count untouched.
			if (existing >= 0 && existing != position)
			{
				return new PresetItemEdit(preset, PresetItemEditError.AlreadyInBlock);
			}
			// With only Id changed, the old count stays, so the replacement keeps the same place
			// and quantity.
			items[position] = items[position] with { Id = itemID };
		}
		else if (existing >= 0)
		{
			return new PresetItemEdit(preset, PresetItemEditError.AlreadyInBlock);
		}
		else if (items.Count >= PresetSchema.MaxItemsPerBlock)
		{
			return new PresetItemEdit(preset, PresetItemEditError.BlockFull);
		}
		else
		{
			// New items always start at a count of 1; the count is raised through SetCount.
			items.Add(new PresetItemSelection(itemID, 1));
		}
		blocks[block] = blocks[block] with { Items = items };
		return new PresetItemEdit(WithBlocks(preset, blocks));
	}

	public static BuildPreset RemoveItem(BuildPreset preset, int position, int block) =>
		UpdateBlock(preset, block, b => position < 0 || position >= b.Items.Count
			? null
			: b with { Items = b.Items.Where((_, i) => i != position).ToList() }) ?? preset;

	public static BuildPreset MoveItem(BuildPreset preset, int position, int offset, int block) =>
		UpdateBlock(preset, block, b =>
		{
			var destination = position + offset;
			if (offset == 0 || position < 0 || position >= b.Items.Count || destination < 0 || destination >= b.Items.Count)
			{
				return null;
			}
			var items = b.Items.ToList();
			(items[position], items[destination]) = (items[destination], items[position]);
			return b with { Items = items };
		}) ?? preset;

	// Counts are clamped to 1-9.
	public static BuildPreset SetCount(BuildPreset preset, long count, int position, int block) =>
		UpdateBlock(preset, block, b =>
		{
			if (position < 0 || position >= b.Items.Count)
			{
				return null;
			}
			var items = b.Items.ToList();
			// The clamp also covers zero, negative and very large counts; for example, 0 becomes 1
			// and 42 becomes 9.
			items[position] = items[position] with { Count = Math.Clamp(count, PresetSchema.MinItemCount, PresetSchema.MaxItemCount) };
			return b with { Items = items };
		}) ?? preset;

	/// <summary>
	/// Groups are cleared to null, the same "none yet" form Blocks reads as empty.
	/// </summary>
	public static BuildPreset ClearItems(BuildPreset preset) => preset with { Items = null };

	// The preset's skill plan, or an empty one when it has none yet.
	public static PresetSkillPlan Skills(BuildPreset preset) =>
		preset.Skills ?? new PresetSkillPlan(ProtocolList<string>.Empty, new ProtocolList<string>(DefaultMaxOrder));

	public static BuildPreset SetOpeningSkill(BuildPreset preset, string key, int index)
	{
		if (!PresetSchema.SkillKeys.Contains(key) || index is < 0 or >= PresetSchema.MaxOpeningSkills)
		{
			return preset;
		}
		var current = Skills(preset);
		var opening = current.Opening.ToList();
		// The opening only grows at its end; an index past Count is rejected so the list can never
		// have gaps. Indexes 0-5 allow at most six entries.
		if (index < opening.Count)
		{
			opening[index] = key;
		}
		else if (index == opening.Count)
		{
			opening.Add(key);
		}
		else
		{
			return preset;
		}
		return preset with { Skills = current with { Opening = opening } };
	}

	public static BuildPreset RemoveLastOpeningSkill(BuildPreset preset)
	{
		// This reads preset.Skills directly instead of Skills(), so a preset without a plan is
		// returned unchanged rather than gaining an empty plan.
		var current = preset.Skills;
		return current is null || current.Opening.Count is 0
			? preset
			: preset with { Skills = current with { Opening = current.Opening.Take(current.Opening.Count - 1).ToList() } };
	}

	// Puts a skill at a position of the three-slot max order, swapping it with the skill there; an
	// order that is not a complete Q/W/E set starts over from the default.
	public static BuildPreset SetMaxOrder(BuildPreset preset, string key, int position)
	{
		if (!PresetSchema.MaxOrderKeys.Contains(key) || position is < 0 or > 2)
		{
			return preset;
		}
		var current = Skills(preset);
		// Count and SetEquals are both required because SetEquals ignores duplicates. For example,
		// Q,Q,W,E matches the set but has four entries, so it falls back to the default.
		var order = current.MaxOrder.Count == PresetSchema.MaxOrderKeys.Count
			&& PresetSchema.MaxOrderKeys.SetEquals(current.MaxOrder)
			? current.MaxOrder.ToList()
			: [.. DefaultMaxOrder];
		// key is one of MaxOrderKeys and the order is a full permutation of them, so IndexOf
		// always finds it here.
		var keyIndex = order.IndexOf(key);
		(order[keyIndex], order[position]) = (order[position], order[keyIndex]);
		return preset with { Skills = current with { MaxOrder = order } };
	}

	public static BuildPreset ClearSkills(BuildPreset preset) => preset with { Skills = null };

	#endregion

	#region Whole-preset helpers

	// What the app sends: the name tidied of stray newlines and whitespace, item groups that hold
	// no item at all dropped (an empty group has nothing to ask), and group labels tidied.
	public static BuildPreset Prepared(BuildPreset preset)
	{
		ProtocolList<PresetItemBlock>? blocks = null;
		if (preset.Items is { } items)
		{
			var kept = items
				.Where(b => b.Items.Count > 0)
				.Select(b => b with { Label = PreparedLabel(b.Label) })
				.ToList();
			// When no group is left, Items becomes null, not an empty list, the same form
			// WithBlocks produces.
			blocks = kept.Count is 0 ? null : new ProtocolList<PresetItemBlock>(kept);
		}
		return preset with
		{
			Name = PresetSchema.SanitizedName(preset.Name),
			Items = blocks,
		};
	}

	// A group label tidied and shortened, or null when nothing is left of it.
	internal static string? PreparedLabel(string? label)
	{
		if (label is null)
		{
			return null;
		}
		// The label is sanitized both before and after shortening, so whitespace exposed by the
		// cut is tidied again. MaxNameLength and MaxNameUtf8Bytes are the limits passed to PresetNames.Prefix.
		var trimmed = PresetSchema.SanitizedName(PresetNames.Prefix(PresetSchema.SanitizedName(label), PresetSchema.MaxNameLength, PresetSchema.MaxNameUtf8Bytes));
		// A label that is only whitespace becomes null, matching SetBlockLabel's rule that an
		// empty label is no label.
		return trimmed.Length == 0 ? null : trimmed;
	}

	// Every problem with the preset as it would be sent - empty when there is none.
	public static IReadOnlyList<string> Issues(BuildPreset preset) =>
		PresetRules.AllErrors(Prepared(preset));

	#endregion

	#region Display wording

	// The title of each group kind.
	public static string BlockTitle(string kind) => kind switch
	{
		"starter" => "Starter",
		"core" => "Core",
		"situational" => "Situational",
		_ => kind,
	};

	// Riot's own role names: "middle" is Mid, "bottom" ADC, "utility" support.
	public static string? RoleTitle(string? role) => role switch
	{
		null => "Any role",
		"top" => "Top",
		"jungle" => "Jungle",
		"middle" => "Middle",
		"bottom" => "Bottom",
		"utility" => "Support",
		_ => role,
	};

	public static string? QueueTitle(string? queue) => queue switch
	{
		null => "Any mode",
		"draftPick" => "Normal Draft",
		"rankedSolo" => "Ranked Solo/Duo",
		"rankedFlex" => "Ranked Flex",
		_ => queue,
	};

	// The shard rows, top to bottom, named the way Riot names them.
	public static string ShardTitle(int row) => row switch
	{
		0 => "Offense",
		1 => "Flex",
		2 => "Defense",
		_ => "Shard",
	};

	// A name the bundled rune data knows, when there is one.
	public static string? KnownRuneName(long id) =>
		BundledRuneCatalog.Style(id)?.Name ?? BundledRuneCatalog.KnownPerkName(id);

	// A name the bundled spell data knows, when there is one.
	public static string? KnownSpellName(long id) =>
		BundledSpellCatalog.All.FirstOrDefault(s => s.Id == id)?.Name;

	// Names for the editor: a champion from the given champion table first, then from bundled
	// champion data; items through `item`; runes and spells from bundled data.
	public static PresetNameLookup EditorLookup(
		PresetChampionCatalog champions,
		Func<long, string?>? item = null) => new(
			champion: id => champions.Option(id)?.Name ?? BundledChampionCatalog.Name(id),
			item: item,
			rune: KnownRuneName,
			spell: KnownSpellName);

	#endregion

	#region Helpers

	/// <summary>
	/// Removing the last group stores null instead of an empty list, so "no groups" always has one
	/// form.
	/// </summary>
	private static BuildPreset WithBlocks(BuildPreset preset, List<PresetItemBlock> blocks) =>
		preset with { Items = blocks.Count is 0 ? null : new ProtocolList<PresetItemBlock>(blocks) };

	// The block at `block` with `change` applied, or null when that block is missing or the change
	// does not apply to it (`change` returning null is how the item edits reject).
	private static BuildPreset? UpdateBlock(BuildPreset preset, int block, Func<PresetItemBlock, PresetItemBlock?> change)
	{
		var blocks = Blocks(preset).ToList();
		// change is called only after the index check, so the lambdas in the item edits can index
		// b.Items without checking the block themselves.
		if (block < 0 || block >= blocks.Count || change(blocks[block]) is not { } edited)
		{
			return null;
		}
		blocks[block] = edited;
		return WithBlocks(preset, blocks);
	}

	#endregion
}
