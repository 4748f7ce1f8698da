/*
 * Hosts a UserControl in a borderless, topmost, non-activating WPF window whose native handle is
 * styled as a layered tool window that ignores mouse input, so clicks fall through to whatever
 * lies beneath. Input the panel should still receive goes through separate OverlayInputIsland
 * objects: one grip island, whose press, move, release and capture-loss events are re-raised as
 * the Grip events, and, unless the window is built click-through, one island per visible button.
 * SyncInputIslands recomputes every island rectangle in physical pixels from the window rectangle
 * after layout, resize, show, move and DPI changes. ShowNoActivate must succeed once to create the
 * handle before moving, sizing or island placement do anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using LorleNia.Windows.Interop;
using SelroTro.Domain.Diagnostics;
using SelroTro.Domain.Positioning;

namespace LorleNia.Windows.Overlay;

public class OverlayPanelWindow : Window
{
    /// <summary>
    /// Win32 extended-style index and flags, SetWindowPos flags, ShowWindow commands and message
    /// values used against the native handle.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x00000080L;
    private const long WsExLayered = 0x00080000L;
    private const long WsExNoActivate = 0x08000000L;
    private const long WsExTransparent = 0x00000020L;

    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    private const int SwHide = 0;
    private const int SwShowNoActivate = 4;

    private const int WmMouseActivate = 0x0021;
    private const int WmDpiChanged = 0x02E0;
    private const int MaNoActivate = 3;

    /// <summary>
    /// False when built click-through; then no button islands are made, although the window itself
    /// is mouse-transparent in both cases.
    /// </summary>
    private readonly bool _hasOwnControls;
    private readonly UserControl _content;
    private readonly Grid _root;
    private readonly Border _handle;
    /// <summary>
    /// Zero until SourceInitialized runs during the first successful Show; most public methods do
    /// nothing or return a neutral value while it is zero.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// Null until the first ApplyScale, so that first call always applies, even for a scale of 1.
    /// </summary>
    private double? _lastAppliedScale;
    /// <summary>
    /// Gates island placement: islands stay hidden while this is false, even if layout events keep
    /// firing.
    /// </summary>
    private bool _shown;
    private bool _showFailureLogged;

    public nint Hwnd => _hwnd;

    /// <summary>
    /// True for the window's own handle or any island's handle; a zero handle is never owned.
    /// </summary>
    public bool OwnsHwnd(nint hwnd)
    {
        return hwnd != IntPtr.Zero
            && (hwnd == _hwnd || _gripIsland.Owns(hwnd) || _buttonIslands.Any(i => i.Owns(hwnd)));
    }

    public event Action<Point2D>? GripPressed;
    public event Action<Point2D>? GripMoved;
    public event Action<Point2D>? GripReleased;
    public event Action? GripCaptureLost;

    /// <summary>
    /// Layout scale last applied to the root, multiplied with the DPI factor when converting
    /// content units to pixels.
    /// </summary>
    private double _scale = 1d;
    private readonly OverlayInputIsland _gripIsland = new OverlayInputIsland("Rift overlay drag grip");
    /// <summary>
    /// Button islands are reused by index and only ever appended; surplus ones are hidden rather
    /// than removed.
    /// </summary>
    private readonly List<OverlayInputIsland> _buttonIslands = new List<OverlayInputIsland>();
    /// <summary>
    /// Maps each active button island to the button it currently covers; entries are remapped on
    /// every sync.
    /// </summary>
    private readonly Dictionary<OverlayInputIsland, ButtonBase> _buttonTargets = new Dictionary<OverlayInputIsland, ButtonBase>();

    public OverlayPanelWindow(UserControl content, bool clickThrough)
    {
        // Fixes left-to-right layout so the DIP offsets used for the island rectangles are not
        // mirrored under a right-to-left culture.
        FlowDirection = FlowDirection.LeftToRight;
        _hasOwnControls = !clickThrough;
        _content = content;

        var root = new Grid();
        root.Children.Add(content);

        // Purely visual drag handle: it is not hit-testable, and drag input arrives through the
        // grip island instead.
        _handle = new Border
        {
            Width = 44d,
            Height = 14d,
            Margin = new Thickness(0d, 2d, 0d, 0d),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(7d),
            Background = new SolidColorBrush(Color.FromArgb(153, 32, 36, 44)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(176, 200, 170, 110)),
            BorderThickness = new Thickness(1d),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = "⋯",
                FontSize = 10d,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromArgb(208, 200, 170, 110)),
            },
        };
        root.Children.Add(_handle);
        _root = root;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SetResourceReference(ForegroundProperty, "HudTextPrimaryBrush");
        FontSize = 14d;
        FontFamily = new FontFamily("Segoe UI");
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);
        RenderOptions.SetClearTypeHint(this, ClearTypeHint.Auto);
        // With SizeToContent, the scale transform applied to the root grows or shrinks the window
        // itself.
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = root;
        ShowActivated = false;

        SourceInitialized += OnSourceInitialized;
        // Both layout and size changes move buttons, so islands are resynced on each;
        // LayoutUpdated can fire often, so each sync redoes the full button walk.
        LayoutUpdated += (_, _) => SyncInputIslands();
        SizeChanged += (_, _) => SyncInputIslands();

        _gripIsland.Pressed += c => GripPressed?.Invoke(c);
        _gripIsland.Moved += c => GripMoved?.Invoke(c);
        _gripIsland.Released += c => GripReleased?.Invoke(c);
        _gripIsland.CaptureLost += () => GripCaptureLost?.Invoke();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
        // Extended styles need a native handle, so they are first applied here, as soon as it
        // exists.
        ApplyExStylesAndTopmost();
    }

    private void ApplyExStylesAndTopmost()
    {
        long exStyle = Win32Ex.GetWindowLongPtr(_hwnd, GwlExStyle);
        exStyle |= WsExNoActivate | WsExLayered | WsExToolWindow;
        // Added unconditionally, so the window itself never takes mouse input; only the islands
        // do.
        exStyle |= WsExTransparent;
        Win32Ex.SetWindowLongPtr(_hwnd, GwlExStyle, new IntPtr(exStyle));
        // Re-asserts topmost without moving, resizing or activating the window.
        Win32Ex.SetWindowPos(_hwnd, Win32Ex.HWND_TOPMOST, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpNoActivate);
    }

    public void ShowNoActivate()
    {
        // No handle yet: WPF Show creates it and fires SourceInitialized, which fills in _hwnd.
        if (_hwnd == IntPtr.Zero)
        {
            try
            {
                Show();
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; _shown stays false, and each later call simply
                // tries Show again.
                if (!_showFailureLogged)
                {
                    _showFailureLogged = true;
                    FileLog.Write($"OverlayPanelWindow: first Show() FAILED (will keep retrying silently): {ex}");
                }
                return;
            }
        }
        else
        {
            // Once a handle exists, native ShowWindow with no-activate is used instead of WPF
            // Show.
            Win32Ex.ShowWindow(_hwnd, SwShowNoActivate);
        }

        // Styles and topmost are reapplied on every show, then islands are placed now that _shown
        // is true.
        ApplyExStylesAndTopmost();
        _shown = true;
        SyncInputIslands();
    }

    public void HideNative()
    {
        // Cleared first, so any sync triggered afterwards keeps the islands hidden.
        _shown = false;
        HideInputIslands();
        if (_hwnd != IntPtr.Zero)
        {
            Win32Ex.ShowWindow(_hwnd, SwHide);
        }
    }

    public bool ApplyScale(double scale)
    {
        // Changes smaller than 0.0001 are ignored and return false; for example, 1.5 followed by
        // 1.50005 returns false.
        if (_lastAppliedScale is double last && Math.Abs(last - scale) < 0.0001)
        {
            return false;
        }

        _lastAppliedScale = scale;
        _scale = scale;
        // A LayoutTransform rather than a RenderTransform, so measured size, and with it the
        // window size, follows the scale.
        _root.LayoutTransform = new ScaleTransform(scale, scale);
        return true;
    }

    public Rect2D? PhysicalRect()
    {
        if (_hwnd == IntPtr.Zero || !Win32Ex.GetWindowRect(_hwnd, out Win32Ex.RECT rect))
        {
            return null;
        }

        // GetWindowRect gives screen edges in physical pixels; these are turned into origin plus
        // width and height.
        return new Rect2D(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    public double ContentPixelsPerDip()
    {
        if (_hwnd != IntPtr.Zero)
        {
            // Pixels per content unit, combining DPI and layout scale: 150% DPI (1.5) with scale
            // 1.2 gives 1.8.
            return VisualTreeHelper.GetDpi(this).DpiScaleX * _scale;
        }
        return 1d;
    }

    public Rect2D? GripRect()
    {
        if (!_gripIsland.IsVisible)
        {
            return null;
        }
        return _gripIsland.Bounds;
    }

    public void SyncInputIslands()
    {
        // Islands are hidden when the window is not shown, has no handle, its rectangle cannot be
        // read, or it is smaller than 1×1 pixel.
        Rect2D? physical = _shown && _hwnd != IntPtr.Zero ? PhysicalRect() : null;
        if (physical is not Rect2D window || window.Width < 1d || window.Height < 1d)
        {
            HideInputIslands();
            return;
        }

        _gripIsland.Place(OverlayDragGeometry.GripIslandRect(window, ContentPixelsPerDip()));

        var buttons = new List<(ButtonBase Button, Rect2D Rect)>();
        if (_hasOwnControls)
        {
            // Only DPI is passed here: the button positions come from TransformToAncestor, which
            // already includes the root's scale transform.
            CollectButtons(_content, window, VisualTreeHelper.GetDpi(this), buttons);
        }

        for (int i = 0; i < buttons.Count; i++)
        {
            // New islands are created lazily; each one's release handler captures that island, and
            // the button is looked up through _buttonTargets at release time.
            if (i >= _buttonIslands.Count)
            {
                var island = new OverlayInputIsland("Rift overlay button");
                island.Released += c => OnButtonIslandReleased(island, c);
                _buttonIslands.Add(island);
            }

            ButtonBase target = buttons[i].Button;
            _buttonTargets[_buttonIslands[i]] = target;
            _buttonIslands[i].Place(OverlayDragGeometry.ButtonIslandRect(window, buttons[i].Rect));
        }

        // With 3 buttons last time and 1 now, islands 1 and 2 are hidden and unmapped, so a late
        // release on them does nothing.
        for (int i = buttons.Count; i < _buttonIslands.Count; i++)
        {
            _buttonIslands[i].Hide();
            _buttonTargets.Remove(_buttonIslands[i]);
        }
    }

    private void HideInputIslands()
    {
        _gripIsland.Hide();
        foreach (var island in _buttonIslands)
        {
            island.Hide();
        }
    }

    public void AbortGripGesture()
    {
        _gripIsland.Abort();
    }

    private void OnButtonIslandReleased(OverlayInputIsland island, Point2D cursor)
    {
        // Acts only if the island is mapped, the release lands inside its bounds (a release
        // dragged outside cancels, as with a normal click) and the button is enabled.
        if (!_buttonTargets.TryGetValue(island, out var button)
            || !OverlayDragGeometry.Contains(island.Bounds, cursor)
            || !button.IsEnabled)
        {
            return;
        }

        // Invoking through the automation peer performs the button's click; a peer without an
        // Invoke pattern falls back to running the Command directly.
        if (UIElementAutomationPeer.CreatePeerForElement(button)?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoker)
        {
            invoker.Invoke();
            return;
        }

        ICommand? command = button.Command;
        if (command != null && command.CanExecute(button.CommandParameter))
        {
            command.Execute(button.CommandParameter);
        }
    }

    /// <summary>
    /// Depth-first walk of the visual tree. Buttons are leaves, so buttons nested inside a button
    /// are not collected, and the walk order decides which island index each button gets.
    /// </summary>
    private void CollectButtons(DependencyObject parent, Rect2D win, DpiScale dpi, List<(ButtonBase Button, Rect2D Rect)> into)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is ButtonBase button && button.IsVisible && button.ActualWidth > 0d)
            {
                try
                {
                    // Converts the button's corners from DIPs to pixels and offsets them by the
                    // window origin: a window at (100,200) and a button at (10,20) DIPs at 1.5 DPI
                    // gives (115,230).
                    Point topLeft = button.TransformToAncestor(this).Transform(new Point(0d, 0d));
                    Point bottomRight = button.TransformToAncestor(this).Transform(new Point(button.ActualWidth, button.ActualHeight));
                    into.Add((button, new Rect2D(
                        win.MinX + topLeft.X * dpi.DpiScaleX,
                        win.MinY + topLeft.Y * dpi.DpiScaleY,
                        (bottomRight.X - topLeft.X) * dpi.DpiScaleX,
                        (bottomRight.Y - topLeft.Y) * dpi.DpiScaleY)));
                }
                catch (InvalidOperationException)
                {
                }
            }
            else
            {
                CollectButtons(child, win, dpi, into);
            }
        }
    }

    public void SetHandleEmphasis(bool on)
    {
        // Only the handle's opacity changes, from 0.75 to fully opaque.
        _handle.Opacity = on ? 1d : 0.75;
    }

    public Size2D PhysicalContentSize()
    {
        if (_hwnd == IntPtr.Zero)
        {
            return new Size2D(0d, 0d);
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // ActualWidth already reflects the scale transform through SizeToContent, so only the DPI
        // factor is applied; the size is 0×0 before the handle exists.
        return new Size2D(ActualWidth * dpi.DpiScaleX, ActualHeight * dpi.DpiScaleY);
    }

    /// <summary>
    /// Takes physical screen coordinates and keeps size and z-order; islands follow because their
    /// rectangles derive from the window rectangle.
    /// </summary>
    public void MoveTo(int x, int y)
    {
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }

        Win32Ex.SetWindowPos(_hwnd, IntPtr.Zero, x, y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
        SyncInputIslands();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WmMouseActivate:
                // Answering MA_NOACTIVATE keeps clicks from activating the window and taking focus
                // from the foreground application.
                handled = true;
                return new IntPtr(MaNoActivate);
            case WmDpiChanged:
                // handled stays false, so WPF still runs its own DPI handling after the styles are
                // reapplied and the islands resynced.
                ApplyExStylesAndTopmost();
                SyncInputIslands();
                break;
        }
        return IntPtr.Zero;
    }
}
