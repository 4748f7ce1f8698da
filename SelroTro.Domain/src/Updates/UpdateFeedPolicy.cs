using System.Text.RegularExpressions;

namespace SelroTro.Domain.Updates;

/// <summary>
/// Update-feed trust policy.
///
/// Nothing here reads the network, a file, or the clock. Every feed member delegates to the
/// private-beta <see cref="UpdateFeedProfile"/>.
/// </summary>
public static partial class UpdateFeedPolicy
{
    /// <summary>The only origin an update URL may use.</summary>
    public const string Origin = "https://updates.example";

    /// <summary>The only path a download may live under.</summary>
    public const string PathPrefix = "/api/beta/windows/updates/";

    /// <summary>The appcast URL.</summary>
    public const string AppcastUrl = Origin + PathPrefix + "appcast.xml";

    /// <summary>Detached signature of the appcast.</summary>
    public const string AppcastSignatureUrl = AppcastUrl + ".signature";

    /// <summary>The only channel this build accepts.</summary>
    public const string Channel = "windows-beta";

    /// <summary>The only operating system this build accepts.</summary>
    public const string OperatingSystem = "windows-x64";

    /// <summary>Header carrying the shared tester credential.</summary>
    public const string CredentialHeader = "X-Rift-Beta-Credential";

    /// <summary>Upper bound on the appcast size.</summary>
    public const int MaxAppcastBytes = 64 * 1024;

    /// <summary>Upper bound on the appcast signature size.</summary>
    public const int MaxAppcastSignatureBytes = 256;

    /// <summary>Upper bound on an installer, 400 MiB.</summary>
    public const long MaxInstallerBytes = 400L * 1024 * 1024;

    /// <summary>A credential is 64 lowercase hex characters.</summary>
    [GeneratedRegex("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex CredentialShape();

    /// <summary>The profile every feed member delegates to.</summary>
    private static UpdateFeedProfile Profile => UpdateFeedProfile.PrivateBeta;

    /// <summary>The leaf an installer uses for a version.</summary>
    public static string InstallerFileName(string version) => Profile.InstallerFileName(version);

    /// <summary>Absolute URL of a version's installer.</summary>
    public static string InstallerUrl(string version) => Profile.InstallerUrl(version);

    /// <summary>The version a valid installer leaf names, else null.</summary>
    public static string? VersionFromInstallerFileName(string? fileName) =>
        Profile.VersionFromInstallerFileName(fileName);

    /// <summary>Request allowlist: the two control files plus exact version installers.</summary>
    public static bool IsAllowedRequestUrl(string? url) => Profile.IsAllowedRequestUrl(url);

    /// <summary>Download allowlist: exact version installers only. Never a control file.</summary>
    public static bool IsAllowedInstallerUrl(string? url) => Profile.IsAllowedInstallerUrl(url);

    /// <summary>True only for the exact shape of a tester credential.</summary>
    public static bool IsWellFormedCredential(string? credential) =>
        credential is { Length: 64 } && CredentialShape().IsMatch(credential);

    /// <summary>True only for a base64 Ed25519 public key: 32 bytes, not all zero.</summary>
    public static bool IsWellFormedPublicKey(string? publicKey)
    {
        // 44 base64 characters with padding encode exactly 32 bytes, so any other length is
        // refused before any decoding is done.
        if (publicKey is not { Length: 44 })
        {
            return false;
        }

        // The buffer has one byte of headroom. If input decoded past 32 bytes it would still fit,
        // and the written check below rejects it instead of failing on size.
        Span<byte> decoded = stackalloc byte[33];
        if (!Convert.TryFromBase64String(publicKey, decoded, out var written) || written != 32)
        {
            return false;
        }

        // Only the written bytes are scanned. Any byte that is not zero is enough to accept, and a
        // key that is all zeros falls through to false.
        foreach (var b in decoded[..32])
        {
            if (b != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True only for the exact shape a detached Ed25519 signature is carried as: 64
    /// bytes of signature, base64 encoded (88 chars). Actual verification happens elsewhere;
    /// this is only the shape gate.</summary>
    public static bool IsWellFormedSignature(string? signature)
    {
        // 88 base64 characters with padding encode exactly 64 bytes, which is the Ed25519
        // signature length.
        if (signature is not { Length: 88 })
        {
            return false;
        }

        // Two spare bytes let an over-long decode report its real count, so the written == 64
        // check decides the result instead of buffer size.
        Span<byte> decoded = stackalloc byte[66];
        return Convert.TryFromBase64String(signature, decoded, out var written) && written == 64;
    }

    /// <summary>Every part of the policy, stated once in a fixed order.
    /// Pure: no I/O, clock, network, environment, or ambient state.</summary>
    public static UpdateRejection Evaluate(UpdateCandidate candidate, string? installedVersion) =>
        Profile.Evaluate(candidate, installedVersion);

    /// <summary>Of the candidates that pass, the one with the newest version; null when none do.
    ///
    /// Selection before validation would let one malformed or hostile entry mask a valid update,
    /// so every candidate is evaluated first and only passing ones compete.</summary>
    public static UpdateCandidate? SelectNewest(
        IEnumerable<UpdateCandidate> candidates,
        string? installedVersion) =>
        Profile.SelectNewest(candidates, installedVersion);
}
