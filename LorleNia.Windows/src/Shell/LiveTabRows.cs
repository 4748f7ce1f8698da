using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Live;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Shell;

/// <summary>
/// One champ-select card. Carries its owning view model so per-card commands
/// resolve correctly (the item itself can't see the VM).
/// </summary>
public sealed record LiveCard(ChampSelectCard Card, LiveTabViewModel Owner);

/// <summary>
/// One row of the Team side-panel list.
/// </summary>
public sealed record TeamEntry(
    string Title, string Subtitle, bool CanOpen, string? ChampionName, StudyMode Mode,
    MetaRole Role, string PortraitUrl);

/// <summary>
/// One draft side-panel tile.
/// </summary>
public sealed record DraftSlot(
    string Label, string Status, string PortraitUrl, bool IsYou, bool IsUnknown,
    TeamEntry? Study = null, string? ChooseName = null, string? Lane = null)
{
    /// <summary>Enables studying the slot's champion.</summary>
    public bool CanStudy => Study is { CanOpen: true, ChampionName: not null };

    /// <summary>Enables the pick move.</summary>
    public bool CanChoose => !string.IsNullOrEmpty(ChooseName);
}

/// <summary>
/// One loading-screen scoreboard row carrying its pre-formatted labels.
/// </summary>
public sealed record LoadingPlayerRow(
    int Id,
    string NameLabel,
    string ChampionLabel,
    string RankLabel,
    string WinRateLabel,
    bool IsExpandable,
    bool IsExpanded,
    bool TagIsLoading,
    bool TagIsOneTrick,
    string TagLabel);
