/*
 * Maps a fixed set of stat-shard perk ids to display labels, and gives null for any other id.
 */
namespace SelroTro.Domain.Builds;

/// <summary>Display labels for stat-shard perk ids.</summary>
public static class StatShardLabel
{
	private static readonly IReadOnlyDictionary<int, string> Labels = new Dictionary<int, string>
	{
		[5001] = "Health Scaling",
		[5005] = "Attack Speed",
		[5007] = "Ability Haste",
		[5008] = "Adaptive Force",
		[5010] = "Move Speed",
		[5011] = "Health",
		[5013] = "Tenacity & Slow Resist"
	};

	/// <summary>
	/// TryGetValue keeps unknown ids from throwing, so callers must handle a null label.
	/// </summary>
	public static string? Label(int id) => Labels.TryGetValue(id, out var label) ? label : null;
}
