namespace LorleNia.Windows.Updates;

/// <summary>
/// What <see cref="UpdateCallbackMigrationPolicy"/> decided for the account scheme command.
/// </summary>
public enum UpdateCallbackMigrationDecision
{
    /// <summary>The entry is not provably this executable's old copy: leave it alone.</summary>
    Leave,
    /// <summary>The entry already points at the current executable.</summary>
    AlreadyCurrent,
    /// <summary>The entry is this executable's owner-proven older versioned copy: point it at the current one.</summary>
    Repoint,
}
