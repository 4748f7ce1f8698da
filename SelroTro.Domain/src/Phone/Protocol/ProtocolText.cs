/*
 * Measures and trims text by grapheme cluster, classifies Unicode scalars as controls, newlines,
 * whitespace or forbidden characters, and parses and formats UUIDs in the hyphenated 36-character
 * form. The Contains methods walk the string's runes and stop at the first scalar their predicate
 * flags. Graphemes is the splitter that FromHex in ProtocolBytes uses, so hex decoding and the
 * counts here agree on what one character is.
 */
using System.Globalization;
using System.Text;

namespace SelroTro.Domain.Phone.Protocol;

public static class ProtocolText
{
    // Text limits are user-visible characters (grapheme clusters),
    // matching the macOS host's protocolTextLimit.
    public static int GraphemeCount(string text)
    {
        return new StringInfo(text).LengthInTextElements;
    }

    public static int Utf8Count(string text)
    {
        return Encoding.UTF8.GetByteCount(text);
    }

    public static string PrefixGraphemes(string text, int count)
    {
        if (count <= 0)
        {
            return string.Empty;
        }

        StringInfo info = new(text);
        return info.LengthInTextElements > count ? info.SubstringByTextElements(0, count) : text;
    }

    /// <summary>
    /// The text's extended grapheme clusters. Shared by every character
    /// loop so allocation and byte accounting stay linear in the text.
    /// </summary>
    internal static List<string> Graphemes(string text)
    {
        List<string> elements = [];
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            elements.Add(enumerator.GetTextElement());
        }

        return elements;
    }

    public static bool IsControl(Rune scalar)
    {
        UnicodeCategory category = Rune.GetUnicodeCategory(scalar);
        // Format characters such as the zero-width joiner count as controls here, unlike in
        // IsForbidden, which flags only the listed bidirectional ones.
        return category is UnicodeCategory.Control or UnicodeCategory.Format;
    }

    public static bool IsNewline(Rune scalar)
    {
        int value = scalar.Value;
        return value is 0x0A or 0x0B or 0x0C or 0x0D or 0x85 or 0x2028 or 0x2029;
    }

    public static bool IsInlineWhitespace(Rune scalar)
    {
        // Matches only tab and space separators, so the line breaks that IsNewline matches are
        // excluded.
        return scalar.Value == 0x09 || Rune.GetUnicodeCategory(scalar) == UnicodeCategory.SpaceSeparator;
    }

    public static bool IsWhitespaceProperty(Rune scalar)
    {
        int value = scalar.Value;
        // Together with 0x09 through 0x0D below, these are exactly the scalars with the Unicode
        // White_Space property.
        if (value is 0x20 or 0x85 or 0xA0 or 0x1680 or >= 0x2000 and <= 0x200A or 0x2028 or 0x2029 or 0x202F or 0x205F or 0x3000)
        {
            return true;
        }

        return value is >= 0x09 and <= 0x0D;
    }

    /// <summary>
    /// Controls, line and paragraph separators, and bidirectional marks,
    /// embeddings, overrides, and isolates, forbidden even when invisible.
    /// </summary>
    public static bool IsForbidden(Rune scalar)
    {
        UnicodeCategory category = Rune.GetUnicodeCategory(scalar);
        if (category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control)
        {
            return true;
        }

        int value = scalar.Value;
        return value is (>= 0x200E and <= 0x200F) or (>= 0x202A and <= 0x202E) or (>= 0x2066 and <= 0x2069);
    }

    public static bool ContainsControl(string text)
    {
        // EnumerateRunes yields U+FFFD, a symbol, for an unpaired surrogate, so such text is not
        // reported by either Contains method.
        foreach (Rune scalar in text.EnumerateRunes())
        {
            if (IsControl(scalar))
            {
                return true;
            }
        }

        return false;
    }

    public static bool ContainsForbidden(string text)
    {
        foreach (Rune scalar in text.EnumerateRunes())
        {
            if (IsForbidden(scalar))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The host's UUID grammar: 8-4-4-4-12 ASCII hex digits separated by
    /// hyphens.
    /// </summary>
    public static bool TryParseUuid(string? text, out Guid id)
    {
        id = Guid.Empty;
        if (text is null || text.Length != 36)
        {
            return false;
        }

        for (int index = 0; index < 36; index++)
        {
            char value = text[index];
            bool hyphenPosition = index is 8 or 13 or 18 or 23;
            if (hyphenPosition)
            {
                if (value != '-')
                {
                    return false;
                }
            }
            else if (!char.IsAsciiHexDigit(value))
            {
                return false;
            }
        }

        // The loop has already fixed the length, hyphen positions and hex digits, so this call
        // only builds the value, and id is left empty on any failure.
        return Guid.TryParseExact(text, "D", out id);
    }

    public static string UuidString(Guid id)
    {
        // Output is always uppercase while parsing accepts either case, so a lowercase UUID comes
        // back in uppercase.
        return id.ToString("D").ToUpperInvariant();
    }

    public static string NewUuidString()
    {
        return UuidString(Guid.NewGuid());
    }
}
