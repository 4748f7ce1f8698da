using System.Buffers.Binary;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// A malformed, empty, or oversized frame. A stream is never resynchronized
/// past a failure, so callers discard the stream.
/// </summary>
public sealed class FrameException : Exception
{
    public FrameException(FrameErrorKind kind, long length = 0)
        : base(kind == FrameErrorKind.EmptyFrame ? "Empty frame." : $"Frame too large ({length} bytes).")
    {
        Kind = kind;
        // An empty frame always reports zero length, whatever the caller passed.
        Length = kind == FrameErrorKind.EmptyFrame ? 0 : length;
    }

    public FrameErrorKind Kind { get; }

    public long Length { get; }
}

/// <summary>
/// Byte-stream codec: a 32-bit big-endian length prefix, then a bounded
/// nonempty JSON payload. Preserves wire compatibility with existing devices.
/// </summary>
public static class FrameEncoder
{
    public static byte[] Encode(ReadOnlySpan<byte> payload, int limit = RiftProtocol.MaxFrameBytes)
    {
        if (payload.IsEmpty)
        {
            throw new FrameException(FrameErrorKind.EmptyFrame);
        }

        if (payload.Length > limit)
        {
            throw new FrameException(FrameErrorKind.FrameTooLarge, payload.Length);
        }

        byte[] frame = new byte[4 + payload.Length];
        // The prefix holds only the payload length, big-endian; a 300-byte payload gives 00 00 01
        // 2C followed by the payload.
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)payload.Length);
        payload.CopyTo(frame.AsSpan(4));
        return frame;
    }
}

/// <summary>
/// Reassembles arbitrary byte chunks into payloads. Its per-frame work is
/// bounded by the configured limit, never by the bytes one chunk delivers.
/// A length prefix alone is never enough for a read to complete: a stream
/// whose body stalls before its declared length keeps no decoded frame and
/// no buffered byte. The caller owns a whole-frame delivery deadline and a
/// matching backlog cap; discarding the stream is the only recovery.
/// </summary>
public sealed class FrameDecoder
{
    private readonly List<byte> header = new(4);
    private byte[]? body;
    private int bodyCount;
    private FrameException? failure;

    public FrameDecoder(int limit = RiftProtocol.MaxFrameBytes)
    {
        Limit = limit;
    }

    public int Limit { get; }

    public int BufferedByteCount => header.Count + bodyCount;

    public bool IsFailed => failure is not null;

    public IReadOnlyList<byte[]> Append(ReadOnlySpan<byte> data)
    {
        // After any failure every later call throws the same kind again, because the stream
        // position is no longer trustworthy.
        if (failure is not null)
        {
            throw new FrameException(failure.Kind, failure.Length);
        }

        List<byte[]> payloads = [];
        int offset = 0;
        while (offset < data.Length)
        {
            // Reassemble the 4-byte header without enumerating what remains.
            if (body is null)
            {
                // A prefix split across chunks is kept in the header list until all four bytes
                // have arrived.
                int take = Math.Min(4 - header.Count, data.Length - offset);
                for (int index = 0; index < take; index++)
                {
                    header.Add(data[offset + index]);
                }

                offset += take;
                if (header.Count < 4)
                {
                    break;
                }

                // Four big-endian bytes read into a long, so values above int.MaxValue stay
                // positive and are caught by the limit check rather than wrapping.
                long length = ((long)header[0] << 24) | ((long)header[1] << 16) | ((long)header[2] << 8) | header[3];
                header.Clear();
                // Fail always throws, so the allocation below is reached only for a length from 1
                // to Limit.
                if (length <= 0)
                {
                    Fail(new FrameException(FrameErrorKind.EmptyFrame));
                }

                if (length > Limit)
                {
                    Fail(new FrameException(FrameErrorKind.FrameTooLarge, length));
                }

                // The body buffer is sized by the checked declared length, never by chunk size,
                // which keeps memory per frame bounded by Limit.
                body = new byte[length];
                bodyCount = 0;
            }

            // One span copy per contiguous run, never one append per byte.
            int copy = Math.Min(body.Length - bodyCount, data.Length - offset);
            data.Slice(offset, copy).CopyTo(body.AsSpan(bodyCount));
            bodyCount += copy;
            offset += copy;

            // One chunk can finish several frames; each completed body is handed out, and a
            // partial body stays buffered for the next call.
            if (bodyCount == body.Length)
            {
                payloads.Add(body);
                body = null;
                bodyCount = 0;
            }
        }

        return payloads;
    }

    /// <summary>
    /// Clears every buffer before throwing, so a failed decoder holds no bytes and
    /// BufferedByteCount reads zero.
    /// </summary>
    private void Fail(FrameException error)
    {
        failure = error;
        header.Clear();
        body = null;
        bodyCount = 0;
        throw error;
    }
}
