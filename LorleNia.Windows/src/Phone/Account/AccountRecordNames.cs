/*
 * Turns a validated environment key into fixed-width record names and a restore-inhibit marker.
 * Each record name is a prefix plus the first 8 bytes of the key's SHA-256 as lowercase hex, so
 * names have a bounded length and do not contain the key. The marker carries the key itself after
 * a versioned header line. Every public builder runs the key through Checked first, which throws
 * ArgumentException for an invalid key.
 */
using System.Security.Cryptography;
using System.Text;

namespace LorleNia.Windows.Phone.Account;

/// <summary>Private, bounded, environment-tagged record names for the account phone ports.</summary>
public static class AccountRecordNames
{
    public const int MaxSessionBytes = 8 * 1024;

    public const int MaxInhibitBytes = 512;

    public const int MaxEnvironmentKeyLength = 256;

    private const string SessionPrefix = "account-session-";
    private const string InhibitPrefix = "account-inhibit-";
    private const string MarkerHeader = "LorleNia.Account.RestoreInhibit.v1\n";

    /// <summary>Printable ASCII without whitespace, within the length limit.</summary>
    public static bool IsValidEnvironmentKey(string environmentKey)
    {
        // Null and empty keys fail here. The length limit counts chars, but only ASCII passes the
        // loop below, so it is also a byte limit.
        if (string.IsNullOrEmpty(environmentKey) || environmentKey.Length > MaxEnvironmentKeyLength)
        {
            return false;
        }

        foreach (char c in environmentKey)
        {
            // Only '!' through '~' pass, so spaces, control characters and any non-ASCII character
            // fail; "prod eu" is rejected at its space.
            if (c is < '!' or > '~')
            {
                return false;
            }
        }

        return true;
    }

    public static string SessionRecord(string environmentKey) => SessionPrefix + KeyTag(environmentKey);

    public static string InhibitRecord(string environmentKey) => InhibitPrefix + KeyTag(environmentKey);

    public static byte[] InhibitMarker(string environmentKey) =>
        Encoding.ASCII.GetBytes(MarkerHeader + Checked(environmentKey));

    /// <summary>
    /// Encoding.ASCII is lossless because Checked admits ASCII only. Taking 8 hash bytes gives 16
    /// hex chars, so each record name is 16 + 16 = 32 chars long.
    /// </summary>
    private static string KeyTag(string environmentKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(Checked(environmentKey))), 0, 8).ToLowerInvariant();

    private static string Checked(string environmentKey)
    {
        if (!IsValidEnvironmentKey(environmentKey))
        {
            throw new ArgumentException("The account environment key is not valid.", nameof(environmentKey));
        }

        return environmentKey;
    }
}
