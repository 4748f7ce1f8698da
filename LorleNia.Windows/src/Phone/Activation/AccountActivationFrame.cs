/*
 * Serializes an activation into a single frame: four magic bytes, a kind byte, a big-endian 16-bit
 * payload length, then the callback text as one byte per character. The sender calls Encode. The
 * receiver calls PayloadLength on the seven-byte header to learn exactly how many bytes follow,
 * then TryDecode rechecks the whole frame and reparses the text through
 * AccountActivation.TryCallback.
 */
using System;
using SelroTro.Domain.Account;

namespace LorleNia.Windows.Phone.Activation;

/// <summary>
/// The pipe is a POST, not a dispatcher: exactly one versioned frame and an explicit reply.
/// </summary>
public static class AccountActivationFrame
{
    public const int HeaderBytes = 7;
    public const int MaxPayloadBytes = 2048;
    public const int MaxFrameBytes = HeaderBytes + MaxPayloadBytes;
    public const byte Accepted = 6;
    public const byte Refused = 21;

    private const byte KindShow = 0;
    private const byte KindCallback = 1;
    private static ReadOnlySpan<byte> Magic => "RCA1"u8;

    public static byte[] Encode(AccountActivation activation)
    {
        System.ArgumentNullException.ThrowIfNull(activation);
        // A Show frame always carries an empty payload even if CallbackText is set, which matches
        // PayloadLength rejecting Show with a nonzero length.
        string text = activation.Kind == AccountActivationKind.Callback ? activation.CallbackText ?? "" : "";
        if (text.Length > MaxPayloadBytes)
            throw new System.ArgumentException("The activation is too long.", nameof(activation));

        byte[] frame = new byte[HeaderBytes + text.Length];
        Magic.CopyTo(frame);
        frame[4] = activation.Kind == AccountActivationKind.Callback ? KindCallback : KindShow;
        // The length is stored high byte first; for example, 300 characters gives bytes 1 and 44,
        // because 1*256+44 = 300.
        frame[5] = (byte)(text.Length >> 8);
        frame[6] = (byte)text.Length;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Only characters from '!' through '~' pass, so spaces and non-ASCII characters are
            // rejected and each character fits exactly one byte.
            if (c is < '!' or > '~')
                throw new System.ArgumentException("The activation is not printable ASCII.", nameof(activation));
            frame[HeaderBytes + i] = (byte)c;
        }

        return frame;
    }

    /// <summary>
    /// Reads only the header so callers can then consume exactly the declared payload. Non-canonical lengths, including
    /// a Show frame that claims a payload, are malformed.
    /// </summary>
    public static int PayloadLength(ReadOnlySpan<byte> header)
    {
        if (header.Length != HeaderBytes || !header[..4].SequenceEqual(Magic))
            return -1;
        int length = (header[5] << 8) | header[6];
        return header[4] switch
        {
            KindShow when length == 0 => 0,
            KindCallback when length > 0 && length <= MaxPayloadBytes => length,
            _ => -1,
        };
    }

    public static AccountActivation TryDecode(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < HeaderBytes || frame.Length > MaxFrameBytes)
            return null;
        int payload = PayloadLength(frame[..HeaderBytes]);
        // A frame that is longer or shorter than its header declares is rejected, so trailing
        // bytes are never silently ignored.
        if (payload < 0 || frame.Length != HeaderBytes + payload)
            return null;

        if (payload == 0)
            return AccountActivation.Show;

        char[] chars = new char[payload];
        for (int i = 0; i < payload; i++)
        {
            byte value = frame[HeaderBytes + i];
            if (value is < (byte)'!' or > (byte)'~')
                return null;
            chars[i] = (char)value;
        }

        return AccountActivation.TryCallback(new string(chars));
    }
}
