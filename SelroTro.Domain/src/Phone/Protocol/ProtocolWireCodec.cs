/*
 * Converts client and host protocol messages to and from tagged JSON byte payloads. Encoding wraps
 * each message's JSON in an object with a "type" string and a "body", except the preset library
 * messages, which PresetSyncCodec encodes itself. Decoding parses the bytes, reads the "type" tag
 * and hands the "body" to the matching FromJson reader through Body, which turns reader failures
 * into WireException. The preset tags are the exception: they pass the whole raw payload to
 * PresetSyncCodec. Frame encodes a message and then wraps it with FrameEncoder under
 * RiftProtocol.MaxFrameBytes.
 */
namespace SelroTro.Domain.Phone.Protocol;

/// <summary>Raised when a wire message cannot be encoded or decoded.</summary>
public sealed class WireException : Exception
{
    /// <summary>The failure kind.</summary>
    public WireErrorKind Kind { get; }
    /// <summary>Implementation detail.</summary>
    public string Detail { get; }

    /// <summary>
    /// The base message joins both parts, so kind UnknownMessageType with detail "x" reads
    /// "UnknownMessageType: x".
    /// </summary>
    public WireException(WireErrorKind kind, string detail)
        : base($"{kind}: {detail}")
    {
        Kind = kind;
        Detail = detail;
    }
}

/// <summary>Deterministically framed encodings and strict decodings.</summary>
public static class WireCodec
{
    /// <summary>
    /// RequestSnapshot and Goodbye get an empty object body because EmptyBody rejects any body that
    /// is not an object. A PresetAck whose Ack is null raises WireException Undecodable instead of
    /// being encoded. A subtype not listed raises ArgumentOutOfRangeException.
    /// </summary>
    public static byte[] Encode(ClientMessage message) => message switch
    {
        ClientMessage.Hello f => Tagged("hello", f.Request.ToJson()),
        ClientMessage.Pair f => Tagged("pair", f.Request.ToJson()),
        ClientMessage.RequestSnapshot _ => Tagged("requestSnapshot", new JObject()),
        ClientMessage.Command f => Tagged("command", f.Envelope.ToJson()),
        ClientMessage.RequestCandidates f => Tagged("requestCandidates", f.Request.ToJson()),
        ClientMessage.PingMessage f => Tagged("ping", f.Ping.ToJson()),
        ClientMessage.Goodbye _ => Tagged("goodbye", new JObject()),
        ClientMessage.PresetAck f => f.Frame.Ack switch
        {
            { } ack => PresetSyncCodec.EncodeAckEnvelope(ack),
            _ => throw new WireException(WireErrorKind.Undecodable, "presetLibraryAck"),
        },
        _ => throw new ArgumentOutOfRangeException(nameof(message)),
    };

    /// <summary>
    /// Mirrors the client encoder: each tag here must match a case in DecodeHostMessage for a round
    /// trip. A PresetLibrary frame with a null Snapshot raises WireException Undecodable.
    /// </summary>
    public static byte[] Encode(HostMessage message) => message switch
    {
        HostMessage.PairResultMessage f => Tagged("pairResult", f.Result.ToJson()),
        HostMessage.HelloResultMessage f => Tagged("helloResult", f.Result.ToJson()),
        HostMessage.Snapshot f => Tagged("snapshot", f.Value.ToJson()),
        HostMessage.CommandResultMessage f => Tagged("commandResult", f.Result.ToJson()),
        HostMessage.Pong f => Tagged("pong", f.Ping.ToJson()),
        HostMessage.Candidates f => Tagged("candidates", f.Value.ToJson()),
        HostMessage.ClosingMessage f => Tagged("closing", f.Closing.ToJson()),
        HostMessage.PresetLibrary f => f.Frame.Snapshot switch
        {
            { } snapshot => PresetSyncCodec.EncodeSnapshotEnvelope(snapshot),
            _ => throw new WireException(WireErrorKind.Undecodable, "presetLibrary"),
        },
        HostMessage.PaidAccess f => Tagged("paidAccess", f.State.ToJson()),
        HostMessage.HostAccess f => Tagged("hostAccess", f.State.ToJson()),
        _ => throw new ArgumentOutOfRangeException(nameof(message)),
    };

    /// <summary>
    /// The parsed document is disposed when this method returns, so each reader must finish with
    /// the JsonElement inside the switch. Unknown tags raise UnknownMessageType with the tag as
    /// detail, and a bad envelope raises Undecodable.
    /// </summary>
    public static ClientMessage DecodeClientMessage(ReadOnlyMemory<byte> data)
    {
        using var root = ParseTagged(data, out var type);
        var body = root.RootElement;
        return type switch
        {
            "hello" => new ClientMessage.Hello(Body(body, "HelloRequest", HelloRequest.FromJson)),
            "pair" => new ClientMessage.Pair(Body(body, "PairRequest", PairRequest.FromJson)),
            "requestSnapshot" => EmptyBody(body, ClientMessage.RequestSnapshot.Instance),
            "command" => new ClientMessage.Command(Body(body, "CommandEnvelope", CommandEnvelope.FromJson)),
            "requestCandidates" => new ClientMessage.RequestCandidates(Body(body, "CandidateRequest", CandidateRequest.FromJson)),
            "ping" => new ClientMessage.PingMessage(Body(body, "Ping", Ping.FromJson)),
            "goodbye" => EmptyBody(body, ClientMessage.Goodbye.Instance),
            "presetLibraryAck" => new ClientMessage.PresetAck(PresetSyncCodec.InspectAckFrame(data)),
            _ => throw new WireException(WireErrorKind.UnknownMessageType, type),
        };
    }

    /// <summary>
    /// Same flow as DecodeClientMessage for the host direction. "pong" is read with Ping.FromJson,
    /// matching the encoder, which writes the Pong's Ping.
    /// </summary>
    public static HostMessage DecodeHostMessage(ReadOnlyMemory<byte> data)
    {
        using var root = ParseTagged(data, out var type);
        var body = root.RootElement;
        return type switch
        {
            "pairResult" => new HostMessage.PairResultMessage(Body(body, "PairResult", PairResult.FromJson)),
            "helloResult" => new HostMessage.HelloResultMessage(Body(body, "HelloResult", HelloResult.FromJson)),
            "snapshot" => new HostMessage.Snapshot(Body(body, "DraftSnapshot", DraftSnapshot.FromJson)),
            "commandResult" => new HostMessage.CommandResultMessage(Body(body, "CommandResult", CommandResult.FromJson)),
            "pong" => new HostMessage.Pong(Body(body, "Ping", Ping.FromJson)),
            "candidates" => new HostMessage.Candidates(Body(body, "PreparationCandidates", PreparationCandidates.FromJson)),
            "closing" => new HostMessage.ClosingMessage(Body(body, "Closing", Closing.FromJson)),
            "presetLibrary" => new HostMessage.PresetLibrary(PresetSyncCodec.InspectFrame(data)),
            "paidAccess" => new HostMessage.PaidAccess(Body(body, "PaidAccessState", PaidAccessState.FromJson)),
            "hostAccess" => new HostMessage.HostAccess(Body(body, "HostAccessState", HostAccessState.FromJson)),
            _ => throw new WireException(WireErrorKind.UnknownMessageType, type),
        };
    }

    /// <summary>Frames <paramref name="message"/> for the wire.</summary>
    public static byte[] Frame(ClientMessage message) => FrameEncoder.Encode(Encode(message), RiftProtocol.MaxFrameBytes);
    /// <summary>
    /// Both directions share the RiftProtocol.MaxFrameBytes argument to FrameEncoder, so a change here should be made in
    /// both overloads.
    /// </summary>
    public static byte[] Frame(HostMessage message) => FrameEncoder.Encode(Encode(message), RiftProtocol.MaxFrameBytes);

    /// <summary>
    /// JObject sorts keys ordinally, so "body" is always written before "type" whatever the Set
    /// order. For example, Tagged("goodbye", empty) gives {"body":{},"type":"goodbye"}.
    /// </summary>
    private static byte[] Tagged(string type, JNode body)
        => WireJson.Bytes(new JObject().Set("body", body).Str("type", type));

    /// <summary>
    /// On success the caller owns the returned document and must dispose it. Invalid JSON, a
    /// non-object root, or a missing or non-string "type" all dispose any parsed document and raise
    /// Undecodable with detail "tag".
    /// </summary>
    private static System.Text.Json.JsonDocument ParseTagged(ReadOnlyMemory<byte> data, out string type)
    {
        var doc = WireJson.TryParse(data);
        if (doc is not null && doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object && TryReadTag(doc.RootElement, out type))
        {
            return doc;
        }

        // Disposes the document here because the exception means no caller will receive it.
        doc?.Dispose();
        throw new WireException(WireErrorKind.Undecodable, "tag");
    }

    private static bool TryReadTag(System.Text.Json.JsonElement root, out string type)
    {
        // An out parameter must be set on every path, including the false returns.
        type = string.Empty;
        try
        {
            // Reading every property name first makes an object with any unreadable name (the kind
            // of invalid text that makes a read throw InvalidOperationException) fail the tag
            // check, not only the "type" key.
            foreach (var property in root.EnumerateObject())
            {
                _ = property.Name;
            }
            if (!root.TryGetProperty("type", out var tag) || tag.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                return false;
            }
            type = tag.GetString()!;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// A missing "body" fails with typeName as detail, but the body's kind is not checked here;
    /// that is left to read. Only the listed exception types become WireException, and any other
    /// exception propagates unchanged.
    /// </summary>
    private static T Body<T>(
        System.Text.Json.JsonElement root,
        string typeName,
        Func<System.Text.Json.JsonElement, T> read)
    {
        if (!root.TryGetProperty("body", out var body))
        {
            throw new WireException(WireErrorKind.Undecodable, typeName);
        }
        try
        {
            return read(body);
        }
        catch (Exception failure) when (failure is WireDecodeFailure or InvalidOperationException or FormatException or ArgumentException or KeyNotFoundException)
        {
            throw new WireException(WireErrorKind.Undecodable, typeName);
        }
    }

    /// <summary>
    /// The body must exist and be a JSON object, but its members are not inspected, so
    /// {"body":{"x":1}} is accepted. The caller's singleton instance is returned as is.
    /// </summary>
    private static T EmptyBody<T>(System.Text.Json.JsonElement root, T message)
    {
        if (!root.TryGetProperty("body", out var body) || body.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw new WireException(WireErrorKind.Undecodable, "Empty");
        }
        return message;
    }
}
