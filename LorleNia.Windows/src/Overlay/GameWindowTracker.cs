using System;
using LorleNia.Windows.Interop;

namespace LorleNia.Windows.Overlay;

/// <summary>
/// Finds the running game's window and tells whether it is in the foreground. The overlay panels
/// are laid out in the game window's client area, in physical screen pixels.
/// </summary>
public static class GameWindowTracker
{
    /// <summary>The window class of the in-game client (not the launcher).</summary>
    private const string GameWindowClass = "RiotWindowClass";

    /// <summary>The game window: its handle and its client area in screen pixels.</summary>
    public readonly record struct GameWindow(IntPtr Handle, Win32Ex.RECT Bounds);

    /// <summary>
    /// The visible, not minimised game window with a non-empty client area, or null when no game
    /// window is open.
    /// </summary>
    public static GameWindow? Locate()
    {
        var hwnd = Win32Ex.FindWindow(GameWindowClass, null);
        if (hwnd == IntPtr.Zero || !Win32Ex.IsWindowVisible(hwnd) || Win32Ex.IsIconic(hwnd)) return null;
        if (!Win32Ex.GetClientRect(hwnd, out var client)) return null;
        // The client rectangle starts at (0, 0); its origin is mapped to the screen, so borders and
        // the title bar of a windowed game are left out of the frame.
        var origin = new Win32Ex.POINT { X = 0, Y = 0 };
        if (!Win32Ex.ClientToScreen(hwnd, ref origin)) return null;
        var width = client.Right - client.Left;
        var height = client.Bottom - client.Top;
        if (width <= 0 || height <= 0) return null;
        return new GameWindow(hwnd, new Win32Ex.RECT
        {
            Left = origin.X,
            Top = origin.Y,
            Right = origin.X + width,
            Bottom = origin.Y + height,
        });
    }

    /// <summary>
    /// True when the game window, or one of the overlay's own windows (a panel, a grip or a button
    /// island the player is clicking), holds the foreground.
    /// </summary>
    public static bool IsGameForeground(GameWindow game, Func<IntPtr, bool> isOwnOverlayWindow)
    {
        var foreground = Win32Ex.GetForegroundWindow();
        if (foreground == IntPtr.Zero) return false;
        return foreground == game.Handle || isOwnOverlayWindow(foreground);
    }
}
