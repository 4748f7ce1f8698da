using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// The host's privacy domain: a root-only identifier plus an account salt.
///
/// <para>The salt is this host's own unpredictable material. No build-global
/// value decides which host-side symbol an error carries or what verifier a
/// device secret maps to: an attacker who compiled their own client could
/// precompute those from a known corpus, which is exactly the distinguishing
/// channel the product must not have.</para>
/// </summary>
public sealed record HostInfo(string HostID, string AccountSalt)
{
    /// <summary>A brand-new host identity from the CSPRNG.</summary>
    public static HostInfo Fresh() =>
        new(ProtocolBytes.RandomIdentifier(), ProtocolBytes.Base64Url(ProtocolBytes.Random(32)));
}

/// <summary>
/// One paired phone device.
///
/// <para>A player can hold several devices against one account, so this is a
/// device with its own identity and its own verifier, never an account
/// credential.</para>
/// </summary>
public sealed record DeviceRecord(
    string DeviceID,
    string Name,
    string VerifierHex,
    DateTimeOffset PairedAt,
    ulong AuthorizationGeneration)
{
    /// <summary>Whether the presented device secret matches this device.</summary>
    public bool Verifies(ReadOnlySpan<byte> deviceSecret) =>
        ProtocolBytes.ConstantTimeEqual(
            System.Text.Encoding.ASCII.GetBytes(ProtocolBytes.Sha256Hex(deviceSecret)),
            System.Text.Encoding.ASCII.GetBytes(VerifierHex));

    /// <summary>The verifier hex a device secret is stored under.</summary>
    public static string VerifierFor(ReadOnlySpan<byte> deviceSecret) =>
        ProtocolBytes.Sha256Hex(deviceSecret);
}
