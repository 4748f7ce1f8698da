/*
 * Registers and removes a per-user URL scheme handler under an HKCU classes path, and writes only
 * to a key it can show it owns. Check and Register both start from Inspect, which reads the user
 * key into a snapshot and flags any machine registration; AccountSchemeOwnership.Decide then picks
 * the action. A fresh registration relies on RegCreateKeyEx reporting that it created the key,
 * writes the owner marker, then calls WriteOurValues. An update re-reads the open key before
 * writing, and both paths end in Confirmed, which inspects again. Unregister removes values and
 * empty subkeys one at a time, matching each against what it read, and never deletes recursively.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LorleNia.Windows.Phone.Activation;

/// <summary>
/// Atomic by one primitive: a create operation that returns an "already exists"
/// disposition, then an exact snapshot comparison immediately before delete.
/// </summary>
public sealed class AccountSchemeRegistrar
{
    private const string NormalClassesPath = @"Software\Classes";

    /// <summary>
    /// A relative HKCU path with trailing backslashes stripped; SchemePath is built from it.
    /// </summary>
    private readonly string classesPath;
    /// <summary>
    /// May be false only for a sandbox path; the constructor refuses false together with the normal
    /// classes path.
    /// </summary>
    private readonly bool inspectMachine;
    private readonly string? ownerProof;
    /// <summary>
    /// Computed once. Null means the executable path was rejected, and every public method then
    /// returns early without touching the registry.
    /// </summary>
    private readonly string? command;

    public AccountSchemeRegistrar(string executablePath, string? variant)
        : this(executablePath, variant, NormalClassesPath, inspectMachine: true)
    {
    }

    // The current-user classes key (the normal one, or a HKCU test sandbox's)
    // and whether the shared machine key may also be inspected. The sandbox
    // never reads this machine's real registration: that key is shared by
    // every user of the PC and no sandbox may govern anything it does.
    internal AccountSchemeRegistrar(
        string executablePath,
        string? variant,
        string currentUserClassesPath,
        bool inspectMachine)
    {
        // Keeps the path a relative subpath of HKCU: "Software\Classes\..\X", a leading backslash,
        // blank text or more than 200 chars all throw.
        if (string.IsNullOrWhiteSpace(currentUserClassesPath) ||
            currentUserClassesPath.Length > 200 ||
            currentUserClassesPath.StartsWith('\\') ||
            currentUserClassesPath.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException("A relative HKCU path is required.", nameof(currentUserClassesPath));
        }

        // The comparison trims trailing backslashes and ignores case, so "software\classes\" with
        // inspectMachine false also throws.
        if (!inspectMachine &&
            string.Equals(currentUserClassesPath.TrimEnd('\\'), NormalClassesPath,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The real classes path always inspects the machine registration.", nameof(inspectMachine));
        }

        classesPath = currentUserClassesPath.TrimEnd('\\');
        this.inspectMachine = inspectMachine;
        ownerProof = AccountSchemeOwnership.OwnerProofFor(variant);
        command = AccountSchemeOwnership.TryBuildCommand(executablePath);
    }

    public static AccountSchemeRegistrar ForThisProcess() =>
        new(Environment.ProcessPath!, "LorleNia.Windows.PublicBeta");

    private string SchemePath => classesPath + @"\com.lorlenia.app.account";

    /// <summary>Observe only.</summary>
    public AccountSchemeDecision? Check()
    {
        // An invalid executable yields null, the same result as a registry error below.
        if (command is null)
        {
            return null;
        }

        try
        {
            // Observe only: reads the snapshot and decides, with no writes.
            AccountSchemeSnapshot snapshot = Inspect();
            return AccountSchemeOwnership.Decide(snapshot, ownerProof, command);
        }
        catch (Exception e) when (IsRegistryError(e))
        {
            return null;
        }
    }

    public AccountSchemeRegistrationStatus Register()
    {
        if (command is null)
        {
            return AccountSchemeRegistrationStatus.InvalidExecutable;
        }

        try
        {
            AccountSchemeSnapshot current = Inspect();
            // This first decision comes from handles that are already closed, so each writing
            // branch re-checks through the handle it writes with.
            AccountSchemeDecision decision = AccountSchemeOwnership.Decide(current, ownerProof, command);
            switch (decision)
            {
                case AccountSchemeDecision.AlreadyCurrent:
                    return AccountSchemeRegistrationStatus.AlreadyRegistered;
                case AccountSchemeDecision.Foreign:
                    return AccountSchemeRegistrationStatus.Foreign;
                case AccountSchemeDecision.UpdateOwned:
                {
                    using RegistryKey? scheme = Registry.CurrentUser.OpenSubKey(SchemePath, writable: true);
                    if (scheme is null)
                    {
                        return AccountSchemeRegistrationStatus.Failed;
                    }

                    AccountSchemeDecision authoritative = AccountSchemeOwnership.Decide(ReadSnapshot(scheme), ownerProof, command);
                    // AlreadyCurrent is accepted here too, since the key may have become current
                    // in the meantime; WriteOurValues then leaves an equal command in place.
                    if (authoritative is not AccountSchemeDecision.UpdateOwned and not AccountSchemeDecision.AlreadyCurrent)
                    {
                        return AccountSchemeRegistrationStatus.Foreign;
                    }

                    // False means the command slot holds something other than our command, which
                    // is reported as Foreign.
                    if (!WriteOurValues(scheme, command))
                    {
                        return AccountSchemeRegistrationStatus.Foreign;
                    }

                    return Confirmed(AccountSchemeRegistrationStatus.Updated);
                }
                case AccountSchemeDecision.Register:
                {
                    using RegistryKey? scheme = CreateFreshSchemeKey(out AccountSchemeRegistrationStatus refusal);
                    if (scheme is null)
                    {
                        return refusal;
                    }

                    // Even a key the system reports as newly created must be empty before the
                    // marker is written.
                    if (scheme.ValueCount != 0 || scheme.SubKeyCount != 0)
                    {
                        return AccountSchemeRegistrationStatus.Foreign;
                    }

                    // Marker first, and only into the fresh key the operating
                    // system itself created as new.
                    scheme.SetValue("LorleNia.Owner", ownerProof!, RegistryValueKind.String);
                    if (!WriteOurValues(scheme, command))
                    {
                        return AccountSchemeRegistrationStatus.Foreign;
                    }

                    return Confirmed(AccountSchemeRegistrationStatus.Registered);
                }
                // Any other decision is treated as a failure.
                default:
                    return AccountSchemeRegistrationStatus.Failed;
            }
        }
        catch (Exception e) when (IsRegistryError(e))
        {
            return AccountSchemeRegistrationStatus.Failed;
        }
    }

    public AccountSchemeRemovalStatus Unregister()
    {
        if (command is null)
        {
            return AccountSchemeRemovalStatus.NotOwned;
        }

        try
        {
            using RegistryKey? schemeKey = Registry.CurrentUser.OpenSubKey(SchemePath, writable: true);
            if (schemeKey is null)
            {
                return AccountSchemeRemovalStatus.NotRegistered;
            }

            AccountSchemeSnapshot snapshot = ReadSnapshot(schemeKey);
            // Ownership is judged from the snapshot, then the command slot is checked again, this
            // time requiring exactly our command.
            if (!AccountSchemeOwnership.MayRemove(snapshot, ownerProof!, command))
            {
                return AccountSchemeRemovalStatus.NotOwned;
            }

            using (RegistryKey? commandKey = schemeKey.OpenSubKey(@"shell\open\command", writable: true))
            {
                if (commandKey is null || !CommandSlotIsOurs(commandKey, command!, requireCommand: true))
                {
                    return AccountSchemeRemovalStatus.NotOwned;
                }

                // Only the default value is removed. The empty keys are then deleted bottom-up,
                // command before open before shell. DeleteIfEmpty throws InvalidOperationException
                // on any content, which the catch below turns into Failed.
                commandKey.DeleteValue("", throwOnMissingValue: false);
            }

            DeleteIfEmpty(schemeKey, @"shell\open", "command");
            DeleteIfEmpty(schemeKey, "shell", "open");
            DeleteIfEmpty(schemeKey, null, "shell");

            // Each value must still equal what the snapshot read, or our proof for the owner
            // marker, before it is deleted. A changed or non-string value stops with Failed, and
            // values already deleted stay deleted.
            foreach ((string name, string? expected) in new (string, string?)[]
                     {
                         ("URL Protocol", snapshot.UrlProtocol),
                         ("", snapshot.DefaultValue),
                         ("LorleNia.Owner", ownerProof)
                     })
            {
                bool unexpected = false;
                string? observed = ReadString(schemeKey, name, ref unexpected);
                if (unexpected || !string.Equals(observed, expected, StringComparison.Ordinal))
                {
                    return AccountSchemeRemovalStatus.Failed;
                }

                // A value that was absent and is still absent needs no delete.
                if (observed is not null)
                {
                    schemeKey.DeleteValue(name, throwOnMissingValue: false);
                }
            }

            // Any value or subkey left over is content this code did not write, so the root is
            // kept.
            if (schemeKey.ValueCount != 0 || schemeKey.SubKeyCount != 0)
            {
                return AccountSchemeRemovalStatus.Failed;
            }
        }
        catch (Exception e) when (IsRegistryError(e))
        {
            return AccountSchemeRemovalStatus.Failed;
        }

        // The root is deleted through its parent classes key. Its emptiness is checked again
        // because the first handle is closed by now.
        try
        {
            using RegistryKey? classesKey = Registry.CurrentUser.OpenSubKey(classesPath, writable: true);

            // Deletes only an empty scheme root; never a recursive delete.
            using (RegistryKey? leftover = classesKey?.OpenSubKey("com.lorlenia.app.account"))
            {
                if (leftover is not null && (leftover.ValueCount != 0 || leftover.SubKeyCount != 0))
                {
                    return AccountSchemeRemovalStatus.Failed;
                }
            }

            // With no classes key nothing is deleted, and the outcome rests on whether the user
            // key still exists.
            classesKey?.DeleteSubKey("com.lorlenia.app.account", throwOnMissingSubKey: false);
            return InspectUserKey().KeyExists
                ? AccountSchemeRemovalStatus.Failed
                : AccountSchemeRemovalStatus.Removed;
        }
        catch (Exception e) when (IsRegistryError(e))
        {
            return AccountSchemeRemovalStatus.Failed;
        }
    }

    private RegistryKey? CreateFreshSchemeKey(out AccountSchemeRegistrationStatus refusal)
    {
        // The false argument keeps the predefined root handle from being closed when this wrapper
        // is disposed.
        using var parent = new SafeRegistryHandle(NativeMethods.HkeyCurrentUser, false);
        // Opens or creates the key in one call, and the disposition tells which happened; that
        // disposition is what separates a fresh key from one created by someone else.
        int status = NativeMethods.RegCreateKeyEx(
            parent,
            SchemePath,
            0,
            null,
            NativeMethods.RegOptionNonVolatile,
            NativeMethods.KeyReadWrite,
            nint.Zero,
            out SafeRegistryHandle handle,
            out int disposition);
        // Tracks whether this method still has to dispose the handle; it is cleared once a
        // RegistryKey takes ownership, so the finally block skips it.
        SafeRegistryHandle? ownedHandle = handle;

        try
        {
            if (status != NativeMethods.ErrorSuccess || ownedHandle is null || ownedHandle.IsInvalid)
            {
                refusal = AccountSchemeRegistrationStatus.Failed;
                return null;
            }

            // An existing key is reported as Foreign; any other unexpected disposition is reported
            // as Failed.
            if (disposition != NativeMethods.RegCreatedNewKey)
            {
                refusal = disposition == NativeMethods.RegOpenedExistingKey
                    ? AccountSchemeRegistrationStatus.Foreign
                    : AccountSchemeRegistrationStatus.Failed;
                return null;
            }

            var key = RegistryKey.FromHandle(ownedHandle); // now owns and disposes the handle
            ownedHandle = null;
            // The out value is not used on success but must be assigned.
            refusal = AccountSchemeRegistrationStatus.Registered;
            return key;
        }
        finally
        {
            ownedHandle?.Dispose();
        }
    }

    /// <summary>
    /// Inspects again after writing. The result is success only if the owner proof matches, the
    /// values are exactly current and no machine key exists; a machine registration therefore turns
    /// a correct user write into Failed.
    /// </summary>
    private AccountSchemeRegistrationStatus Confirmed(AccountSchemeRegistrationStatus success)
    {
        AccountSchemeSnapshot after = Inspect();
        return command is null ||
               !string.Equals(after.OwnerProof, ownerProof, StringComparison.Ordinal) ||
               !AccountSchemeOwnership.IsExactlyCurrent(after, command) ||
               after.MachineKeyExists
            ? AccountSchemeRegistrationStatus.Failed
            : success;
    }

    /// <summary>
    /// CreateSubKey makes any missing shell, open and command keys. The scheme values are written
    /// next, and the command is written last, only into an empty slot; a slot that already holds
    /// our exact command is left unchanged.
    /// </summary>
    private static bool WriteOurValues(RegistryKey scheme, string commandLine)
    {
        using RegistryKey commandKey = scheme.CreateSubKey(@"shell\open\command", writable: true);
        if (!CommandSlotIsOurs(commandKey, commandLine, requireCommand: false))
        {
            return false;
        }

        scheme.SetValue("", "URL:LorleNia account", RegistryValueKind.String);
        scheme.SetValue("URL Protocol", "", RegistryValueKind.String);

        // Re-check that the command slot is still empty or ours before the
        // command is written last.
        if (!CommandSlotIsOurs(commandKey, commandLine, requireCommand: false))
        {
            return false;
        }

        // One value that passed the check above is already our command, so it is not rewritten.
        if (commandKey.ValueCount == 0)
        {
            commandKey.SetValue("", commandLine, RegistryValueKind.String);
        }

        return true;
    }

    /// <summary>
    /// The slot counts as ours if it has no subkeys and either has no values (allowed only when
    /// requireCommand is false) or has exactly one default string equal to commandLine. A single
    /// named value fails because the default then reads as null, and an expandable string with the
    /// same text fails because it is marked unexpected.
    /// </summary>
    private static bool CommandSlotIsOurs(RegistryKey commandKey, string commandLine, bool requireCommand)
    {
        if (commandKey.SubKeyCount != 0)
        {
            return false;
        }

        int valueCount = commandKey.ValueCount;
        if (valueCount == 0)
        {
            return !requireCommand;
        }

        bool unexpected = false;
        return valueCount == 1 &&
               string.Equals(ReadString(commandKey, "", ref unexpected), commandLine, StringComparison.Ordinal) &&
               !unexpected;
    }

    /// <summary>
    /// A null parentPath means the child sits directly under the scheme key. Only the parent opened
    /// here is disposed, not the scheme key. A non-empty child throws instead of being deleted.
    /// </summary>
    private static void DeleteIfEmpty(RegistryKey scheme, string? parentPath, string child)
    {
        using RegistryKey? parent = parentPath is null ? null : scheme.OpenSubKey(parentPath, writable: true);
        RegistryKey? owningParent = parentPath is null ? scheme : parent;
        if (owningParent is null)
        {
            return;
        }

        using (RegistryKey? candidate = owningParent.OpenSubKey(child))
        {
            if (candidate is null)
            {
                return;
            }

            if (candidate.ValueCount != 0 || candidate.SubKeyCount != 0)
            {
                throw new InvalidOperationException("Unexpected registry content.");
            }
        }

        // The candidate handle is closed before the child is deleted.
        owningParent.DeleteSubKey(child, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// The machine key is read only when inspectMachine is set, and the flag is added only when
    /// that key exists or cannot be read.
    /// </summary>
    private AccountSchemeSnapshot Inspect()
    {
        AccountSchemeSnapshot user = InspectUserKey();
        if (!inspectMachine || !MachineKeyMayExist())
        {
            return user;
        }

        // Any per-machine registration of this handler lends the machine key
        // precedence for everyone, including us: read it, never write it.
        return user with { MachineKeyExists = true };
    }

    private AccountSchemeSnapshot InspectUserKey()
    {
        using RegistryKey? scheme = Registry.CurrentUser.OpenSubKey(SchemePath, writable: false);
        return scheme is null ? AccountSchemeSnapshot.Absent : ReadSnapshot(scheme);
    }

    /// <summary>
    /// Marks the snapshot unexpected if it finds: a value name other than the default, URL Protocol
    /// or the owner marker; a value that is not a plain string; a subkey off the shell\open\command
    /// chain; values on shell or open; or a named value on command. Known values are still read
    /// even after a flag is set.
    /// </summary>
    private static AccountSchemeSnapshot ReadSnapshot(RegistryKey scheme)
    {
        bool unexpected = false;
        foreach (string name in scheme.GetValueNames())
        {
            if (name.Length != 0 &&
                !name.Equals("URL Protocol", StringComparison.OrdinalIgnoreCase) &&
                !name.Equals("LorleNia.Owner", StringComparison.OrdinalIgnoreCase))
            {
                unexpected = true;
            }
        }

        string? defaultValue = ReadString(scheme, "", ref unexpected);
        string? urlProtocol = ReadString(scheme, "URL Protocol", ref unexpected);
        string? ownerProof = ReadString(scheme, "LorleNia.Owner", ref unexpected);
        string? commandLine = null;

        // OnlySubKey is true when a key has no subkeys, so a missing shell key is not unexpected
        // by itself.
        unexpected |= !OnlySubKey(scheme, "shell");
        using (RegistryKey? shell = scheme.OpenSubKey("shell"))
        {
            if (shell is not null)
            {
                unexpected |= shell.ValueCount != 0 || !OnlySubKey(shell, "open");
                using RegistryKey? open = shell.OpenSubKey("open");
                if (open is not null)
                {
                    unexpected |= open.ValueCount != 0 || !OnlySubKey(open, "command");
                    using RegistryKey? command = open.OpenSubKey("command");
                    if (command is not null)
                    {
                        unexpected |= command.SubKeyCount != 0;
                        foreach (string name in command.GetValueNames())
                        {
                            if (name.Length != 0)
                            {
                                unexpected = true;
                            }
                        }

                        commandLine = ReadString(command, "", ref unexpected);
                    }
                }
            }
        }

        // Built from this one key only; Inspect adds the machine flag.
        return new(true, defaultValue, urlProtocol, ownerProof, commandLine, unexpected, false);
    }

    // Failing to read the machine key counts as the key being present.
    private static bool MachineKeyMayExist()
    {
        try
        {
            using RegistryKey? local = Registry.LocalMachine.OpenSubKey(@"Software\Classes\com.lorlenia.app.account", writable: false);
            return local is not null;
        }
        catch (Exception e) when (IsRegistryError(e))
        {
            return true;
        }
    }

    /// <summary>
    /// Names are compared without case, as registry key names are.
    /// </summary>
    private static bool OnlySubKey(RegistryKey key, string allowed)
    {
        foreach (string name in key.GetSubKeyNames())
        {
            if (!name.Equals(allowed, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// DoNotExpandEnvironmentNames keeps %VAR% text literal, so comparisons are made against the
    /// stored text. A missing value returns null without a flag; a value of any other kind, such as
    /// an expandable string or a DWORD, sets unexpected and also returns null.
    /// </summary>
    private static string? ReadString(RegistryKey key, string name, ref bool unexpected)
    {
        object? value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is null)
        {
            return null;
        }

        if (key.GetValueKind(name) == RegistryValueKind.String && value is string text)
        {
            return text;
        }

        unexpected = true;
        return null;
    }

    /// <summary>
    /// InvalidOperationException is included so that DeleteIfEmpty's refusal ends as a Failed
    /// status.
    /// </summary>
    private static bool IsRegistryError(Exception e) =>
        e is System.Security.SecurityException or UnauthorizedAccessException or IOException or
            InvalidOperationException or ArgumentException;

    private static class NativeMethods
    {
        internal const int ErrorSuccess = 0;
        internal const int RegOptionNonVolatile = 0;
        internal const int RegCreatedNewKey = 1;
        internal const int RegOpenedExistingKey = 2;
        internal const int KeyReadWrite = 131103; // KEY_READ | KEY_WRITE

        // One call, whose open-or-create contract returns the disposition for
        // existing or new keys, under the normal parent-key permission demand.
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegCreateKeyEx(
            SafeRegistryHandle hKey,
            string lpSubKey,
            int reserved,
            string? lpClass,
            int dwOptions,
            int samDesired,
            nint lpSecurityAttributes,
            out SafeRegistryHandle phkResult,
            out int lpdwDisposition);

        internal static readonly nint HkeyCurrentUser = new(unchecked((int)0x80000001));
    }
}
