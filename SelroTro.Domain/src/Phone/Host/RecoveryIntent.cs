/*
 * Records an intended effect with its command, target resource, status, creation time and optional
 * note.
 */
namespace SelroTro.Domain.Phone.Host;

public sealed record RecoveryIntent(
    string Id,
    ResourceKey Resource,
    OperationRef Operation,
    IntendedEffect Effect,
    RecoveryIntentStatus Status,
    DateTimeOffset CreatedAt,
    string? Note = null);
