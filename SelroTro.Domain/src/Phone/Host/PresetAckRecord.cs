/*
 * Records one device's acknowledgement of a preset library revision and digest.
 */
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public sealed record PresetAckRecord(
    string DeviceID,
    System.Guid LibraryID,
    long Revision,
    string Digest,
    System.DateTimeOffset AckedAt)
{
    /// <summary>
    /// Builds a new PresetSyncTriple from the stored fields on every read.
    /// </summary>
    public PresetSyncTriple Triple =>
        new(LibraryID, Revision, Digest);
}
