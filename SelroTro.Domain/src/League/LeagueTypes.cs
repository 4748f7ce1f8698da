namespace SelroTro.Domain.League;

public enum ChampSelectStage
{
    Banning,
    Picking,
    Locked,
    /// <summary>The League client cannot be reached.</summary>
    ClientOffline,
    /// <summary>Reachable, with no draft stage read yet (idle or between sessions).</summary>
    ChampSelect,
}

public enum CredentialError
{
    /// <summary>
    /// Malformed lockfile and missing process arguments are kept as separate errors.
    /// </summary>
    MalformedLockfile,
    MissingProcessArgs,
}
