using System.Globalization;
using LorleNia.Windows.Localization;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Friendly display label for a Win32 virtual-key code. Used by
/// <c>SettingsViewModel.ShopKeyLabel</c> for the visibility-shortcut row.
/// </summary>
public static class VkKeyLabel
{
    /// <summary>Friendly name for a Win32 virtual-key code. Letters/digits resolve to themselves;
    /// F-keys to "F1"-"F24"; common named keys and left/right modifier keys to translated names.
    /// Falls back to the hex code when nothing else fits.</summary>
    public static string Label(int vk) => vk switch
    {
        // 0x30–0x39 = '0'–'9', 0x41–0x5A = 'A'–'Z'. Virtual-key codes are ASCII-equal for these
        // ranges, so the cast yields the key's character.
        >= 0x30 and <= 0x5A => ((char)vk).ToString(),
        // 0x70–0x87 = VK_F1 … VK_F24.
        >= 0x70 and <= 0x87 => $"F{(vk - 0x70) + 1}",
        0xA0 => TExtension.Translate("Left Shift"),    // VK_LSHIFT
        0xA1 => TExtension.Translate("Right Shift"),   // VK_RSHIFT
        0xA2 => TExtension.Translate("Left Ctrl"),      // VK_LCONTROL
        0xA3 => TExtension.Translate("Right Ctrl"),     // VK_RCONTROL
        0xA4 => TExtension.Translate("Left Alt"),       // VK_LMENU
        0xA5 => TExtension.Translate("Right Alt"),      // VK_RMENU
        0x20 => TExtension.Translate("Space"),          // VK_SPACE
        0x09 => TExtension.Translate("Tab"),            // VK_TAB
        0x1B => TExtension.Translate("Esc"),            // VK_ESCAPE
        0x08 => TExtension.Translate("Backspace"),      // VK_BACK
        0x0D => TExtension.Translate("Enter"),          // VK_RETURN
        0x2E => TExtension.Translate("Delete"),         // VK_DELETE
        0x2D => TExtension.Translate("Insert"),         // VK_INSERT
        0x24 => TExtension.Translate("Home"),           // VK_HOME
        0x23 => TExtension.Translate("End"),            // VK_END
        0x21 => TExtension.Translate("Page Up"),        // VK_PRIOR
        0x22 => TExtension.Translate("Page Down"),      // VK_NEXT
        0x25 => TExtension.Translate("Left"),           // VK_LEFT
        0x26 => TExtension.Translate("Up"),             // VK_UP
        0x27 => TExtension.Translate("Right"),          // VK_RIGHT
        0x28 => TExtension.Translate("Down"),           // VK_DOWN
        // VK_NUMPAD0 … VK_NUMPAD9 (0x60–0x69), shown as e.g. "Num 5".
        >= 0x60 and <= 0x69 => TExtension.Translate("Num {0}", (vk - 0x60).ToString(CultureInfo.InvariantCulture)),
        _ => $"VK 0x{vk:X2}", // unknown key — show the raw code in hex.
    };
}
