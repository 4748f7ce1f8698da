namespace LorleNia.Windows.Phone.UI;

/// <summary>One paired device as shown in the device list: its identity, when
/// it was paired, whether it is connected or awaiting removal, and the most
/// recent sync outcome (label, tone and detail) when <see cref="HasSync"/> is
/// set. <see cref="StatusTone"/> uses the tone names <c>ok</c>, <c>warn</c>
/// and <c>off</c>.</summary>
public sealed record PhoneDeviceRow(
    string Id,
    string Name,
    string PairedAtText,
    bool Connected,
    bool RemovalPending,
    string DetailText,
    bool HasSync,
    string SyncLabel,
    string SyncTone,
    string SyncDetail,
    bool CanRetrySync)
{
    /// <summary>Connected / Offline, or Blocked for a device whose removal is
    /// still pending.</summary>
    public string StatusText => RemovalPending
        ? "Blocked"
        : (Connected ? "Connected" : "Offline");

    /// <summary>
    /// Pending removal outranks the connection state, so a connected device being removed still
    /// shows warn.
    /// </summary>
    public string StatusTone => RemovalPending
        ? "warn"
        : (Connected ? "ok" : "off");

    /// <summary>
    /// Always null; no last-contact text is ever produced.
    /// </summary>
    public string? LastContactText => null;
    /// <summary>
    /// The label changes to a retry once a removal is pending.
    /// </summary>
    public string RemoveButtonText => RemovalPending ? "Retry Remove…" : "Remove…";
}
