// Stand-in for the NetSparkleUpdater package (not served by any registry here): the Ed25519
// signature checker that LorleNia.Windows' Updates/ code wraps. The maths is BouncyCastle's.
using NetSparkleUpdater.Enums;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.SignatureVerifiers;

/// <summary>Verifies base64 Ed25519 signatures against one base64 public key, given directly or read
/// from a file.</summary>
public class Ed25519Checker
{
    private readonly Ed25519PublicKeyParameters? _key;

    public Ed25519Checker(SecurityMode mode, string? publicKey = null, string? publicKeyFile = null,
        bool readFileInChunks = false)
    {
        var text = string.IsNullOrWhiteSpace(publicKey) && !string.IsNullOrEmpty(publicKeyFile) && File.Exists(publicKeyFile)
            ? File.ReadAllText(publicKeyFile)
            : publicKey;
        try
        {
            var bytes = Convert.FromBase64String(text?.Trim() ?? string.Empty);
            if (bytes.Length == Ed25519PublicKeyParameters.KeySize) _key = new Ed25519PublicKeyParameters(bytes);
        }
        catch (FormatException)
        {
            _key = null;
        }
    }

    public bool HasValidKeyInformation() => _key is not null;

    public ValidationResult VerifySignature(string signature, byte[] dataToVerify)
    {
        if (_key is null || string.IsNullOrEmpty(signature) || dataToVerify is null) return ValidationResult.Invalid;
        byte[] sig;
        try { sig = Convert.FromBase64String(signature); }
        catch (FormatException) { return ValidationResult.Invalid; }
        if (sig.Length != 64) return ValidationResult.Invalid;

        var verifier = new Ed25519Signer();
        verifier.Init(false, _key);
        verifier.BlockUpdate(dataToVerify, 0, dataToVerify.Length);
        return verifier.VerifySignature(sig) ? ValidationResult.Valid : ValidationResult.Invalid;
    }
}
