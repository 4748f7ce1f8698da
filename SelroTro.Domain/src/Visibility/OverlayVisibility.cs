/*
 * Shows the overlay only when the user enabled it and a game is running, and then only if Always
 * is set or an active Tab or Shop trigger is selected.
 */
namespace SelroTro.Domain.Visibility;

public static class OverlayVisibility
{
    public static bool ShouldShow(bool userEnabled, bool inGame, VisibilityTriggers triggers,
        bool tabHeld, bool shopLatched)
    {
        if (!userEnabled || !inGame) return false;
        if (triggers.Contains(VisibilityTriggers.Always)) return true;
        if (triggers.Contains(VisibilityTriggers.Tab) && tabHeld) return true;
        if (triggers.Contains(VisibilityTriggers.Shop) && shopLatched) return true;
        return false;
    }
}
