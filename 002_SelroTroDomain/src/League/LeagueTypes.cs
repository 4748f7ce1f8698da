namespace SelroTro.Domain.League;

public enum ChampSelectStage
{
    Banning,
    Picking,
    Locked,
}

public enum CredentialError
{
    /// <summary>
    /// Malformed lockfile and missing process arguments are kept as separate errors.
    /// </summary>
    MalformedLockfile,
    MissingProcessArgs,
}
