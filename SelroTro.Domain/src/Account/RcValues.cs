/*
 * Helpers for the URL-safe Base64 alphabet: encoding without padding, checking characters and
 * checking length ranges, plus a UTF-8 byte count.
 */
namespace SelroTro.Domain.Account;

internal static class RcValues
{
    public static string Base64UrlEncode(ReadOnlySpan<byte> bytes)
    {
        // Example: byte 0xFB encodes as "+w==", which becomes "-w".
        return Convert.ToBase64String(bytes)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static bool IsBase64UrlChar(char c)
    {
        return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c is '-' or '_';
    }

    public static bool IsBase64Url(string value, int minLength, int maxLength)
    {
        if (value.Length < minLength || value.Length > maxLength) return false;
        foreach (char c in value)
        {
            if (!IsBase64UrlChar(c)) return false;
        }
        return true;
    }

    public static int Utf8Length(string value) => System.Text.Encoding.UTF8.GetByteCount(value);
}
