/*
 * Makes PKCE verifiers from 32 random bytes in base64url, derives the challenge as base64url of
 * the SHA-256 of the verifier's UTF-8 bytes, and accepts a verifier only at 43 to 128 characters
 * drawn from base64url characters, '.' and '~'.
 */
using System.Security.Cryptography;
using System.Text;

namespace SelroTro.Domain.Account;

/// <summary>
/// PKCE helpers.
/// </summary>
public static class RcPkce
{
    public static string MakeVerifier()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return RcValues.Base64UrlEncode(bytes);
    }

    public static string Challenge(string verifier)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        return RcValues.Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
    }

    public static bool IsValidVerifier(string? verifier)
    {
        if (verifier is null || verifier.Length < 43 || verifier.Length > 128)
        {
            return false;
        }

        foreach (char c in verifier)
        {
            if (!RcValues.IsBase64UrlChar(c) && c != '.' && c != '~')
            {
                return false;
            }
        }

        return true;
    }
}
