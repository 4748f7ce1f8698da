/*
 * Declares the beta access enums for denials, check-in failures and inactive reasons, plus the
 * seams for sending a check-in and for keeping the credential and a secret.
 */
namespace SelroTro.Domain.Beta;

public enum BetaAccessDenial
{
    NeedsCode,
    InvalidCode,
    Expired,
    Revoked,
}

public enum BetaCheckInFailure
{
    Network,
    MalformedResponse,
    UnexpectedStatus,
    InvalidRequest,
}

public enum BetaInactiveReason
{
    Checking,
    NeedsCode,
    InvalidCode,
    Expired,
    Revoked,
    ConnectionFailed,
    InvalidResponse,
    CredentialUnavailable,
}

/// <summary>
/// Takes the endpoint, the request body as raw bytes and a cancellation token, and completes with
/// the reply.
/// </summary>
public delegate Task<BetaTransportReply> BetaTransport(Uri endpoint, byte[] body, CancellationToken cancellationToken);

public interface IBetaCredentialStore
{
    string LoadOrCreateCredential();
}

public interface IBetaSecretStorage
{
    byte[]? Read();
    bool Add(byte[] data);
}
