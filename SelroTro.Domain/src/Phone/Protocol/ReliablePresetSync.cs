using System.Text;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>Typed, bounded authenticated outcome of a protected preset envelope.</summary>
public abstract record PresetEnvelopeInspection
{
    /// <summary>
    /// A private constructor closes the hierarchy, so the three nested records are the only
    /// possible outcomes and callers can match on them exhaustively.
    /// </summary>
    private PresetEnvelopeInspection() { }

    /// <summary>A valid announcement or bounded synthesized resend.</summary>
    public sealed record Snapshot(PresetLibrarySnapshot Value) : PresetEnvelopeInspection;
    /// <summary>A valid typed negative ACK.</summary>
    public sealed record Invalid(PresetSyncError Error) : PresetEnvelopeInspection;
    /// <summary>A valid frame with a future type inside the v1 size bound.</summary>
    public sealed record OtherType(string Type) : PresetEnvelopeInspection;
}

/// <summary>
/// Typed inner body of a link-encrypted preset library announcement.
/// </summary>
public sealed record PresetLibraryFrame
{
    /// <param name="snapshot">Bounded immutable exact triple and UTF-8 library body.</param>
    public PresetLibraryFrame(PresetLibrarySnapshot snapshot)
    {
        Header = snapshot.Triple;
        Snapshot = snapshot;
    }

    /// <summary>
    /// This error path leaves Snapshot unset, so readers must check Error before using Snapshot.
    /// </summary>
    internal PresetLibraryFrame(PresetSyncTriple header, PresetSyncError error)
    {
        Header = header;
        Error = error;
    }

    /// <summary>
    /// Unlike the public constructor, this one lets the header differ from the snapshot's own
    /// triple.
    /// </summary>
    internal PresetLibraryFrame(PresetSyncTriple header, PresetLibrarySnapshot snapshot)
    {
        Header = header;
        Snapshot = snapshot;
    }

    /// <summary>Revision, computer, and UTF-8 body digest that identify the announced library.</summary>
    public PresetSyncTriple Header { get; }

    /// <summary>Immutable bounded UTF-8 catalog body.</summary>
    public PresetLibrarySnapshot Snapshot { get; }

    /// <summary>A typed negative response to a fully authenticated malformed snapshot.</summary>
    public PresetSyncError? Error { get; }
}

/// <summary>Typed, bounded positive or negative receipt for one library triple.</summary>
public sealed record PresetLibraryAck
{
    /// <summary>Maximum code-only ACK detail, in textual grapheme clusters.</summary>
    public const int MaxDetailLength = 200;

    /// <param name="triple">Library triple being acknowledged.</param>
    /// <param name="result">Stable typed result.</param>
    /// <param name="detail">Optional code-only detail, bounded to 200 grapheme clusters.</param>
    public PresetLibraryAck(
        PresetSyncTriple triple,
        PresetAckResult result,
        string? detail = null)
    {
        Triple = triple;
        Result = result;
        // A null detail stays null rather than becoming an empty string, so absence of detail
        // stays distinct from detail that sanitized down to nothing.
        Detail = detail is null ? null : BoundedDetail(detail);
    }

    /// <summary>Exact announcement triple acknowledged.</summary>
    public PresetSyncTriple Triple { get; }

    /// <summary>Stable positive or negative outcome.</summary>
    public PresetAckResult Result { get; }

    /// <summary>Optional bounded, line-safe diagnostic text.</summary>
    public string? Detail { get; }

    /// <summary>
    /// Deterministically strip controls and newlines from detail, then take the
    /// first <see cref="MaxDetailLength"/> textual grapheme clusters.
    /// </summary>
    /// <param name="text">Code-only diagnostic text to sanitize.</param>
    /// <returns>A line-safe prefix of at most <see cref="MaxDetailLength"/> grapheme clusters.</returns>
    /// <remarks>
    /// Unpaired surrogates cannot be serialized as canonical UTF-8 and are
    /// therefore omitted from any sanitized detail.
    /// </remarks>
    public static string BoundedDetail(string text)
    {
        var safe = new StringBuilder(text.Length);
        // Enumerating runes rather than chars means an unpaired surrogate never becomes a valid
        // scalar to append, so it is left out of the sanitized text.
        foreach (var scalar in text.EnumerateRunes())
        {
            if (!ProtocolText.IsControl(scalar) && !ProtocolText.IsNewline(scalar)) safe.Append(scalar.ToString());
        }
        // The grapheme cut happens after stripping, so removed controls never use up the
        // 200-cluster budget, and a combining sequence is never split at the boundary.
        return ProtocolText.PrefixGraphemes(safe.ToString(), MaxDetailLength);
    }
}

/// <summary>
/// Typed inner body of the authenticated per-triple positive or negative receipt.
/// </summary>
public sealed record PresetAckFrame
{
    /// <param name="ack">Typed ACK containing the acknowledged triple.</param>
    public PresetAckFrame(PresetLibraryAck ack)
    {
        // The header is taken from the ACK itself, so the frame and its receipt always name the
        // same triple.
        Header = ack.Triple;
        Ack = ack;
    }

    /// <summary>
    /// This path leaves Ack unset, so a frame carrying an Invalid sentinel has no typed receipt to
    /// read.
    /// </summary>
    internal PresetAckFrame(PresetSyncTriple header, string invalid)
    {
        Header = header;
        Invalid = invalid;
    }

    /// <summary>Triple copied from the typed ACK body.</summary>
    public PresetSyncTriple Header { get; }

    /// <summary>Typed positive or negative receipt.</summary>
    public PresetLibraryAck Ack { get; }

    /// <summary>Authenticated malformed-ACK sentinel produced by acceptors.</summary>
    public string? Invalid { get; }
}
