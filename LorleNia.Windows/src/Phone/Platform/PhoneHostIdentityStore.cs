/*
 * Keeps one durable self-signed ECDSA P-256 TLS server identity: the private key lives in a named,
 * non-exportable CNG key, and the certificate DER, key name and SHA-256 pin sit in one JSON record
 * in the private store. Each public method takes the instance lock and reads the record through
 * ReadRecord and Parse before acting. LoadReady checks a ready record against both the pin and the
 * live key before building the identity. Provision writes a pending record, creates the key and
 * certificate, then writes the ready record. Key deletion always goes through IsOwnedKeyName, so
 * only names of this variant's generated shape are ever opened for deletion.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorleNia.Windows.Phone.Platform;

/// <summary>
/// The phone host's durable self-signed TLS identity. It is generated once,
/// stored in the private store, and then always used as
/// <c>SslStreamCertificateContext.Create(certificate, null, true)</c>.
/// </summary>
/// <remarks>
/// The private key is a named, non-exportable CNG software-KSP ECDSA P-256 key
/// (<see cref="CngKeyCreationOptions.None"/> + <see cref="CngExportPolicies.None"/>). The certificate DER
/// and key name live in one versioned JSON record. A two-phase <c>pending</c> -> <c>ready</c>
/// record makes crash recovery deterministic: a pending key with no ready successor is
/// deleted and regenerated, a missing key is reported as <c>KeyMissing</c>, a mismatched key
/// as <c>Corrupt</c>, and the pin is SHA-256 over the exact certificate bytes. Loaded material
/// not handed to the returned identity is disposed in <c>finally</c>.
/// </remarks>
public sealed partial class PhoneHostIdentityStore
{
    /// <summary>The single control-plane record holding the certificate and key name.</summary>
    public const string RecordName = "host-identity";

    /// <summary>
    /// Parse requires this exact schema string and version; any other value makes the record
    /// Corrupt rather than migrated.
    /// </summary>
    private const string Schema = "rift.windows.phone.host-identity";
    private const int SchemaVersion = 1;
    /// <summary>
    /// Passed to store.Read; a larger record comes back as TooLarge, which ReadRecord maps to
    /// Corrupt.
    /// </summary>
    private const int MaxRecordBytes = 16 * 1024;
    private const string StatePending = "pending";
    private const string StateReady = "ready";
    private const string CommonName = "CN=LorleNia Windows Host";
    private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";
    private const string NistP256Oid = "1.2.840.10045.3.1.7";
    /// <summary>
    /// The certificate's start date is backdated one day, so its total span is 826 days from start
    /// to expiry.
    /// </summary>
    private const int ValidityDays = 825;

    /// <summary>
    /// The same provider is used for every Create, Exists, Open and Delete, so a key name resolves
    /// only within this provider.
    /// </summary>
    private static readonly CngProvider KeyProvider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    private readonly PhonePrivateStore store;
    private readonly string variant;
    /// <summary>
    /// Serializes Load, LoadOrProvision and ResetOwnedIdentity on this instance so their
    /// record-and-key read/modify/write sequences never interleave.
    /// </summary>
    private readonly object gate = new();

    public PhoneHostIdentityStore(PhonePrivateStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
        // Prefix of every key name this store generates and the basis of the ownership check.
        variant = store.Options.Variant;
    }

    /// <summary>Loads the ready identity, or reports the exact absence.</summary>
    public PhoneHostIdentityResult Load()
    {
        lock (gate)
        {
            var (status, record) = ReadRecord();
            if (status != PhoneHostIdentityStatus.Ok)
            {
                return new PhoneHostIdentityResult(status, null);
            }
            // A pending record is reported as NotProvisioned here; only LoadOrProvision cleans it
            // up.
            return record!.State == StateReady
                ? LoadReady(record)
                : new PhoneHostIdentityResult(PhoneHostIdentityStatus.NotProvisioned, null);
        }
    }

    /// <summary>
    /// Loads the ready identity or generates a new P-256 ECDSA identity and self-signed
    /// certificate. A pending record is a crash-recovery state; any key it names is deleted
    /// and replaced under a fresh key name.
    /// </summary>
    public PhoneHostIdentityResult LoadOrProvision()
    {
        lock (gate)
        {
            var (status, record) = ReadRecord();
            // A ready record is never reprovisioned, even if LoadReady then reports KeyMissing or
            // Corrupt.
            if (status == PhoneHostIdentityStatus.Ok && record!.State == StateReady)
            {
                return LoadReady(record);
            }
            // Corrupt and StoreUnavailable stop here without touching any key; only an absent
            // record or a pending one goes on to provisioning.
            if (status != PhoneHostIdentityStatus.Ok && status != PhoneHostIdentityStatus.NotProvisioned)
            {
                return new PhoneHostIdentityResult(status, null);
            }
            // A non-null record at this point is a pending one, so its key is deleted before a new
            // key is created under a fresh name.
            if (record is not null && !TryDeleteKey(record.KeyName))
            {
                return new PhoneHostIdentityResult(PhoneHostIdentityStatus.ProvisionFailed, null);
            }
            return Provision();
        }
    }

    /// <summary>
    /// Deletes only the control-plane key this store owns, then deletes its record. Unknown
    /// keys are never enumerated or deleted.
    /// </summary>
    public PhoneHostIdentityStatus ResetOwnedIdentity()
    {
        lock (gate)
        {
            var (status, record) = ReadRecord();
            if (status == PhoneHostIdentityStatus.StoreUnavailable)
            {
                return status;
            }
            // A Corrupt read yields a null record, so reset then deletes only the record and
            // leaves any key it may have named.
            if (record is not null && !TryDeleteKey(record.KeyName))
            {
                return PhoneHostIdentityStatus.StoreUnavailable;
            }
            return store.Delete(RecordName) == PhoneStoreStatus.Ok
                ? PhoneHostIdentityStatus.NotProvisioned
                : PhoneHostIdentityStatus.StoreUnavailable;
        }
    }

    private PhoneHostIdentityResult Provision()
    {
        // The key name suffix is 43 chars after the variant prefix and matches KeySuffixPattern().
        var keyName = variant + ".PhoneHost." + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        // The pending record is persisted before the key exists, so a crash after CngKey.Create
        // still leaves the key name on record for LoadOrProvision to delete.
        var pending = new HostRecord(StatePending, keyName, null, null);
        if (store.Write(RecordName, Serialize(pending)) != PhoneStoreStatus.Ok)
        {
            return new PhoneHostIdentityResult(PhoneHostIdentityStatus.StoreUnavailable, null);
        }

        byte[] certificateDer;
        string pin;
        try
        {
            using var key = CngKey.Create(
                CngAlgorithm.ECDsaP256,
                keyName,
                new CngKeyCreationParameters
                {
                    Provider = KeyProvider,
                    KeyCreationOptions = CngKeyCreationOptions.None,
                    ExportPolicy = CngExportPolicies.None,
                });
            using var ecdsa = new ECDsaCng(key);
            var request = new CertificateRequest(
                CommonName,
                ecdsa,
                HashAlgorithmName.SHA256);
            // Key usage is restricted to digital signature (critical), and the enhanced key usage
            // lists only TLS server authentication.
            request.CertificateExtensions.Add(
                new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
            request.CertificateExtensions.Add(
                new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(ServerAuthOid) }, critical: false));
            var now = DateTimeOffset.UtcNow;
            using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(ValidityDays));
            // Only the DER bytes are kept; the certificate object and the ECDsa wrapper are
            // disposed, while the named key persists in the provider.
            certificateDer = certificate.RawData;
        }
        catch (Exception ex) when (
            ex is CryptographicException or PlatformNotSupportedException)
        {
            // Best-effort cleanup whose results are ignored; the caller sees ProvisionFailed
            // either way.
            TryDeleteKey(keyName);
            store.Delete(RecordName);
            return new PhoneHostIdentityResult(PhoneHostIdentityStatus.ProvisionFailed, null);
        }
        pin = Pin(certificateDer);
        var ready = new HostRecord(StateReady, keyName, certificateDer, pin);
        // On failure the store holds whatever the failed write left; if that is still the pending
        // record, the next LoadOrProvision deletes this key and starts over.
        if (store.Write(RecordName, Serialize(ready)) != PhoneStoreStatus.Ok)
        {
            return new PhoneHostIdentityResult(PhoneHostIdentityStatus.StoreUnavailable, null);
        }
        // The freshly written record goes through the same full verification as one loaded from
        // disk.
        return LoadReady(ready);
    }

    /// <summary>
    /// Verifies in order pin, certificate parse, P-256 public key, key existence, then key match;
    /// each failure maps to Corrupt or KeyMissing, and success hands the certificate and key to
    /// PhoneHostIdentity.
    /// </summary>
    private PhoneHostIdentityResult LoadReady(HostRecord record)
    {
        // Anything not handed to the returned identity is disposed in the finally block.
        X509Certificate2? parsedCertificate = null;
#pragma warning disable CA1416
        ECDsaCng? ecdsa = null;
#pragma warning restore CA1416
        X509Certificate2? certificateWithKey = null;
        try
        {
            // Parse and Provision only produce ready records with non-null DER and a pin, so the
            // null-forgiving access holds for every caller.
            var certificateDer = record.CertificateDer!;
            // The pin is recomputed from the stored bytes; the ordinal compare means a stored pin
            // must be lowercase hex exactly as Pin produces it.
            if (!string.Equals(Pin(certificateDer), record.PinSha256, StringComparison.Ordinal))
            {
                return new PhoneHostIdentityResult(PhoneHostIdentityStatus.Corrupt, null);
            }
            try
            {
                parsedCertificate = X509CertificateLoader.LoadCertificate(certificateDer);
            }
            catch (CryptographicException)
            {
                return new PhoneHostIdentityResult(PhoneHostIdentityStatus.Corrupt, null);
            }

            byte[] certificateQ;
#pragma warning disable CA1416
            using (var certificateKey = parsedCertificate.GetECDsaPublicKey())
#pragma warning restore CA1416
            {
                // Only public parameters are exported; a non-ECDSA or non-P-256 certificate is
                // Corrupt.
                if (certificateKey is null || !IsP256(certificateKey.ExportParameters(false), out certificateQ))
                {
                    return new PhoneHostIdentityResult(PhoneHostIdentityStatus.Corrupt, null);
                }
                // Checking existence first lets an absent key report KeyMissing instead of falling
                // into the general exception path.
                if (!CngKey.Exists(record.KeyName, KeyProvider, CngKeyOpenOptions.None))
                {
                    return new PhoneHostIdentityResult(PhoneHostIdentityStatus.KeyMissing, null);
                }
                using (var key = CngKey.Open(record.KeyName, KeyProvider, CngKeyOpenOptions.None))
                {
                    ecdsa = new ECDsaCng(key);
                }
#pragma warning disable CA1416
                var keyQ = ecdsa.ExportParameters(false);
#pragma warning restore CA1416
                // The 64-byte X||Y points must match; a key that exists but differs from the
                // certificate's is Corrupt, not KeyMissing.
                if (!IsP256(keyQ, out var ownerQ)
                    || !CryptographicOperations.FixedTimeEquals(certificateQ, ownerQ))
                {
                    return new PhoneHostIdentityResult(PhoneHostIdentityStatus.Corrupt, null);
                }
            }

#pragma warning disable CA1416
            // Returns a new certificate object; parsedCertificate itself is still disposed in the
            // finally block.
            certificateWithKey = parsedCertificate.CopyWithPrivateKey(ecdsa);
#pragma warning restore CA1416
            // The third argument is offline: chain building for the context does not fetch
            // anything over the network.
            var certificateContext = SslStreamCertificateContext.Create(certificateWithKey, null, true);
            var identity = new PhoneHostIdentity(certificateWithKey, ecdsa, certificateContext, record.PinSha256, record.KeyName);
            // Nulling these transfers ownership to the identity so the finally block does not
            // dispose them.
            certificateWithKey = null;
            ecdsa = null;
            return new PhoneHostIdentityResult(PhoneHostIdentityStatus.Ok, identity);
        }
        catch (CryptographicException)
        {
            return new PhoneHostIdentityResult(PhoneHostIdentityStatus.KeyMissing, null);
        }
        finally
        {
            parsedCertificate?.Dispose();
            certificateWithKey?.Dispose();
            ecdsa?.Dispose();
        }
    }

    /// <summary>
    /// True when the exported key is on the P-256 curve and its <c>Q.X</c> and <c>Q.Y</c> are
    /// each exactly 32 bytes; the combined <c>X || Y</c> point is returned for fixed-time
    /// comparison.
    /// </summary>
    private static bool IsP256(ECParameters parameters, out byte[] q)
    {
        // The out value is empty whenever the method returns false.
        q = [];
        var oid = parameters.Curve.Oid?.Value;
        // The curve matches by OID value or by either friendly name, compared case-insensitively.
        var curveOk = oid == NistP256Oid
            || string.Equals(parameters.Curve.Oid?.FriendlyName, "nistP256", StringComparison.OrdinalIgnoreCase)
            || string.Equals(parameters.Curve.Oid?.FriendlyName, "ECDSA_P256", StringComparison.OrdinalIgnoreCase);
        var parts = parameters.Q;
        var x = parts.X;
        var y = parts.Y;
        if (!curveOk || x is null || y is null || x.Length != 32 || y.Length != 32)
        {
            return false;
        }
        // Concatenates the two 32-byte coordinates into one 64-byte array.
        q = [.. x, .. y];
        return true;
    }

    /// <summary>
    /// Yields 64 lowercase hex characters, which is the length Parse requires of a stored pin.
    /// </summary>
    private static string Pin(byte[] der) => Convert.ToHexStringLower(SHA256.HashData(der));

    /// <summary>
    /// Returns true when the key is already absent, so repeated deletes of the same name succeed.
    /// </summary>
    private bool TryDeleteKey(string keyName)
    {
        // Delete is permitted only for a key name of the exact shape this variant generates.
        if (!IsOwnedKeyName(keyName))
        {
            return false;
        }
        try
        {
            if (!CngKey.Exists(keyName, KeyProvider, CngKeyOpenOptions.None))
            {
                return true;
            }
            using var key = CngKey.Open(keyName, KeyProvider, CngKeyOpenOptions.None);
            key.Delete();
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The length check runs first; for a 3-character variant only 46-character names can pass.
    /// </summary>
    private bool IsOwnedKeyName(string keyName) =>
        keyName.Length == variant.Length + KeySuffixLength
        && keyName.StartsWith(variant, StringComparison.Ordinal)
        && KeySuffixPattern().IsMatch(keyName.AsSpan(variant.Length));

    private const int KeySuffixLength = 43;

    /// <summary>
    /// Anchored and lowercase-only, matching Convert.ToHexStringLower output; uppercase hex names
    /// are not treated as owned.
    /// </summary>
    [GeneratedRegex("^\\.PhoneHost\\.[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex KeySuffixPattern();

    private (PhoneHostIdentityStatus Status, HostRecord? Record) ReadRecord()
    {
        // Missing maps to NotProvisioned, Corrupt or TooLarge to Corrupt, an unparseable body to
        // Corrupt, and any other store status to StoreUnavailable.
        var read = store.Read(RecordName, MaxRecordBytes);
        return read.Status switch
        {
            PhoneStoreStatus.Missing => (PhoneHostIdentityStatus.NotProvisioned, null),
            PhoneStoreStatus.Corrupt or PhoneStoreStatus.TooLarge => (PhoneHostIdentityStatus.Corrupt, null),
            PhoneStoreStatus.Ok => Parse(read.Data!) is { } record
                ? (PhoneHostIdentityStatus.Ok, record)
                : (PhoneHostIdentityStatus.Corrupt, null),
            _ => (PhoneHostIdentityStatus.StoreUnavailable, null),
        };
    }

    private HostRecord? Parse(byte[] utf8)
    {
        try
        {
            // The record is a flat object, so a depth limit of 4 rejects deeply nested input
            // early.
            using var document = JsonDocument.Parse(utf8, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema) || schema.GetString() != Schema
                || !root.TryGetProperty("version", out var version) || !version.TryGetInt32(out var versionValue)
                || versionValue != SchemaVersion
                || !root.TryGetProperty("state", out var stateElement)
                || !root.TryGetProperty("keyName", out var keyElement))
            {
                return null;
            }
            var state = stateElement.GetString();
            var keyName = keyElement.GetString();
            // Ownership is rechecked on read, so a record naming a key of any other shape is
            // Corrupt and its key is never opened or deleted.
            if (keyName is null || !IsOwnedKeyName(keyName))
            {
                return null;
            }
            if (state == StatePending)
            {
                // A pending record ignores any certificate or pin fields that may be present.
                return new HostRecord(StatePending, keyName, null, null);
            }
            // Here the pin is only length-checked; its value is verified against the certificate
            // bytes in LoadReady. Any other state or missing field falls through to null, which
            // becomes Corrupt.
            if (state == StateReady
                && root.TryGetProperty("certificateDer", out var derElement)
                && derElement.TryGetBytesFromBase64(out var der)
                && der.Length > 0
                && root.TryGetProperty("pinSha256", out var pinElement)
                && pinElement.GetString() is { Length: 64 } pin)
            {
                return new HostRecord(StateReady, keyName, der, pin);
            }
            return null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fields are written in a fixed order; certificateDer and pinSha256 appear only when DER is
    /// present, which is only for ready records.
    /// </summary>
    private static byte[] Serialize(HostRecord record)
    {
        var writer = new ArrayBufferWriter<byte>(1024);
        using var json = new Utf8JsonWriter(writer);
        json.WriteStartObject();
        json.WriteString("schema", Schema);
        json.WriteNumber("version", SchemaVersion);
        json.WriteString("state", record.State);
        json.WriteString("keyName", record.KeyName);
        if (record.CertificateDer is not null)
        {
            json.WriteBase64String("certificateDer", record.CertificateDer);
            json.WriteString("pinSha256", record.PinSha256);
        }
        json.WriteEndObject();
        // The writer must be flushed before WrittenSpan holds the complete JSON.
        json.Flush();
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Pending records carry null DER and pin; ready records carry both.
    /// </summary>
    private sealed record HostRecord(string State, string KeyName, byte[]? CertificateDer, string? PinSha256);
}
