/*
 * Narrows NetSparkle's appcast items to those the feed profile accepts for the installed version,
 * sorted newest first. ToCandidate converts items to domain candidates and is also used by the
 * engine to choose among updates, so both places apply one rule set. Filtering uses the version
 * that the delegate returns at call time.
 */
using NetSparkleUpdater;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Interfaces;
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

public sealed class RiftAppCastFilter(Func<string> installedVersion, UpdateFeedProfile? profile = null) : IAppCastFilter
{
    private readonly Func<string> _installedVersion = installedVersion;
    private readonly UpdateFeedProfile _profile = profile ?? UpdateFeedProfile.PrivateBeta;

    /// <summary>
    /// Null item fields become empty strings, so the profile always receives strings.
    /// </summary>
    public static UpdateCandidate ToCandidate(AppCastItem item) => new(
        item.Version ?? string.Empty,
        item.Channel ?? string.Empty,
        item.OperatingSystem ?? string.Empty,
        item.DownloadLink ?? string.Empty,
        item.DownloadSignature ?? string.Empty,
        item.UpdateSize,
        item.IsCriticalUpdate);

    /// <summary>
    /// Delegates to the shared profile so it cannot drift from what will be
    /// shown and downloaded.
    /// </summary>
    public static IReadOnlyList<AppCastItem> Accept(IEnumerable<AppCastItem>? items, string installedVersion,
        UpdateFeedProfile? profile = null)
    {
        profile ??= UpdateFeedProfile.PrivateBeta;

        // Sorted newest first, so the first element is the one worth taking.
        var kept = new List<(UpdateVersion Version, AppCastItem Item)>();
        if (items is null) return [];
        foreach (var item in items)
        {
            if (item is null) continue;
            var candidate = ToCandidate(item);
            // An item is kept only if the profile accepts it and its version parses; an accepted
            // item with an unparsable version is dropped.
            if (profile.Evaluate(candidate, installedVersion) == UpdateRejection.None
                && UpdateVersion.TryParse(candidate.Version, out var parsed))
                kept.Add((parsed, item));
        }

        // Compares b with a, giving descending order: for example, 1.3.0 comes before 1.2.0.
        kept.Sort((a, b) => b.Version.CompareTo(a.Version));
        return [.. kept.ConvertAll(static entry => entry.Item)];
    }

    public IEnumerable<AppCastItem> GetFilteredAppCastItems(SemVerLike installed,
        IEnumerable<AppCastItem>? items) => Accept(items, _installedVersion(), _profile);
}
