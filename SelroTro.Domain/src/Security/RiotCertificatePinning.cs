using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SelroTro.Domain.Security;

/// <summary>
/// Pin check for TLS connections to the local game client: the presented chain must build to the
/// embedded root certificate, trusted as the only root. The certificate is embedded as a resource and
/// its SHA-256 is hard-pinned; a missing resource or a mismatch leaves <see cref="IsArmed"/> false.
/// </summary>
public static class RiotCertificatePinning
{
    /// <summary>The SHA-256 of the pinned root certificate.</summary>
    public const string ExpectedAnchorSha256Hex = "ca8c9d325b4cdc464c6c94a585c85e91ec23d40ba5bf3ae2822b951a4a504ea3";

    /// <summary>
    /// Loaded at most once per process; a null result is cached too, so a failed load stays failed
    /// until restart.
    /// </summary>
    private static readonly Lazy<X509Certificate2?> LazyAnchor = new(LoadAnchorFromEmbeddedResource);

    /// <summary>The pinned root; null when the embedded resource is absent or its SHA-256 doesn't match
    /// the pin.</summary>
    public static X509Certificate2? Anchor => LazyAnchor.Value;

    /// <summary>Whether the pin is armed (the anchor loaded and matched).</summary>
    public static bool IsArmed => LazyAnchor.Value is not null;

    /// <summary>Validates the chain against the pinned <see cref="Anchor"/>.</summary>
    /// <param name="leaf">The server certificate.</param>
    /// <param name="extraCerts">Additional certificates offered for chain building.</param>
    /// <returns>True when the chain terminates at the pinned anchor.</returns>
    public static bool Validate(X509Certificate2? leaf, X509Certificate2Collection? extraCerts)
        => Validate(leaf, extraCerts, Anchor);

    /// <summary>
    /// Builds the chain (leaf → intermediates → root) with <paramref name="anchor"/> as the only trusted
    /// root, without revocation checking, and requires the chain's last element to be that anchor.
    /// </summary>
    /// <returns>True only when the chain builds and terminates at the anchor; false on any failure.</returns>
    public static bool Validate(X509Certificate2? leaf, X509Certificate2Collection? extraCerts, X509Certificate2? anchor)
    {
        // A missing anchor fails closed: with the pin unarmed, every chain is rejected.
        if (leaf is null || anchor is null) return false;
        try
        {
            using var chain = new X509Chain();
            // CustomRootTrust with only the anchor in CustomTrustStore makes the anchor the sole
            // root Build can accept.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust; // OS trust store not used
            chain.ChainPolicy.CustomTrustStore.Clear();
            chain.ChainPolicy.CustomTrustStore.Add(anchor);
            // Revocation is skipped, so the result depends only on the chain and the anchor.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (extraCerts is not null) chain.ChainPolicy.ExtraStore.AddRange(extraCerts); // intermediates
            // Build is still true when the chain ends elsewhere, so the thumbprint comparison
            // below is what enforces the pin.
            if (!chain.Build(leaf)) return false;
            // The chain must terminate AT the pinned certificate.
            if (chain.ChainElements.Count == 0) return false;
            var last = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            // Thumbprint compares the certificate hash, so a different certificate with the same
            // subject is rejected.
            return last.Thumbprint == anchor.Thumbprint;
        }
        catch { return false; } // malformed chain or environment failure
    }

    /// <summary>
    /// Loads and verifies the anchor certificate from PEM text.
    /// • Strips the BEGIN/END marker lines and decodes the base64 body to DER.
    /// • Only the expected SHA-256 is accepted — a replaced anchor is treated as absent.
    /// On any failure: null.
    /// </summary>
    internal static X509Certificate2? TryLoadAnchor(string pemText, string expectedSha256Hex)
    {
        var der = DerFromPem(pemText);
        if (der is null)
        {
            return null;
        }

        // The hash is taken over the decoded DER, not the PEM text, so line endings and marker
        // lines do not affect the pin; the lowercase hex must match the constant exactly.
        var computedSha = Convert.ToHexStringLower(SHA256.HashData(der));
        if (!string.Equals(computedSha, expectedSha256Hex, StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            // Parsing runs only after the hash matches, so no other bytes are ever parsed as the
            // anchor.
            return X509CertificateLoader.LoadCertificate(der);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Extract the base64-decoded DER bytes from a PEM body by skipping the marker lines
    /// and concatenating the remaining lines. Null on a malformed body.</summary>
    internal static byte[]? DerFromPem(string pem)
    {
        // Splits on LF and strips a trailing CR, so both LF and CRLF files decode the same.
        var lines = pem.Split('\n');
        var bodyBuilder = new StringBuilder();
        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.TrimEnd('\r');
            // Any line containing five dashes is dropped, so BEGIN/END markers of several blocks
            // are skipped and their bodies are concatenated.
            if (trimmed.Contains("-----", StringComparison.Ordinal))
            {
                continue;                               // marker line
            }

            bodyBuilder.Append(trimmed);
        }

        try
        {
            // An empty body decodes to zero bytes without an exception; the hash check then
            // rejects it.
            return Convert.FromBase64String(bodyBuilder.ToString());
        }
        catch (FormatException)
        {
            return null;                                // not a valid base64 body
        }
    }

    /// <summary>
    /// Reads the embedded PEM resource and derives the pinned anchor; a missing resource or a mismatch
    /// yields null (IsArmed false).
    /// </summary>
    private static X509Certificate2? LoadAnchorFromEmbeddedResource()
    {
        var pem = ReadEmbeddedPemText();
        if (pem is null)
        {
            return null;
        }

        return TryLoadAnchor(pem, ExpectedAnchorSha256Hex);
    }

    /// <summary>
    /// Finds the manifest resource whose name ends with <c>riotgames.pem</c> in this assembly and reads it.
    /// Null when the resource is missing.
    /// </summary>
    private static string? ReadEmbeddedPemText()
    {
        var asm = typeof(RiotCertificatePinning).Assembly;
        // Matched by suffix because manifest names carry the namespace prefix; the first match in
        // the list is taken.
        var resourceName = Array.Find(
            asm.GetManifestResourceNames(),
            n => n.EndsWith("riotgames.pem", StringComparison.Ordinal));
        if (resourceName is null)
        {
            return null;                                // resource not embedded
        }

        using var stream = asm.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return null;                                // resource unreadable
        }

        // The whole text is read before parsing, so the resource is read only once.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();                                        // read the whole PEM text
    }
}
