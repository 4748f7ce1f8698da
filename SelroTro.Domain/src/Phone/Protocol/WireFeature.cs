using System.Text;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// Optional, negotiated session capabilities. Neither side gates anything
/// on a received feature string: each acts on its own configuration, and
/// a feature reaches the wire only when both sides already act on that
/// configuration. Absent or unknown features are ignored, so fresh and
/// old peers and app-era skew all resolve to no optional behavior.
/// </summary>
public static class WireFeature
{
    /// <summary>
    /// The shared-preset metadata wire: the draft's authoritative presets
    /// mirror to the phone's chip picker, and each mirrored session may
    /// carry a paired computer's required preset identifier.
    /// </summary>
    public const string PresetSync = "presetSync.1";

    /// <summary>
    /// The computer's account access and capabilities ride the authenticated
    /// snapshot, and the phone's License screen manages its local account.
    /// </summary>
    public const string PaidAccess = "paidAccess.1";

    public const string HostAccess = "hostAccess.1";

    /// <summary>
    /// Heartbeat cadences bounded so a stalled peer is detected promptly
    /// during quiet throughput observation, not only on the next send.
    /// A peer that receives a snapshot immediately sends its observation
    /// at its next heartbeat, bounded by this limit in either direction.
    /// </summary>
    public const string QuietIdle = "quietIdle.1";
    public const int QuietIdleMaxHeartbeatMs = 30_000;

    public const int MaxCount = 16;
    public const int MaxLength = 32;

    public static bool IsValid(IReadOnlyList<string>? features)
    {
        // An absent list is valid and means no optional features.
        if (features is null)
        {
            return true;
        }

        if (features.Count > MaxCount)
        {
            return false;
        }

        foreach (string feature in features)
        {
            // Length is measured in UTF-8 bytes, and each byte must be printable ASCII from '!' to
            // '~', so spaces and any non-ASCII character are rejected.
            int length = Encoding.UTF8.GetByteCount(feature);
            if (length is < 1 or > MaxLength)
            {
                return false;
            }

            foreach (byte value in Encoding.UTF8.GetBytes(feature))
            {
                if (value is < (byte)'!' or > (byte)'~')
                {
                    return false;
                }
            }
        }

        return true;
    }
}
