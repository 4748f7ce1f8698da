/*
 * Defines value-compared keys for study build and matchup data. Each key holds composition,
 * champion, role and cohort, and a build key also holds the mode.
 */
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Workspace;

public sealed record StudyBuildKey
{
    public const string ProviderDefaultCohort = "provider-default";
    public string Composition { get; }
    public string Champion { get; }
    public StudyMode Mode { get; }
    public MetaRole Role { get; }
    public string Cohort { get; }

    public StudyBuildKey(string composition, string champion, StudyMode mode,
        MetaRole role, string cohort = ProviderDefaultCohort)
    {
        Composition = composition;
        Champion = champion;
        Mode = mode;
        // ARAM keys always store Unknown role, so two ARAM keys built with different roles compare
        // equal.
        Role = mode == StudyMode.Aram ? MetaRole.Unknown : role;
        Cohort = cohort;
    }

    /// <summary>
    /// ARAM maps to the ARAM query; any other mode maps to the Summoner's Rift query for the key's
    /// role.
    /// </summary>
    public SelroTro.Domain.Builds.MetaQuery Query => Mode == StudyMode.Aram
        ? SelroTro.Domain.Builds.MetaQuery.Aram
        : SelroTro.Domain.Builds.MetaQuery.SummonersRift(Role, false);
}

public sealed record StudyMatchupKey(
    string Composition,
    string Champion,
    string Opponent,
    MetaRole Role,
    string Cohort = StudyBuildKey.ProviderDefaultCohort);
