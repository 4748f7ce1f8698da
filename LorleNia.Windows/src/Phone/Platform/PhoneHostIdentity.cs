/*
 * Holds a TLS server identity, made of a certificate, its ECDSA key, an SslStream certificate
 * context, a SHA-256 pin in hex and a key name. A result record pairs a request status with that
 * identity.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace LorleNia.Windows.Phone.Platform;

/// <summary>The status of a TLS identity request and, when it succeeded, the identity.</summary>
public readonly record struct PhoneHostIdentityResult(
    PhoneHostIdentityStatus Status,
    PhoneHostIdentity? Identity)
{
    /// <summary>
    /// A result marked Ok but carrying no identity still counts as not ok.
    /// </summary>
    public bool IsOk => Status == PhoneHostIdentityStatus.Ok && Identity is not null;
}

/// <summary>A TLS identity and its SHA-256 pin.</summary>
public sealed class PhoneHostIdentity : IDisposable
{
    private readonly ECDsa key;

    internal PhoneHostIdentity(
        X509Certificate2 certificate,
        ECDsa key,
        SslStreamCertificateContext context,
        string pinSha256Hex,
        string keyName)
    {
        Certificate = certificate;
        this.key = key;
        CertificateContext = context;
        PinSha256Hex = pinSha256Hex;
        KeyName = keyName;
    }

    public X509Certificate2 Certificate { get; }
    public SslStreamCertificateContext CertificateContext { get; }
    public string PinSha256Hex { get; }
    public string KeyName { get; }

    /// <summary>
    /// Releases the certificate and the key, which the instance owns once it is constructed.
    /// </summary>
    public void Dispose()
    {
        Certificate.Dispose();
        key.Dispose();
    }
}
