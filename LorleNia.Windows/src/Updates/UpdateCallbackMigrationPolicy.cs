using LorleNia.Windows.Phone.Activation;
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

/// <summary>
/// Safe self-repair for an account scheme command that still points at an older
/// versioned copy of this executable.  Pure and deliberately narrow: it repairs
/// only this executable's own old app-&lt;semver&gt; path when that owner proves
/// the current live command.
/// </summary>
public static class UpdateCallbackMigrationPolicy
{
    public const string ExecutableName = "LorleNia.Windows.exe";
    public const string VersionedFolderPrefix = "app-";

    /// <summary>
    /// Derive a stale prior versioned executable path.  It must be exactly the
    /// current successor's parent directory, an app-&lt;semver&gt; sibling, and a
    /// Windows beta version older than the live install.
    /// </summary>
    public static string? TryPreviousExecutable(
        string command,
        string currentExecutable,
        string? installedVersion)
    {
        if (string.IsNullOrEmpty(command) || command.Length > 600 || string.IsNullOrEmpty(currentExecutable))
        {
            return null;
        }

        const string uriSuffix = "\" \"%1\"";
        if (command[0] != '"' ||
            !command.EndsWith(uriSuffix, StringComparison.Ordinal))
        {
            return null;
        }

        // Strips the leading quote and the trailing quote-space-"%1" so only the bare executable
        // path remains.
        var path = command[1..^uriSuffix.Length];
        // Rebuilding the command from that path must reproduce the input exactly, so any extra
        // arguments, spacing or quoting differences are rejected.
        if (AccountSchemeOwnership.TryBuildCommand(path) is not { } validForm ||
            validForm != command)
        {
            return null;
        }

        if (AccountSchemeOwnership.TryBuildCommand(currentExecutable) is null ||
            !IsOurExecutable(currentExecutable))
        {
            return null;
        }

        // IsOurExecutable has just proved a backslash exists, so LastIndexOf cannot return -1
        // here.
        var currentParent = currentExecutable[..currentExecutable.LastIndexOf('\\')];
        var suffix = $"\\{ExecutableName}";
        // The old path must sit directly under the current executable's parent, e.g.
        // parent\app-1.2.0\LorleNia.Windows.exe when running from
        // parent\LorleNia.Windows.exe.
        if (!path.StartsWith(currentParent + $"\\{VersionedFolderPrefix}", StringComparison.OrdinalIgnoreCase) ||
            !path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The +1 skips the backslash between the parent and "app-".
        var start = currentParent.Length + 1 + VersionedFolderPrefix.Length;
        var end = path.Length - suffix.Length;
        // An empty version such as parent\app-\LorleNia.Windows.exe makes end equal start and
        // is rejected.
        if (end <= start)
        {
            return null;
        }

        var version = path[start..end];
        // A separator would mean extra nesting, such as app-1.0\x\LorleNia.Windows.exe, which
        // is not a direct sibling.
        if (version.Contains('\\') || version.Contains('/'))
        {
            return null;
        }

        // Only a Windows beta version strictly older than the installed one qualifies; an equal or
        // newer version, or an unparseable installed version, leaves the entry alone.
        if (!UpdateVersion.TryParse(version, out var previous) ||
            previous.WindowsBetaSequence is null ||
            !UpdateVersion.TryParse(installedVersion, out var installed) ||
            previous.CompareTo(installed) >= 0)
        {
            return null;
        }

        return path;
    }

    /// <summary>
    /// Decide whether a prior owned command proves this executable is the sole
    /// beneficiary of an account scheme race.
    /// </summary>
    public static UpdateCallbackMigrationDecision Decide(
        AccountSchemeSnapshot snapshot,
        string? ownerProof,
        string? previousExecutable,
        string currentExecutable)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A missing key, a machine-wide key or unexpected content means the entry is not provably
        // ours.
        if (!snapshot.KeyExists || snapshot.MachineKeyExists || snapshot.HasUnexpectedContent)
        {
            return UpdateCallbackMigrationDecision.Leave;
        }

        if (AccountSchemeOwnership.TryBuildCommand(currentExecutable) is not { } current ||
            !IsOurExecutable(currentExecutable))
        {
            return UpdateCallbackMigrationDecision.Leave;
        }

        // Already on the composed command ⇒ nothing to repair.
        if (AccountSchemeOwnership.Decide(snapshot, ownerProof, current) ==
            AccountSchemeDecision.AlreadyCurrent)
        {
            return UpdateCallbackMigrationDecision.AlreadyCurrent;
        }

        // The old command must itself be owner-proven, so a repoint happens only when the owner
        // proof matches the previous executable.
        if (previousExecutable is null ||
            AccountSchemeOwnership.TryBuildCommand(previousExecutable) is not { } previous ||
            !IsOurExecutable(previousExecutable) ||
            string.Equals(previousExecutable, currentExecutable, StringComparison.OrdinalIgnoreCase))
        {
            return UpdateCallbackMigrationDecision.Leave;
        }

        return AccountSchemeOwnership.Decide(snapshot, ownerProof, previous) ==
               AccountSchemeDecision.AlreadyCurrent
            ? UpdateCallbackMigrationDecision.Repoint
            : UpdateCallbackMigrationDecision.Leave;
    }

    /// <summary>
    /// Derives the prior executable from the snapshot's command and decides; the
    /// prior executable is only reported when the decision is a repoint.
    /// </summary>
    public static UpdateCallbackMigrationDecision Decide(
        AccountSchemeSnapshot snapshot,
        string? ownerProof,
        string currentExecutable,
        string? installedVersion,
        out string? previousExecutable)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        previousExecutable = TryPreviousExecutable(
            snapshot.Command, currentExecutable, installedVersion);
        var decision = Decide(snapshot, ownerProof, previousExecutable, currentExecutable);
        // Callers see a previous path only alongside Repoint, never beside Leave or
        // AlreadyCurrent.
        if (decision != UpdateCallbackMigrationDecision.Repoint)
        {
            previousExecutable = null;
        }

        return decision;
    }

    private static bool IsOurExecutable(string path)
    {
        var slash = path.LastIndexOf('\\');
        return slash >= 0 &&
            string.Equals(path[(slash + 1)..], ExecutableName, StringComparison.OrdinalIgnoreCase);
    }
}
