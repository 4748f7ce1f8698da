/*
 * Tests both layers of the phone protocol: FrameDecoder and FrameEncoder, which split a byte
 * stream into size-limited payloads, and WireCodec, which turns client and host messages to and
 * from JSON payloads. Most tests encode a message, decode it and compare the result, then feed a
 * malformed case and check the kind on the WireException or FrameException. The frame tests show
 * that the decoder keeps state across Append calls: partial input waits for more, and a failure
 * sticks.
 */
using System.Text;
using SelroTro.Domain.Phone.Protocol;
using Xunit;

namespace LorleNia.Tests;

public class PhoneProtocolTests
{
    [Fact]
    public void ClientMessageRoundTripsThroughFrameAndWireCodec()
    {
        // The identifier and the 32 random bytes are fresh on each run, so equality is checked on
        // new values every time.
        var hello = new ClientMessage.Hello(HelloRequest.Make(
            ProtocolBytes.RandomIdentifier(), ProtocolBytes.Base64Url(ProtocolBytes.Random(32)),
            new ProtocolList<string>(new[] { "hostAccess.1" })));

        var decoder = new FrameDecoder();
        // Splitting the frame at offset 3 means the two Append results together must hold exactly
        // one payload.
        var frame = WireCodec.Frame(hello);
        // Delivered in two chunks: the decoder reassembles one payload.
        var payloads = decoder.Append(frame.AsSpan(0, 3)).Concat(decoder.Append(frame.AsSpan(3))).ToList();

        var decoded = Assert.IsType<ClientMessage.Hello>(WireCodec.DecodeClientMessage(Assert.Single(payloads)));
        Assert.Equal(hello.Request, decoded.Request);
        // Goodbye must decode to the same singleton object, not to an equal copy.
        Assert.Same(ClientMessage.Goodbye.Instance,
            WireCodec.DecodeClientMessage(WireCodec.Encode(ClientMessage.Goodbye.Instance)));
    }

    [Fact]
    public void HostAccessRoundTripsAndAnInconsistentStateIsRejected()
    {
        var locked = HostAccessState.Locked(3, HostAccessReason.NotSubscribed);
        var decoded = Assert.IsType<HostMessage.HostAccess>(
            WireCodec.DecodeHostMessage(WireCodec.Encode(new HostMessage.HostAccess(locked))));
        Assert.Equal(HostAccessAvailability.Locked, decoded.State.State);
        Assert.Equal(HostAccessReason.NotSubscribed, decoded.State.Reason);

        // "available" with a reason is not a state the host can send.
        var bad = """{"type":"hostAccess","body":{"version":1,"revision":3,"state":"available","reason":"expired"}}""";
        // Decoding rejects the inconsistent pair with Undecodable rather than loading it.
        var error = Assert.Throws<WireException>(() => WireCodec.DecodeHostMessage(Encoding.UTF8.GetBytes(bad)));
        Assert.Equal(WireErrorKind.Undecodable, error.Kind);
    }

    [Fact]
    public void SnapshotDurationsOutsideTheWireLimitsAreRejected()
    {
        // WireLimits.MaxPollIntervalMs is passed as a value, so a value at the limit itself must
        // round trip unchanged.
        var snapshot = new DraftSnapshot(RiftProtocol.Version, "epoch", 1, SnapshotSource.Live, ClientStatus.NotInDraft,
            null, 0, WireLimits.MaxPollIntervalMs, null, ProtocolList<CapabilityStatus>.Empty, null, ProtocolList<UnresolvedEffect>.Empty);
        Assert.Equal(snapshot, Assert.IsType<HostMessage.Snapshot>(
            WireCodec.DecodeHostMessage(WireCodec.Encode(new HostMessage.Snapshot(snapshot)))).Value);

        // Each case is just out of range: a poll interval of -1, or an observation age one past
        // its maximum.
        foreach (var bad in new[] { snapshot with { PollIntervalMs = -1 }, snapshot with { ObservationAgeMs = WireLimits.MaxObservationAgeMs + 1 } })
        {
            var error = Assert.Throws<WireException>(() => WireCodec.DecodeHostMessage(WireCodec.Encode(new HostMessage.Snapshot(bad))));
            Assert.Equal(WireErrorKind.Undecodable, error.Kind);
        }
    }

    [Fact]
    public void UnknownMessageTypeIsRejected()
    {
        var error = Assert.Throws<WireException>(() =>
            WireCodec.DecodeClientMessage(Encoding.UTF8.GetBytes("""{"type":"launchMissiles","body":{}}""")));
        Assert.Equal(WireErrorKind.UnknownMessageType, error.Kind);
    }

    [Fact]
    public void OversizedFrameIsRejectedAndTheStreamStaysFailed()
    {
        var decoder = new FrameDecoder(limit: 16);
        // The encoder's limit of 1024 lets 17 bytes through, so only the decoder's limit of 16
        // refuses the frame.
        var frame = FrameEncoder.Encode(new byte[17], limit: 1024);

        var error = Assert.Throws<FrameException>(() => decoder.Append(frame));
        Assert.Equal(FrameErrorKind.FrameTooLarge, error.Kind);
        Assert.True(decoder.IsFailed);
        // Once the decoder has failed, even a valid 1-byte frame throws.
        Assert.Throws<FrameException>(() => decoder.Append(FrameEncoder.Encode(new byte[1])));
        Assert.Throws<FrameException>(() => FrameEncoder.Encode(new byte[17], limit: 16));
    }
}
