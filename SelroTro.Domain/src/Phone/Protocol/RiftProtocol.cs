namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// The Phone Link protocol version and the constants that name the
/// protocol's wire limits.
/// </summary>
public static class RiftProtocol
{
    public const int Version = 2;

    /// <summary>
    /// A computer rejects a phone whose version does not match. Every
    /// refusal starts with the same sentence and may say who is behind,
    /// so clients compare up to the period.
    /// </summary>
    public const string MismatchRefusalPrefix = "Protocol version mismatch";
    public const string MismatchRefusal =
        $"{MismatchRefusalPrefix}. To connect, use iPhone and desktop apps that support the same connection protocol.";
    public const string MismatchRefusalPhoneOlder =
        $"{MismatchRefusalPrefix}. This iPhone has an older version of LorleNia than your computer. Update LorleNia on your iPhone, then connect again.";
    public const string MismatchRefusalComputerOlder =
        $"{MismatchRefusalPrefix}. Your computer has an older version of LorleNia than this iPhone. Update LorleNia on your computer, then connect again.";

    /// <summary>
    /// Payload limit in bytes, excluding the 4-byte length prefix.
    /// </summary>
    public const int MaxFrameBytes = 65536;
    public const string BonjourServiceType = "_riftdraft._tcp";
    public const string PairingScheme = "riftdraft";
    public const string PairingHost = "pair";
    public const int PairingSecretBytes = 32;
    public const int DeviceSecretBytes = 32;
    /// <summary>
    /// Pairing secrets stay usable for two minutes.
    /// </summary>
    public const int PairingLifetimeSeconds = 120;
    public const int IdentifierBytes = 16;

    /// <summary>
    /// The computer's refusal for a phone speaking phoneVersion,
    /// naming who is behind so the person knows what to update.
    /// </summary>
    public static string MismatchRefusalFor(long phoneVersion)
    {
        // Versions below ours mean the phone is behind, equal means a plain mismatch text, and
        // anything above means the computer is behind.
        return phoneVersion switch
        {
            < Version => MismatchRefusalPhoneOlder,
            Version => MismatchRefusal,
            _ => MismatchRefusalComputerOlder,
        };
    }

    /// <summary>
    /// The refusal a computer sends for a command, commandResult, ping, or
    /// pong whose protocol field is not this computer's: same diagnosis as
    /// the pairing refusal, deterministically either side of the computer's
    /// version. Clients key their automatic pairing revocation on the
    /// "Protocol version mismatch" prefix, so all of these share it.
    /// </summary>
    public static string CommandMismatchTextFor(long phoneVersion)
    {
        // These shorter texts still begin with the shared prefix, so prefix-keyed revocation on
        // the phone treats them like pairing refusals.
        return phoneVersion switch
        {
            < Version => "Protocol version mismatch; update LorleNia on your iPhone.",
            Version => MismatchRefusal,
            _ => "Protocol version mismatch; update LorleNia on your computer.",
        };
    }
}
