/*
 * Parses an app callback URL under the fixed custom-scheme prefix into one of two cases: a bare
 * billing return, or an auth link carrying a flow id and a link token. TryParse screens length and
 * characters, splits the path from the query, and for "auth/link" hands the query to ParseLink.
 * ParseLink percent-decodes each pair with Decode. Input that does not fit exactly yields null
 * rather than throwing.
 */
using System.Text;

namespace SelroTro.Domain.Account;

public abstract record RcCallback
{
    /// <summary>
    /// Because the constructor is private, the nested records are the only possible subclasses.
    /// </summary>
    private RcCallback()
    {
    }

    public sealed record BillingReturn : RcCallback;

    public sealed record AuthLink(string FlowId, string LinkToken) : RcCallback
    {
        /// <summary>
        /// Replaces the generated record ToString so the flow id and token are never printed.
        /// </summary>
        public override string ToString() => "RcCallback.AuthLink";
    }

    public const int MaxLength = 2048;

    public static RcCallback? TryParse(string? text)
    {
        if (text is null || text.Length > MaxLength)
        {
            return null;
        }
        foreach (var character in text)
        {
            // Only printable ASCII passes, so each surviving character is one byte and the
            // character limit above also bounds bytes.
            if (character is < '!' or > '~')
            {
                return null;
            }
        }

        const string prefix = "com.lorlenia.app.account://";
        if (!text.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }
        var rest = text[prefix.Length..];
        // A fragment anywhere after the prefix is rejected.
        if (rest.Contains('#', StringComparison.Ordinal))
        {
            return null;
        }
        var queryStart = rest.IndexOf('?', StringComparison.Ordinal);
        var path = queryStart < 0 ? rest : rest[..queryStart];
        var query = queryStart < 0 ? null : rest[(queryStart + 1)..];

        switch (path)
        {
            case "billing/return":
                // A return with any query is rejected, even an empty one left by a trailing "?".
                return query is null ? new BillingReturn() : null;
            case "auth/link" when query is not null:
                return ParseLink(query);
            default:
                return null;
        }
    }

    /// <summary>
    /// Uses OriginalString so the text is checked as received, not in Uri's normalized form.
    /// </summary>
    public static RcCallback? TryParse(Uri? url) =>
        url is null ? null : TryParse(url.OriginalString);

    /// <summary>
    /// Requires exactly two name=value pairs, named "flow" and "token", in either order. A repeated
    /// or unknown name returns null, as does any pair that fails to decode.
    /// </summary>
    private static RcCallback? ParseLink(string query)
    {
        var parts = query.Split('&');
        if (parts.Length != 2)
        {
            return null;
        }
        string? flow = null;
        string? token = null;
        foreach (var part in parts)
        {
            var split = part.IndexOf('=', StringComparison.Ordinal);
            if (split < 0)
            {
                return null;
            }
            var name = Decode(part[..split]);
            var value = Decode(part[(split + 1)..]);
            if (name is null || value is null)
            {
                return null;
            }
            switch (name)
            {
                case "flow" when flow is null:
                    flow = value;
                    break;
                case "token" when token is null:
                    token = value;
                    break;
                default:
                    return null;
            }
        }
        // Both values must also pass IsRandomId before an AuthLink is made.
        return RcAuthClient.IsRandomId(flow) && RcAuthClient.IsRandomId(token)
            ? new AuthLink(flow!, token!)
            : null;
    }

    /// <summary>
    /// Text without '%' is returned unchanged, and '+' is never turned into a space. Each "%XX"
    /// becomes one byte and the bytes are read as strict UTF-8. So "%C3%A9" gives "é", while a lone
    /// "%C3" or a cut-off escape such as "%4" returns null.
    /// </summary>
    private static string? Decode(string part)
    {
        if (!part.Contains('%', StringComparison.Ordinal))
        {
            return part;
        }
        var bytes = new List<byte>(part.Length);
        for (var index = 0; index < part.Length; index++)
        {
            var character = part[index];
            if (character != '%')
            {
                // The cast is lossless because TryParse already limited the characters to ASCII.
                bytes.Add((byte)character);
                continue;
            }
            if (index + 2 >= part.Length || !IsHex(part[index + 1]) || !IsHex(part[index + 2]))
            {
                return null;
            }
            bytes.Add(Convert.ToByte(part.Substring(index + 1, 2), 16));
            index += 2;
        }
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes.ToArray());
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static bool IsHex(char c) =>
        c is >= '0' and <= '9' || c is >= 'A' and <= 'F' || c is >= 'a' and <= 'f';
}
