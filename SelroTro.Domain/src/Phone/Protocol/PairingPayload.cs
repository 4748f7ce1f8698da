using System.Globalization;
using System.Text;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// Portable pairing payload shared with the phone clients.
/// </summary>
public sealed record PairingPayload
{
    public const int MaxHostNameLength = 64;
    public const int MaxAddresses = 4;
    /// <summary>
    /// Ten minutes. Decode rejects any payload whose expiry is more than this many seconds after
    /// the supplied current time.
    /// </summary>
    public const double MaxLifetimeSeconds = 10.0 * 60.0;

    public long Version { get; }
    public string HostID { get; }
    public string HostName { get; }
    public ProtocolList<string> Addresses { get; }
    public ushort Port { get; }
    public ProtocolList<byte> CertificateSHA256 { get; }
    public string PairingID { get; }
    public ProtocolList<byte> Secret { get; }
    public double ExpiresAtUnixSeconds { get; }

    /// <summary>
    /// The certificate and secret spans are copied into new arrays, so later changes to the
    /// caller's buffers do not reach the payload. The version defaults to RiftProtocol.Version,
    /// which is the only version Decode accepts.
    /// </summary>
    public PairingPayload(
        string hostID,
        string hostName,
        IReadOnlyList<string> addresses,
        ushort port,
        ReadOnlySpan<byte> certificateSHA256,
        string pairingID,
        ReadOnlySpan<byte> secret,
        double expiresAtUnixSeconds,
        long version = RiftProtocol.Version)
    {
        Version = version;
        HostID = hostID;
        HostName = hostName;
        Addresses = new ProtocolList<string>(addresses);
        Port = port;
        CertificateSHA256 = new ProtocolList<byte>(certificateSHA256.ToArray());
        PairingID = pairingID;
        Secret = new ProtocolList<byte>(secret.ToArray());
        ExpiresAtUnixSeconds = expiresAtUnixSeconds;
    }

    /// <summary>
    /// Writes the fields in the order v, h, n, a, p, c, i, s, e. Names are written literally and
    /// values are percent-encoded. The expiry is truncated to whole seconds, so 1700000000.9 is
    /// written as 1700000000, and decoding the result gives a payload that is not Equal to the one
    /// encoded.
    /// </summary>
    public string Encoded()
    {
        var text = new StringBuilder("riftdraft://pair?");
        append("v", ProtocolBytes.ToInvariant(Version), first: true);
        append("h", HostID);
        append("n", HostName);
        // Addresses are joined with ',' and PercentEncode leaves ',' unescaped, so Decode's comma
        // split recovers the list. This works only as long as no address itself contains a comma.
        append("a", string.Join(",", Addresses));
        append("p", Port.ToString(CultureInfo.InvariantCulture));
        append("c", ProtocolBytes.Hex(CertificateSHA256.ToArray()));
        append("i", PairingID);
        append("s", ProtocolBytes.Base64Url(Secret.ToArray()));
        append("e", ProtocolBytes.ToInvariant((long)Math.Truncate(ExpiresAtUnixSeconds)));
        return text.ToString();

        void append(string name, string value, bool first = false)
        {
            if (!first) text.Append('&');
            text.Append(name).Append('=').Append(PercentEncode(value));
        }
    }

    /// <summary>
    /// Dividing milliseconds by 1000.0 keeps the fractional part, so the expiry comparison works at
    /// millisecond precision.
    /// </summary>
    public static PairingPayload Decode(string text, DateTimeOffset now) =>
        Decode(text, now.ToUnixTimeMilliseconds() / 1000.0);

    public static PairingPayload Decode(string text, double nowUnixSeconds)
    {
        // Texts over 1024 graphemes, or that fail the URL checks, all throw the same
        // NotPairingCode error.
        var value = Trim(text);
        if (ProtocolText.GraphemeCount(value) > 1024 ||
            !TryParseUrl(value, out var items))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.NotPairingCode);
        }

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // A repeated name throws, even if both values are equal. A query such as "a&&b" yields
            // two empty names and so also fails here.
            if (!fields.TryAdd(item.name, item.value))
            {
                throw new PairingDecodeException(PairingDecodeErrorKind.DuplicateField, item.name);
            }
        }

        // An empty value counts as missing, so "n=" is reported as MissingField rather than
        // InvalidHostName.
        string field(string name) =>
            fields.TryGetValue(name, out var value) && value.Length > 0
                ? value
                : throw new PairingDecodeException(PairingDecodeErrorKind.MissingField, name);

        // A value that is present but not an integer is also reported as MissingField.
        if (!TryParseSwiftInt(field("v"), out var version))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.MissingField, "v");
        }
        if (version != RiftProtocol.Version)
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.UnsupportedVersion, null, version);
        }

        var hostID = field("h");
        if (!ProtocolBytes.IsIdentifier(hostID, RiftProtocol.IdentifierBytes))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.InvalidHostID);
        }

        var hostName = field("n");
        if (ProtocolText.GraphemeCount(hostName) > MaxHostNameLength ||
            ProtocolText.ContainsControl(hostName))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.InvalidHostName);
        }

        var addresses = field("a")
            .Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (addresses.Length == 0 ||
            addresses.Length > MaxAddresses ||
            !addresses.All(IsValidAddress))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.InvalidAddress);
        }

        // Ports must lie in 1024..65535; for example, 80 or 70000 throws InvalidPort.
        if (!TryParseSwiftInt(field("p"), out var portInt) ||
            portInt is < 1024 or > ushort.MaxValue)
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.InvalidPort);
        }

        var pinText = field("c");
        // The hex text must be exactly 64 graphemes, and FromHex must then yield 32 bytes that
        // pass LooksRandom with argument 12.
        var certificateSHA256 = ProtocolText.GraphemeCount(pinText) == 64
            ? ProtocolBytes.FromHex(pinText)
            : null;
        if (certificateSHA256 is not { Length: 32 } ||
            !ProtocolBytes.LooksRandom(certificateSHA256, 12))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.InvalidPin);
        }

        var pairingID = field("i");
        if (!ProtocolBytes.IsIdentifier(pairingID, RiftProtocol.IdentifierBytes))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.InvalidPairingID);
        }

        var secretBytes = ProtocolBytes.FromBase64Url(field("s"));
        if (secretBytes is not { Length: RiftProtocol.PairingSecretBytes })
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.InvalidSecret);
        }
        if (!ProtocolBytes.LooksRandom(secretBytes, 12))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.LowEntropySecret);
        }

        if (!TryParseSwiftDouble(field("e"), out var expiresAtUnixSeconds))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.MissingField, "e");
        }
        // Both checks are written negated, so NaN fails the first and throws Expired. Positive
        // infinity passes the first and fails the second with ExpiryTooFar. With now = 1000, an
        // expiry of 1600 is accepted, 1600.5 is too far, and 1000 itself is expired.
        if (!(expiresAtUnixSeconds > nowUnixSeconds))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.Expired);
        }
        if (!(expiresAtUnixSeconds - nowUnixSeconds <= MaxLifetimeSeconds))
        {
            throw new PairingDecodeException(PairingDecodeErrorKind.ExpiryTooFar);
        }

        return new PairingPayload(
            hostID,
            hostName,
            addresses,
            (ushort)portInt,
            certificateSHA256,
            pairingID,
            secretBytes,
            expiresAtUnixSeconds,
            version);
    }

    public static bool IsValidAddress(string address)
    {
        var length = ProtocolText.GraphemeCount(address);
        if (address.Length == 0 || length > 253) return false;

        var fields = address.Split('.');
        if (fields.Length == 4 && fields.All(part =>
            part.Length is >= 1 and <= 3
            && part.All(char.IsAsciiDigit)
            && int.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture) <= 255))
        {
            return true;
        }

        if (address.Contains(':', StringComparison.Ordinal))
        {
            // Only characters are checked here, not the colon structure, within 45 graphemes.
            return length <= 45 && ProtocolText.Graphemes(address).All(c =>
                c is ":" or "." || ProtocolBytes.HexDigitValue(c) >= 0);
        }

        // The ".local" suffix is matched case-insensitively through lowercasing, and only ASCII
        // letters, digits, '-' and '.' are allowed.
        var normalized = address.ToLowerInvariant();
        return normalized.EndsWith(".local", StringComparison.Ordinal) &&
            normalized.All(c => char.IsAsciiLetter(c) || char.IsAsciiDigit(c) || c is '-' or '.');
    }

    /// <summary>
    /// The address, pin and secret lists are compared by ProtocolList.Equals. GetHashCode hashes
    /// only scalar fields, all of which are also compared here, so equal payloads get equal hashes.
    /// </summary>
    public bool Equals(PairingPayload? other) =>
        other is not null &&
        Version == other.Version &&
        HostID == other.HostID &&
        HostName == other.HostName &&
        Addresses.Equals(other.Addresses) &&
        Port == other.Port &&
        CertificateSHA256.Equals(other.CertificateSHA256) &&
        PairingID == other.PairingID &&
        Secret.Equals(other.Secret) &&
        ExpiresAtUnixSeconds.Equals(other.ExpiresAtUnixSeconds);

    public override int GetHashCode() =>
        HashCode.Combine(Version, HostID, HostName, Port, PairingID, ExpiresAtUnixSeconds);

    /// <summary>
    /// Works on runes, so a whitespace or newline character outside the Basic Multilingual Plane is
    /// removed whole rather than split into surrogates. Inner whitespace is kept.
    /// </summary>
    private static string Trim(string text)
    {
        static bool space(Rune r) =>
            ProtocolText.IsInlineWhitespace(r) || ProtocolText.IsNewline(r);

        var runes = text.EnumerateRunes().ToList();
        var start = 0;
        var end = runes.Count;

        while (start < end && space(runes[start])) start++;
        while (end > start && space(runes[end - 1])) end--;

        var builder = new StringBuilder();
        for (var index = start; index < end; index++)
        {
            builder.Append(runes[index].ToString());
        }

        return builder.ToString();
    }

    /// <summary>
    /// ASCII letters, digits and the listed punctuation pass through. Because '&amp;', '=', '%' and
    /// '#' are not listed, they are always escaped, so a value cannot break the query split.
    /// </summary>
    private static bool IsQueryValueAllowed(byte byteValue) => byteValue switch
    {
        >= 65 and <= 90 or >= 97 and <= 122 or >= 48 and <= 57 or
        (byte)'-' or (byte)'.' or (byte)'_' or (byte)'~' or (byte)'!' or
        (byte)'$' or (byte)'\'' or (byte)'(' or (byte)')' or
        (byte)'*' or (byte)'+' or (byte)',' or (byte)'/' or (byte)':' or
        (byte)';' or (byte)'?' or (byte)'@' => true,
        _ => false,
    };

    /// <summary>
    /// Encodes to UTF-8 and escapes each disallowed byte as uppercase %XX. For example, a space
    /// becomes "%20" and "é" becomes "%C3%A9".
    /// </summary>
    private static string PercentEncode(string value)
    {
        var builder = new StringBuilder();
        foreach (var byteValue in Encoding.UTF8.GetBytes(value))
        {
            if (IsQueryValueAllowed(byteValue))
            {
                builder.Append((char)byteValue);
            }
            else
            {
                builder.Append('%').Append(byteValue.ToString("X2", CultureInfo.InvariantCulture));
            }
        }
        return builder.ToString();
    }

    private static bool TryParseUrl(
        string text,
        out List<(string name, string value)> items)
    {
        items = new List<(string name, string value)>();
        foreach (var character in text)
        {
            // Rejects any raw character outside printable ASCII, or in the excluded set, so spaces
            // and non-ASCII text must arrive percent-encoded.
            if (character is < '!' or > '~' or '"' or '<' or '>' or
                '\\' or '^' or '`' or '{' or '|' or '}')
                return false;
        }

        // Every '%' must be followed by two hex digits. This ensures that byte.Parse in
        // TryPercentDecode always receives valid input.
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] != '%') continue;
            if (index + 2 >= text.Length ||
                !Uri.IsHexDigit(text[index + 1]) ||
                !Uri.IsHexDigit(text[index + 2]))
            {
                return false;
            }
        }

        var fragmentIndex = text.IndexOf('#', StringComparison.Ordinal);
        var withoutFragment = fragmentIndex >= 0
            ? text[..fragmentIndex]
            : text;
        // The scheme must be exactly "riftdraft", compared case-sensitively.
        var schemeEnd = withoutFragment.IndexOf(':', StringComparison.Ordinal);
        if (schemeEnd <= 0 ||
            !string.Equals(
                withoutFragment[..schemeEnd],
                "riftdraft",
                StringComparison.Ordinal))
        {
            return false;
        }

        var rest = withoutFragment[(schemeEnd + 1)..];
        if (!rest.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        rest = rest[2..];
        // The authority ends at the first '/' or '?'. Any user info up to the last '@' is dropped,
        // and a trailing ":digits" port is dropped before the host is compared with "pair".
        var authorityEnd = rest.IndexOfAny(['/', '?']);
        var authority = authorityEnd >= 0 ? rest[..authorityEnd] : rest;
        var userInfoEnd = authority.LastIndexOf('@');
        var hostPort = userInfoEnd >= 0 ? authority[(userInfoEnd + 1)..] : authority;
        var portStart = hostPort.LastIndexOf(':');
        var hostText = portStart >= 0 && hostPort[(portStart + 1)..].All(char.IsAsciiDigit)
            ? hostPort[..portStart]
            : hostPort;
        if (!TryPercentDecode(hostText, out var decodedHost) ||
            !string.Equals(decodedHost, "pair", StringComparison.Ordinal))
        {
            return false;
        }

        // The first '?' in the remainder starts the query, and any path before it is ignored. With
        // no '?', the text is not a pairing code. An empty query succeeds with no items, and
        // Decode then reports the missing "v".
        var queryIndex = rest.IndexOf('?', StringComparison.Ordinal);
        if (queryIndex < 0) return false;

        var query = rest[(queryIndex + 1)..];
        if (query.Length == 0) return true;

        foreach (var raw in query.Split('&'))
        {
            // Splits at the first '=' only, so "s=a=b" gives the value "a=b". A part with no '='
            // gets an empty value.
            var separator = raw.IndexOf('=', StringComparison.Ordinal);
            var nameText = separator >= 0 ? raw[..separator] : raw;
            var valueText = separator >= 0 ? raw[(separator + 1)..] : string.Empty;

            if (!TryPercentDecode(nameText, out var name) ||
                !TryPercentDecode(valueText, out var value))
            {
                return false;
            }

            items.Add((name, value));
        }

        return true;
    }

    /// <summary>
    /// Returns the text unchanged when it has no '%'. Otherwise it rebuilds the bytes: other
    /// characters are already known to be ASCII, so casting them to byte keeps them. It then
    /// decodes strictly, so invalid UTF-8 such as a lone "%C3" returns false. '+' is kept as '+'
    /// and does not become a space.
    /// </summary>
    private static bool TryPercentDecode(string text, out string decoded)
    {
        decoded = text;
        if (!text.Contains('%', StringComparison.Ordinal)) return true;

        var bytes = new List<byte>(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '%')
            {
                bytes.Add(byte.Parse(text.AsSpan(index + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                index += 2;
            }
            else
            {
                bytes.Add((byte)text[index]);
            }
        }

        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        try
        {
            decoded = utf8.GetString(bytes.ToArray());
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires at least one ASCII digit after an optional sign before calling long.TryParse, which
    /// rejects values that overflow. For example, "+5" gives 5, while " 5" and "5.0" are rejected.
    /// </summary>
    private static bool TryParseSwiftInt(string text, out long value)
    {
        value = 0;
        var body = text.Length > 0 && text[0] is '+' or '-' ? text[1..] : text;
        return body.Length > 0 && body.All(char.IsAsciiDigit) &&
            long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseSwiftDouble(string text, out double value)
    {
        value = 0;
        // "inf", "infinity" and "nan" are accepted in any letter case, with an optional sign that
        // only affects infinity.
        var sign = text.Length > 0 && text[0] is '+' or '-' ? text[0] : '\0';
        var body = sign != '\0' ? text[1..] : text;
        switch (body.ToLowerInvariant())
        {
            case "inf":
            case "infinity":
                value = sign == '-' ? double.NegativeInfinity : double.PositiveInfinity;
                return true;
            case "nan":
                value = double.NaN;
                return true;
        }

        // Limits the characters before double.TryParse, which then checks their arrangement. This
        // rejects thousands separators and hex forms, and "1e3" parses to 1000.
        if (body.Length == 0 || !body.All(c =>
            char.IsAsciiDigit(c) || c is '+' or '-' or '.' or 'e' or 'E'))
        {
            return false;
        }

        return double.TryParse(
            text,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out value);
    }
}
