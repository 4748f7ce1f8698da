/*
 * Wraps the platform's random source, SHA-256, HMAC-SHA256 and fixed-time comparison, and converts
 * bytes to and from lowercase hex and unpadded URL-safe Base64. Its decoders return null instead
 * of throwing on malformed text, so callers test for null. RandomIdentifier and IsIdentifier form
 * a pair: the first Base64Url-encodes RiftProtocol.IdentifierBytes random bytes, and the second
 * accepts a string only when FromBase64Url gives back exactly that many bytes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SelroTro.Domain.Phone.Protocol;

public static class ProtocolBytes
{
    public static byte[] Random(int count)
    {
        // The performed-effect boundary: use only for secrets and identifiers.
        return RandomNumberGenerator.GetBytes(count);
    }

    public static string RandomIdentifier()
    {
        // With 16 bytes, standard Base64 gives 24 characters ending in two '=' signs, and
        // stripping them leaves a 22-character identifier.
        return Base64Url(Random(RiftProtocol.IdentifierBytes));
    }

    public static byte[] Sha256(ReadOnlySpan<byte> data)
    {
        return SHA256.HashData(data);
    }

    public static string Sha256Hex(ReadOnlySpan<byte> data)
    {
        return Hex(SHA256.HashData(data));
    }

    public static string Sha256Hex(string text)
    {
        // Hashes the text's UTF-8 bytes and returns 64 lowercase hex characters.
        return Sha256Hex(Encoding.UTF8.GetBytes(text));
    }

    public static byte[] HmacSha256(ReadOnlySpan<byte> key, ReadOnlySpan<byte> message)
    {
        return HMACSHA256.HashData(key, message);
    }

    public static bool ConstantTimeEqual(ReadOnlySpan<byte> lhs, ReadOnlySpan<byte> rhs)
    {
        // Different lengths return false at once, so only equal-length inputs reach the fixed-time
        // comparison, whose duration does not depend on where the bytes differ.
        return lhs.Length == rhs.Length && CryptographicOperations.FixedTimeEquals(lhs, rhs);
    }

    public static string Hex(ReadOnlySpan<byte> data)
    {
        return Convert.ToHexStringLower(data);
    }

    public static byte[]? FromHex(string text)
    {
        // The macOS host decodes by extended grapheme cluster, one cluster
        // per byte, and feeds each cluster to Int(_:radix: 16). So
        // fullwidth hex digits are accepted like ASCII, while multi-scalar
        // clusters such as "1\u{FE0F}" are not hex digits at all.
        List<string> elements = ProtocolText.Graphemes(text);
        // Two graphemes make one byte, so an odd count cannot decode, while an empty string yields
        // an empty array rather than null.
        if (elements.Count % 2 != 0)
        {
            return null;
        }

        byte[] bytes = new byte[elements.Count / 2];
        for (int index = 0; index < bytes.Length; index++)
        {
            int high = HexDigitValue(elements[2 * index]);
            int low = HexDigitValue(elements[(2 * index) + 1]);
            if (high < 0 || low < 0)
            {
                return null;
            }

            bytes[index] = (byte)((high << 4) | low);
        }

        return bytes;
    }

    public static string Base64Url(ReadOnlySpan<byte> data)
    {
        return Convert.ToBase64String(data)
            .Replace('+', '-')
            .Replace('/', '_')
            .Replace("=", string.Empty, StringComparison.Ordinal);
    }

    public static byte[]? FromBase64Url(string text)
    {
        if (text.Length == 0)
        {
            return null;
        }

        // Reject characters outside the URL-safe alphabet, mirroring the
        // macOS host's RiftProtocol.fromBase64URL scalar check.
        foreach (char characters in text)
        {
            bool valid = characters is
                (>= 'A' and <= 'Z')
                or (>= 'a' and <= 'z')
                or (>= '0' and <= '9')
                or '-'
                or '_';
            if (!valid)
            {
                return null;
            }
        }

        string padded = text.Replace('-', '+').Replace('_', '/');
        int remainder = padded.Length % 4;
        // Unpadded Base64 leaves 2 or 3 characters in the last group for 1 or 2 bytes, but a
        // single leftover character carries only 6 bits and cannot form a byte.
        if (remainder == 1)
        {
            return null;
        }

        if (remainder > 0)
        {
            // For example, 22 characters leave remainder 2, so two '=' are added and the resulting
            // 24 characters decode to 16 bytes.
            padded += new string('=', 4 - remainder);
        }

        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static bool IsIdentifier(string text, int bytes = RiftProtocol.IdentifierBytes)
    {
        // Null and malformed text both fail, and well-formed text also fails when it decodes to
        // any length but the requested one.
        return text is not null && FromBase64Url(text) is { Length: var length } && length == bytes;
    }

    public static bool LooksRandom(ReadOnlySpan<byte> data,
        int minimumDistinct = RiftProtocol.IdentifierBytes - 4)
    {
        HashSet<byte> distinct = [];
        foreach (byte value in data)
        {
            distinct.Add(value);
        }

        // With the default of 12, a 16-byte input needs at least 12 distinct values. For an 8-byte
        // input the bar drops to 8, so every byte must differ, and empty input passes because 0 >=
        // 0.
        return distinct.Count >= Math.Min(minimumDistinct, data.Length);
    }

    internal static int HexDigitValue(string element)
    {
        // A cluster of more than one UTF-16 unit, such as a digit with a combining mark or a
        // surrogate pair, is never a digit.
        if (element.Length != 1)
        {
            return -1;
        }

        char character = element[0];
        if (character is >= '0' and <= '9')
        {
            return character - '0';
        }

        if (character is >= 'a' and <= 'f')
        {
            return character - 'a' + 10;
        }

        if (character is >= 'A' and <= 'F')
        {
            return character - 'A' + 10;
        }

        // Fullwidth-form digits and letters.
        if (character is >= '\uFF10' and <= '\uFF19')
        {
            return character - '\uFF10';
        }

        if (character is >= '\uFF21' and <= '\uFF26')
        {
            return character - '\uFF21' + 10;
        }

        if (character is >= '\uFF41' and <= '\uFF46')
        {
            return character - '\uFF41' + 10;
        }

        return -1;
    }

    internal static string ToInvariant(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    internal static string ToInvariant(ulong value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
