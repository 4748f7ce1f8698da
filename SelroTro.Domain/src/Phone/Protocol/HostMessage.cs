/*
 * Defines a closed family of message records in which each nested case wraps a single payload
 * value, so a consumer can switch on the concrete type.
 */
using SelroTro.Domain.Phone;

namespace SelroTro.Domain.Phone.Protocol;

public abstract record HostMessage
{
    /// <summary>
    /// The private constructor means only records nested here can derive from HostMessage, so these
    /// ten cases are the whole set.
    /// </summary>
    private HostMessage()
    {
    }

    public sealed record PairResultMessage(PairResult Result) : HostMessage;

    public sealed record HelloResultMessage(HelloResult Result) : HostMessage;

    public sealed record Snapshot(DraftSnapshot Value) : HostMessage;

    public sealed record CommandResultMessage(CommandResult Result) : HostMessage;

    public sealed record Pong(Ping Ping) : HostMessage;

    public sealed record Candidates(PreparationCandidates Value) : HostMessage;

    public sealed record ClosingMessage(Closing Closing) : HostMessage;

    public sealed record PresetLibrary(PresetLibraryFrame Frame) : HostMessage;

    public sealed record PaidAccess(PaidAccessState State) : HostMessage;

    public sealed record HostAccess(HostAccessState State) : HostMessage;
}
