namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// Every message the phone sends to the host: the phone-to-host twin of <see cref="HostMessage"/>.
/// The private constructor closes the hierarchy, so a switch over these cases covers every message.
/// </summary>
public abstract record ClientMessage
{
    private ClientMessage()
    {
    }

    public sealed record Hello(HelloRequest Request) : ClientMessage;

    public sealed record Pair(PairRequest Request) : ClientMessage;

    /// <summary>Carries no payload; the one instance stands for every request.</summary>
    public sealed record RequestSnapshot : ClientMessage
    {
        public static RequestSnapshot Instance { get; } = new();
    }

    public sealed record Command(CommandEnvelope Envelope) : ClientMessage;

    public sealed record RequestCandidates(CandidateRequest Request) : ClientMessage;

    public sealed record PingMessage(Ping Ping) : ClientMessage;

    /// <summary>Carries no payload; the one instance stands for every goodbye.</summary>
    public sealed record Goodbye : ClientMessage
    {
        public static Goodbye Instance { get; } = new();
    }

    public sealed record PresetAck(PresetAckFrame Frame) : ClientMessage;
}
