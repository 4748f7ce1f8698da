/*
 * Masks raw modifier bits to the four known flags, builds a label prefix in fixed Ctrl, Alt,
 * Shift, Win order, and describes a shop key binding.
 */
namespace SelroTro.Domain.Visibility;

public static class ShopModifiersExtensions
{
    public const int ValidBits = 0xF;
    /// <summary>
    /// Bits above the low four are dropped, so 0x1F becomes 0xF.
    /// </summary>
    public static ShopModifiers Mask(this int raw) => (ShopModifiers)(raw & ValidBits);
    public static string Prefix(this ShopModifiers m) =>
        (m.HasFlag(ShopModifiers.Ctrl) ? "Ctrl+" : "")
        + (m.HasFlag(ShopModifiers.Alt) ? "Alt+" : "")
        + (m.HasFlag(ShopModifiers.Shift) ? "Shift+" : "")
        + (m.HasFlag(ShopModifiers.Win) ? "Win+" : "");
}

public readonly record struct ShopBinding(int KeyCode, ShopModifiers Modifiers = ShopModifiers.None)
{
    public static bool IsModifierKey(int vk) =>
        vk is 0x10 or 0x11 or 0x12 or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5 or 0x5B or 0x5C;
    /// <summary>
    /// This is an exact match, so holding an extra modifier fails: Ctrl+Shift held does not match a
    /// Ctrl binding.
    /// </summary>
    public bool ChordMatches(ShopModifiers held) => held == Modifiers;
    public string Label(string keyName) => Modifiers.Prefix() + keyName;
}
