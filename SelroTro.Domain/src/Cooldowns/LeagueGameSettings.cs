using System.Globalization;

namespace SelroTro.Domain.Cooldowns;

/// <summary>
/// Reads League's own on-disk settings (game.cfg) for the cooldown display format.
/// </summary>
public static class LeagueGameSettings
{
    /// <summary>The default location of game.cfg.</summary>
    public const string GameCfgPath = @"C:\Riot Games\League of Legends\Config\game.cfg";

    /// <summary>The format game.cfg currently carries; null when the file/key can't be
    /// read (callers keep their own default).</summary>
    public static CdTimeFormat? CooldownFormat(string? path = null)
    {
        string text;
        // Any read failure returns null rather than throwing, so a missing install leaves the
        // caller's default in place.
        try { text = File.ReadAllText(path ?? GameCfgPath); }
        catch { return null; }
        return ParseCooldownFormat(text);
    }

    /// <summary>The NumericCooldownFormat line of a game.cfg's text, converted; null
    /// when no line carries a parsable value.</summary>
    public static CdTimeFormat? ParseCooldownFormat(string fileContents)
    {
        // Splitting on both CR and LF with empty entries dropped handles both CRLF and LF line
        // endings.
        foreach (string line in fileContents.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is limited to 2 so a value containing '=' stays whole. The key must match
            // exactly after trimming.
            string[] parts = line.Split('=', 2);
            if (parts.Length != 2 || parts[0].Trim() != "NumericCooldownFormat") continue;
            // A matching line with an unparsable value is skipped, and the search continues with
            // the next matching line.
            if (int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int raw))
                return CdTimeFormatExtensions.FromNumericCooldownFormat(raw);
        }
        return null;
    }
}
