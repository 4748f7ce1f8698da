/*
 * Places a nearly transparent, topmost popup window over a screen rectangle and turns left-button
 * press, drag and release on it into events that carry screen points. The window is built on the
 * first Place call, and Place, Hide and Dispose decide whether it is shown. WndProc, Hide, Abort
 * and Dispose share the _down flag. It is set on button-down and cleared on release, on losing
 * capture, or by Abort. Moved, Released and CaptureLost fire only while a press is in progress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using LorleNia.Windows.Interop;
using SelroTro.Domain.Positioning;

namespace LorleNia.Windows.Overlay;

internal sealed class OverlayInputIsland : IDisposable
{
    /// <summary>
    /// These extended styles keep the popup above other windows and off the taskbar, and stop it
    /// from taking activation when shown.
    /// </summary>
    private const int WsExTopmost = 0x00000008;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;

    private HwndSource? _source;
    private bool _down;
    private bool _visible;
    private Rect2D _rect = new(0, 0, 0, 0);

    public event Action<Point2D>? Pressed;
    public event Action<Point2D>? Moved;
    public event Action<Point2D>? Released;
    public event Action? CaptureLost;

    public OverlayInputIsland(string automationName)
    {
        AutomationName = automationName;
    }

    public string AutomationName { get; }
    public IntPtr Hwnd => _source?.Handle ?? IntPtr.Zero;
    public bool IsVisible => _visible;
    public Rect2D Bounds => _rect;

    public void Place(Rect2D bounds)
    {
        // A rectangle under one pixel on either side, such as one 0.6 wide, hides the island
        // instead of placing it.
        if (bounds.Width < 1 || bounds.Height < 1)
        {
            Hide();
            return;
        }
        EnsureCreated();
        var hwnd = Hwnd;
        if (hwnd == IntPtr.Zero) return;

        int x = (int)Math.Round(bounds.MinX);
        int y = (int)Math.Round(bounds.MinY);
        int w = Math.Max(1, (int)Math.Round(bounds.Width));
        int h = Math.Max(1, (int)Math.Round(bounds.Height));
        // Skip the move when the rounded rectangle is unchanged, so a visible
        // island does not shift while it owns pointer capture.
        var rounded = new Rect2D(x, y, w, h);
        if (_visible && rounded.MinX == _rect.MinX && rounded.MinY == _rect.MinY
            && rounded.Width == _rect.Width && rounded.Height == _rect.Height) return;
        _rect = rounded;
        // SetWindowPos with the show and no-activate flags moves, sizes and reveals the window in
        // one call without taking focus from the foreground window.
        Win32Ex.SetWindowPos(hwnd, Win32Ex.HWND_TOPMOST, x, y, w, h,
            SwpNoActivate | SwpShowWindow);
        _visible = true;
    }

    public void Hide()
    {
        // _down stays set here, so the capture-change message caused by the release clears it and
        // raises CaptureLost.
        if (_down) Win32Ex.ReleaseCapture();
        _visible = false;
        _rect = new Rect2D(0, 0, 0, 0);
        if (Hwnd != IntPtr.Zero) Win32Ex.ShowWindow(Hwnd, Win32Ex.SW_HIDE);
    }

    /// <summary>Releases pressed-state bookkeeping and mouse capture without raising a release.</summary>
    public void Abort()
    {
        if (!_down) return;
        // Clearing _down before releasing capture means the capture-change message that follows
        // finds no press and raises no CaptureLost.
        _down = false;
        Win32Ex.ReleaseCapture();
    }

    public bool Owns(IntPtr hwnd) => hwnd != IntPtr.Zero && hwnd == Hwnd;

    private void EnsureCreated()
    {
        if (_source is not null) return;
        var parameters = new HwndSourceParameters(AutomationName, 1, 1)
        {
            WindowStyle = unchecked((int)0x80000000), // WS_POPUP
            ExtendedWindowStyle = WsExTopmost | WsExToolWindow | WsExNoActivate,
            PositionX = 0,
            PositionY = 0,
            UsesPerPixelOpacity = true
        };
        // A background alpha of 2 keeps the per-pixel-opacity window almost invisible but still
        // hit-testable. Fully transparent layered pixels would let clicks pass through to the
        // window below.
        _source = new HwndSource(parameters)
        {
            RootVisual = new Border { Background = new SolidColorBrush(Color.FromArgb(0x02, 0, 0, 0)) }
        };
        _source.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case Win32Ex.WM_MOUSEACTIVATE:
                handled = true;
                return new IntPtr(Win32Ex.MA_NOACTIVATE);
            case Win32Ex.WM_LBUTTONDOWN:
            {
                handled = true;
                var p = EventPoint();
                _down = true;
                // Capture keeps move and release messages arriving when the pointer leaves the
                // rectangle mid-drag.
                Win32Ex.SetCapture(hwnd);
                Pressed?.Invoke(p);
                break;
            }
            case Win32Ex.WM_MOUSEMOVE:
                if (_down)
                {
                    handled = true;
                    Moved?.Invoke(EventPoint());
                }
                break;
            case Win32Ex.WM_LBUTTONUP:
                if (_down)
                {
                    handled = true;
                    var p = EventPoint();
                    _down = false;
                    Win32Ex.ReleaseCapture();
                    Released?.Invoke(p);
                }
                break;
            // This fires when capture moves elsewhere during a press, including through Hide. A
            // normal release has already cleared _down, so it raises nothing here.
            case Win32Ex.WM_CAPTURECHANGED:
                if (_down)
                {
                    _down = false;
                    CaptureLost?.Invoke();
                }
                break;
        }
        return IntPtr.Zero;
    }

    private static Point2D EventPoint()
    {
        // The mouse message lParam holds client coordinates; use the screen position of the message instead.
        return OverlayDragGeometry.ScreenPointFromPacked(Win32Ex.GetMessagePos());
    }

    public void Dispose()
    {
        // Abort runs first so that capture is released while the window still exists.
        Abort();
        _source?.Dispose();
        _source = null;
        _visible = false;
    }
}
