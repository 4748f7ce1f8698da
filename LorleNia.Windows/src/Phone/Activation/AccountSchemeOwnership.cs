using System;
using Microsoft.Win32;
using SelroTro.Domain.Account;

namespace LorleNia.Windows.Phone.Activation;

/// <summary>
/// A typed, string-only HKCU\Software\Classes\com.lorlenia.app.account snapshot: only the exact scheme, command and
/// ownership proof enter this view.
/// </summary>
public sealed record AccountSchemeSnapshot(
    bool KeyExists,
    string DefaultValue,
    string UrlProtocol,
    string OwnerProof,
    string Command,
    bool HasUnexpectedContent,
    bool MachineKeyExists)
{
    /// <summary>
    /// Describes a registry with no key at all, user or machine-wide.
    /// </summary>
    public static AccountSchemeSnapshot Absent { get; } = new AccountSchemeSnapshot(false, null, null, null, null, false, false);
}

public static class AccountSchemeOwnership
{
    public const string Scheme = "com.lorlenia.app.account";
    public const string Description = "URL:LorleNia account";
    public const string UrlProtocolValueName = "URL Protocol";
    public const string OwnerValueName = "LorleNia.Owner";
    public const string CommandSubKeyPath = @"shell\open\command";
    public const int MaxExecutablePathLength = 1024;

    /// <summary>
    /// A versioned marker that names this channel so a foreign or differently versioned value is never mistaken for ours.
    /// Only printable ASCII variant names fit this bound.
    /// </summary>
    public static string OwnerProofFor(string variant)
    {
        // Longer than 128 chars, blank, or containing spaces or non-ASCII is rejected; "Beta"
        // gives "Beta|account-scheme.v1".
        if (string.IsNullOrWhiteSpace(variant) || variant.Length > 128)
            throw new System.ArgumentException("A build variant name is required.", nameof(variant));
        foreach (char c in variant)
            if (c is < '!' or > '~')
                throw new System.ArgumentException("A build variant name is required.", nameof(variant));
        return variant + "|account-scheme.v1";
    }

    /// <summary>
    /// Only owner-authenticated content is updated; a machine-wide key, unexpected content, a missing or different owner proof,
    /// or a different command is treated as foreign and preserved.
    /// </summary>
    public static AccountSchemeDecision Decide(AccountSchemeSnapshot snapshot, string ownerProof, string command)
    {
        System.ArgumentNullException.ThrowIfNull(snapshot);
        // A machine-wide registration is never overridden, even when the user key is absent.
        if (snapshot.MachineKeyExists)
            return AccountSchemeDecision.Foreign;
        if (!snapshot.KeyExists)
            return AccountSchemeDecision.Register;
        // Missing proof compares unequal to ours, so an unmarked key is always Foreign.
        if (snapshot.HasUnexpectedContent || !string.Equals(snapshot.OwnerProof, ownerProof, System.StringComparison.Ordinal))
            return AccountSchemeDecision.Foreign;
        // A key with our proof but no command may still be repaired; only a different command
        // makes it Foreign.
        if (snapshot.Command != null && !string.Equals(snapshot.Command, command, System.StringComparison.Ordinal))
            return AccountSchemeDecision.Foreign;
        return IsExactlyCurrent(snapshot, command) ? AccountSchemeDecision.AlreadyCurrent : AccountSchemeDecision.UpdateOwned;
    }

    /// <summary>
    /// A key may be removed only when it carries our owner proof and our exact command and holds no unexpected content.
    /// </summary>
    public static bool MayRemove(AccountSchemeSnapshot snapshot, string ownerProof, string command)
    {
        System.ArgumentNullException.ThrowIfNull(snapshot);
        // A null command never matches, so removal also requires the command to be present.
        return snapshot.KeyExists
            && !snapshot.HasUnexpectedContent
            && string.Equals(snapshot.OwnerProof, ownerProof, System.StringComparison.Ordinal)
            && string.Equals(snapshot.Command, command, System.StringComparison.Ordinal);
    }

    /// <summary>The key exists with our description, an empty URL Protocol value, our exact command and no extra content.</summary>
    public static bool IsExactlyCurrent(AccountSchemeSnapshot snapshot, string command)
    {
        return snapshot.KeyExists
            && !snapshot.HasUnexpectedContent
            && string.Equals(snapshot.DefaultValue, Description, System.StringComparison.Ordinal)
            && string.Equals(snapshot.UrlProtocol, "", System.StringComparison.Ordinal)
            && string.Equals(snapshot.Command, command, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// The literal quoted exe plus "%1". Only a rooted absolute local-drive executable ending .exe without control or
    /// metacharacters is representable.
    /// </summary>
    public static string TryBuildCommand(string executablePath)
    {
        // 8 is the shortest possible form, for example "C:\a.exe".
        if (executablePath is null || executablePath.Length < 8 || executablePath.Length > MaxExecutablePathLength)
            return null;
        char drive = executablePath[0];
        if (drive is not ((>= 'a' and <= 'z') or (>= 'A' and <= 'Z')) || executablePath[1] != ':' || executablePath[2] != '\\')
            return null;
        if (!executablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return null;

        // Splitting the part after "C:\" rejects empty segments from doubled or trailing
        // separators and any "." or ".." segment.
        foreach (string component in executablePath[3..].Split('\\'))
        {
            if (component.Length == 0 || component is "." or "..")
                return null;
            char last = component[^1];
            // A trailing dot or space is rejected because Windows strips it from file names.
            if (last is ' ' or '.')
                return null;
            foreach (char c in component)
            {
                // No controls, no DEL, no double-quote / percent parser or filesystem metacharacters.
                if (c < 0x20 || c == 0x7F || c is '"' or '%' or '*' or '/' or ':' or '<' or '>' or '?' or '|')
                    return null;
            }
        }

        string file = executablePath[(executablePath.LastIndexOf('\\') + 1)..];
        // The file must have a name before ".exe"; "C:\x\.exe" is rejected. For "C:\A\app.exe" the
        // result is "\"C:\A\app.exe\" \"%1\"".
        return file.Length > 4 ? "\"" + executablePath + "\" \"%1\"" : null;
    }
}
