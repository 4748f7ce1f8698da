namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// Host-owned display names for draft queues the desktop client can author.
/// Any other queue id gets a generic label.
/// </summary>
public static class QueueLabels
{
    /// <summary>
    /// Only queues 400, 420 and 440 get names; any other id, including zero or a negative one,
    /// yields text like "Queue 450".
    /// </summary>
    public static string Label(int queueID) =>
        queueID switch
        {
            400 => "Normal Draft",
            420 => "Ranked Solo/Duo",
            440 => "Ranked Flex",
            _ => $"Queue {queueID}"
        };
}
