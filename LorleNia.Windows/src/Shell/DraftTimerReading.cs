using SelroTro.Domain.Localization;

namespace LorleNia.Windows.Shell;

/// <summary>
/// What the champ-select readout shows for its timer card: the kind of reading and its
/// seconds, with the displayed text and the accessible caption derived from them.
/// </summary>
public readonly record struct DraftTimerReading(DraftTimerKind Kind, int Seconds = 0)
{
    public static DraftTimerReading Unknown => new(DraftTimerKind.Unknown, 0);

    /// <summary>
    /// Expired always shows 0, whatever Seconds holds. Unknown shows a dash.
    /// </summary>
    public string Text => Kind switch
    {
        DraftTimerKind.Running => Seconds.ToString(RiftLocalization.Context.FormatterCulture),
        DraftTimerKind.Expired => 0.ToString(RiftLocalization.Context.FormatterCulture),
        DraftTimerKind.Infinite => "∞",
        _ => "—",
    };

    public string Caption => Kind switch
    {
        DraftTimerKind.Running => RiftLocalization.T("seconds left"),
        DraftTimerKind.Expired => RiftLocalization.T("time expired"),
        DraftTimerKind.Infinite => RiftLocalization.T("no time limit"),
        _ => RiftLocalization.T("timer unavailable"),
    };

    /// <summary>
    /// Only Running and Expired carry a meaningful number. Infinite and Unknown do not.
    /// </summary>
    public bool HasValue => Kind is DraftTimerKind.Running or DraftTimerKind.Expired;
}
