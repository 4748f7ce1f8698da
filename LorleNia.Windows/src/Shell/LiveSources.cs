/*
 * Declares immutable snapshot records for in-game, team-pick and roster data, plus LiveSources,
 * which groups optional delegates that produce them on demand along with an overlay flag. Every
 * delegate defaults to null, so a holder must check each one before calling it.
 */
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Only State is required; a bare snapshot carries no champion, advice, items or patch, and
/// defaults to SummonersRift and Unknown.
/// </summary>
public sealed record InGameSnapshot(
    InGameGuideState State,
    string? Champion = null,
    StudyMode Mode = StudyMode.SummonersRift,
    MetaRole Role = MetaRole.Unknown,
    MetaBuildAdvice? Advice = null,
    ItemCatalog? Items = null,
    string? Patch = null);

public sealed record TeamPick(int CellId, int ChampionNumericId, MetaRole Role);

public sealed record TeamSnapshot(StudyMode Mode, IReadOnlyList<TeamPick> Allies);

public sealed record RosterPlayer(string Champion, string? Team, bool IsYou);

public sealed record InGameRoster(IReadOnlyList<RosterPlayer> Players);

public sealed record LiveSources(
    Func<InGameSnapshot>? InGame = null,
    Func<TeamSnapshot>? Team = null,
    Func<bool>? OverlayEnabled = null,
    Func<InGameRoster>? Roster = null);
