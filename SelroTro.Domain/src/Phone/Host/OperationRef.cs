/*
 * Identifies one command by device, epoch and command ID, all strings.
 */
namespace SelroTro.Domain.Phone.Host;

public sealed record OperationRef(
    string DeviceID,
    string Epoch,
    string CommandID);
