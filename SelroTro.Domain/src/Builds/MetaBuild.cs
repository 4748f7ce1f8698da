using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Builds;

/// <summary>A recommended build: starters, a single boot line, core items in
/// recommended order, situational option lists, a primary rune, the role,
/// an optional rune page and weak counters.</summary>
public sealed class MetaBuild
{
	public MetaBuild(MetaItem? boots, IReadOnlyList<MetaItem> coreItems, string primaryRune,
		MetaRole role, bool roleInferred, IReadOnlyList<MetaItem>? starterItems = null,
		IReadOnlyList<IReadOnlyList<MetaItem>>? situationalSlots = null, bool aram = false,
		MetaRunePage? runePage = null, IReadOnlyList<CounterEntry>? weakCounters = null,
		bool lateItemsOmitted = false)
	{
		LateItemsOmitted = lateItemsOmitted;
		Boots = boots;
		CoreItems = coreItems;
		PrimaryRune = primaryRune;
		Role = role;
		RoleInferred = roleInferred;
		// Missing lists become empty arrays, so callers can enumerate these properties without
		// null checks.
		StarterItems = starterItems ?? Array.Empty<MetaItem>();
		SituationalSlots = situationalSlots ?? Array.Empty<IReadOnlyList<MetaItem>>();
		Aram = aram;
		RunePage = runePage;
		WeakCounters = weakCounters ?? Array.Empty<CounterEntry>();
	}

	/// <summary>Every recommended starter item, in purchase order.</summary>
	public IReadOnlyList<MetaItem> StarterItems { get; }

	/// <summary>The single recommended boot line, or <c>null</c> when none
	/// was given.</summary>
	public MetaItem? Boots { get; }

	/// <summary>The ordered core path. Any boot listed here is folded into
	/// the one boot slot of <see cref="MetaBuildExtensions.BuildOrder"/>.</summary>
	public IReadOnlyList<MetaItem> CoreItems { get; }

	/// <summary>Situational option lists kept out of the core path, one per
	/// condition, each with its options in priority order.</summary>
	public IReadOnlyList<IReadOnlyList<MetaItem>> SituationalSlots { get; }

	/// <summary>The primary rune/keystone the recommended page leads with.</summary>
	public string PrimaryRune { get; }

	/// <summary>The champion's role.</summary>
	public MetaRole Role { get; }

	/// <summary>True when <see cref="Role"/> was inferred rather than given.</summary>
	public bool RoleInferred { get; }

	/// <summary>True for an Aram build.</summary>
	public bool Aram { get; }

	/// <summary>The recommended rune page, or <c>null</c> when unavailable.</summary>
	public MetaRunePage? RunePage { get; }

	/// <summary>Weak counters, lowest-win-rate first.</summary>
	public IReadOnlyList<CounterEntry> WeakCounters { get; }

	/// <summary>True when later core items were held out of
	/// <see cref="CoreItems"/>.</summary>
	public bool LateItemsOmitted { get; }
}

public static class MetaBuildExtensions
{
	/// <summary>Builds the ordered purchase plan: starters, one boot slot,
	/// the non-boot core items, then one row per situational slot, each
	/// marked as owned or not, with the first unowned non-starter, non-boot
	/// row flagged as next.</summary>
	public static IReadOnlyList<BuildSlot> BuildOrder(this MetaBuild build,
		IReadOnlySet<int> owned, ItemCatalog? catalog = null)
	{
		var cat = catalog ?? ItemCatalog.Empty;
		var order = new List<BuildSlot>();
		var seen = new HashSet<int>();

		// Ownership goes through the catalog, so whatever IsAcquired counts can mark a row owned
		// without its exact id being in the owned set.
		bool Owned(int id) => cat.IsAcquired(id, owned);

		// Starters always lead, in their early-game order.
		foreach (var starter in build.StarterItems)
		{
			order.Add(new BuildSlot(BuildSlotKind.Starter, starter, Owned(starter.Id), false, Array.Empty<MetaItem>()));
			seen.Add(starter.Id);
		}

		// A boot is recognised either by the fixed id list or by the catalog, so an empty catalog
		// still finds the listed boots.
		bool IsBoot(int id) => KnownBootIDs.Contains(id) || cat.IsBootsLine(id);

		// Without an explicit boot line, the first boot found in the core
		// path or the situational slots fills the boot slot.
		var firstBootInCore = build.CoreItems.FirstOrDefault(i => IsBoot(i.Id))
			?? build.SituationalSlots.SelectMany(s => s).FirstOrDefault(i => IsBoot(i.Id));
		var boot = build.Boots ?? firstBootInCore;
		if (boot is not null)
		{
			int? owning = null;
			// Only the first owned boot in set enumeration order is used; with several owned boots
			// which one wins is not fixed.
			foreach (var id in owned)
			{
				if (IsBoot(id)) { owning = id; break; }
			}
			// The row names the boot the player holds instead of the recommended one, so an owned
			// boot of a different line still marks the slot owned and keeps it from being
			// suggested again.
			var chosen = owning is int o ? new MetaItem(o, "Boots") : boot;
			order.Add(new BuildSlot(BuildSlotKind.Boots, chosen, owning is not null, false, Array.Empty<MetaItem>()));
			// Both the recommended and the owned boot ids go into seen, so neither resurfaces as a
			// situational option.
			seen.Add(boot.Id);
			if (owning is int own) seen.Add(own);
		}

		// Boots in the core path are covered by the single boot slot above.
		foreach (var item in build.CoreItems.Where(i => !IsBoot(i.Id)))
		{
			order.Add(new BuildSlot(BuildSlotKind.Core, item, Owned(item.Id), false, Array.Empty<MetaItem>()));
			seen.Add(item.Id);
		}

		foreach (var slot in build.SituationalSlots)
		{
			// Items already placed as starters, core or an earlier situational pick are dropped,
			// so a slot whose options are all used up adds no row.
			var options = slot.Where(i => !seen.Contains(i.Id) && !IsBoot(i.Id)).ToList();
			if (options.Count == 0) continue;
			// The first owned option in priority order wins, even over a higher-ranked unowned
			// one.
			var pick = options.FirstOrDefault(i => Owned(i.Id));
			if (pick is not null)
			{
				// An owned situational item is the suggestion for its slot;
				// the unowned alternatives ride in its options.
				order.Add(new BuildSlot(BuildSlotKind.Situational, pick, true, false,
					options.Where(i => i.Id != pick.Id && !Owned(i.Id)).ToList()));
				seen.Add(pick.Id);
			}
			else
			{
				// None owned → the top recommendation stays and the rest of
				// the slot's options ride along.
				order.Add(new BuildSlot(BuildSlotKind.Situational, options[0], false, false, options.Skip(1).ToList()));
				seen.Add(options[0].Id);
			}
		}

		// The next item is the first unowned row that is neither a starter
		// nor the boot slot.
		int nextIdx = order.FindIndex(s => s.Kind != BuildSlotKind.Starter
			&& s.Kind != BuildSlotKind.Boots && !s.Owned);
		// When every candidate row is owned, FindIndex gives -1 and no row is flagged next;
		// starters and the boot slot are never flagged.
		return order.Select((s, i) => s with { IsNext = i == nextIdx }).ToList();
	}

	/// <summary>Item ids always treated as boots, in addition to the
	/// catalog's boots line.</summary>
	public static readonly IReadOnlySet<int> KnownBootIDs = new HashSet<int>
	{
		3005, 3006, 3008, 3009, 3010, 3020, 3047,
		3111, 3117, 3158, 3170,
		3171, 3172, 3173, 3174, 3175, 3176,
	};
}
