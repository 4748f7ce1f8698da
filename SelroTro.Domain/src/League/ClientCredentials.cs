using System.Globalization;

namespace SelroTro.Domain.League;

public sealed class ClientCredentialsException(CredentialError error) : Exception(error.ToString())
{
    public CredentialError Error { get; } = error;
}

/// <summary>
/// Pure credential extraction from the lockfile text / the LeagueClientUx.exe process arguments.
/// No process or file I/O: the caller reads the text and hands it here.
/// </summary>
public sealed record ClientCredentials
{
    private ClientCredentials(int port, string password, string scheme) =>
        (Port, Password, Scheme) = (port, password, scheme);

    public int    Port     { get; }
    public string Password { get; }
    public string Scheme   { get; }

    /// <summary>
    /// Lockfile format: <c>&lt;name&gt;:&lt;pid&gt;:&lt;port&gt;:&lt;password&gt;:&lt;protocol&gt;</c>.
    /// Throws <see cref="ClientCredentialsException"/> with <see cref="CredentialError.MalformedLockfile"/>
    /// on anything that is not exactly that shape.
    /// </summary>
    public static ClientCredentials FromLockfile(string lockfileContents)
    {
        var fields = lockfileContents.Trim().Split(':');
        // NumberStyles.None rejects signs and spaces, so "-1" or " 80" is malformed; exactly five
        // fields means a password containing ':' is rejected too.
        if (fields.Length != 5 || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            throw new ClientCredentialsException(CredentialError.MalformedLockfile);

        return new ClientCredentials(port, fields[3], fields[4]);
    }

    /// <summary>
    /// Reads <c>--app-port=&lt;port&gt;</c> and <c>--remoting-auth-token=&lt;password&gt;</c> off the
    /// LeagueClientUx.exe process arguments. Throws <see cref="ClientCredentialsException"/> with
    /// <see cref="CredentialError.MissingProcessArgs"/> when either is missing or the port is invalid.
    /// </summary>
    public static ClientCredentials FromProcessArgs(string processArgs)
    {
        var portText = ExtractFlagValue(processArgs, "--app-port");
        var token    = ExtractFlagValue(processArgs, "--remoting-auth-token");

        // A value that is present but empty, as in "--app-port= ", fails the parse here; an empty
        // token is accepted.
        if (portText is null
            || !int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            || token is null)
        {
            throw new ClientCredentialsException(CredentialError.MissingProcessArgs);
        }

        // The process arguments carry no protocol, so the scheme is fixed to https.
        return new ClientCredentials(port, token, "https");
    }

    private static string? ExtractFlagValue(string processArgs, string flag)
    {
        var needle = flag + "=";
        // Only the first occurrence is read, and the match is a plain substring, so a flag
        // embedded in a longer one would also match.
        var start = processArgs.IndexOf(needle, StringComparison.Ordinal);
        if (start < 0) return null;

        var tail = processArgs.AsSpan(start + needle.Length);
        var end = 0;
        while (end < tail.Length && !char.IsWhiteSpace(tail[end])) end++;

        return tail[..end].ToString();
    }
}
