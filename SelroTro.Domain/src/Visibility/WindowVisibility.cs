namespace SelroTro.Domain.Visibility;

/// <summary>
/// Modifier keys allowed on the user's key chords.
/// </summary>
[Flags]
public enum ShopModifiers
{
    /// <summary>
    /// Values are single bits so a chord can combine several modifiers.
    /// </summary>
    None = 0,
    Ctrl = 1 << 0,
    Alt = 1 << 1,
    Shift = 1 << 2,
    Win = 1 << 3,
}

/// <summary>
/// Bitmask deciding which inputs show the in-game overlay.
/// </summary>
[Flags]
public enum VisibilityTriggers
{
    /// <summary>
    /// Triggers combine by bitwise OR; None shows the overlay on no input.
    /// </summary>
    None = 0,
    Tab = 1 << 0,
    Shop = 1 << 1,
    Always = 1 << 2,
}
