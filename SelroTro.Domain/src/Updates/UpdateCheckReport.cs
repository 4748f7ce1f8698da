/*
 * Result of an update check; Version stays null unless one is given.
 */
namespace SelroTro.Domain.Updates;

public sealed record UpdateCheckReport(
        UpdateCheckStatus Status,
        string Message,
        string? Version = null);
