/*
 * Decides per panel whether it shows, and converts pin sets to and from comma-separated text.
 */
using System.Collections.Generic;
using System.Linq;
using SelroTro.Domain.Positioning;

namespace SelroTro.Domain.Visibility;

public static class PanelPins
{
    public static readonly IReadOnlySet<PanelId> Default = new HashSet<PanelId>() { PanelId.Cooldowns };
    public static bool OptsOutOfShop(PanelId id) => id switch
    {
        PanelId.Cooldowns => true,
        _ => false,
    };
    public static bool WantsShow(PanelId id, bool userEnabled, bool inGame,
        VisibilityTriggers triggers, bool tabHeld, bool shopLatched,
        IReadOnlySet<PanelId> pins)
    {
        if (!userEnabled || !inGame) return false;
        // A pinned panel shows in game whatever the triggers are, once the user has enabled the
        // overlay.
        if (pins.Contains(id)) return true;
        // The Cooldowns panel ignores the shop latch, so opening the shop alone won't show it, but
        // Tab or Always still can.
        var shop = OptsOutOfShop(id) ? false : shopLatched;
        return OverlayVisibility.ShouldShow(userEnabled, inGame,
            triggers, tabHeld, shop);
    }
    public static string Serialize(IEnumerable<PanelId> pins) =>
        string.Join(",", pins.Distinct().Select(p => p.RawValue()).OrderBy(s => s, System.StringComparer.Ordinal));
    public static HashSet<PanelId> Parse(string? raw)
    {
        var set = new HashSet<PanelId>();
        if (string.IsNullOrWhiteSpace(raw)) return set;
        // Tokens are trimmed and empty entries dropped; matching is case-sensitive, and a token
        // that names no panel is silently skipped.
        foreach (var token in raw.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries))
            foreach (var id in PanelIdExtensions.AllCases)
                if (System.String.Equals(id.RawValue(), token, System.StringComparison.Ordinal)) set.Add(id);
        return set;
    }
}
