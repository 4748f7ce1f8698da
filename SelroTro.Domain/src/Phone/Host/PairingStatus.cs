/*
 * Holds a pairing ID, its payload, and its expiry and remaining time in milliseconds.
 */
namespace SelroTro.Domain.Phone.Host;

public sealed record PairingStatus(
    string PairingID,
    string Payload,
    long ExpiresAtMs,
    long RemainingMs
);
