using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using LorleNia.Windows.Interop;
using SelroTro.Domain.Diagnostics;

namespace LorleNia.Windows;

/// <summary>One row of the tray menu. Id 0 marks a row that runs no command.</summary>
public sealed record TrayMenuItem(int Id, string Title, bool Enabled, bool Checked = false)
{
    public bool IsSeparator { get; private init; }

    public static TrayMenuItem Separator() => new(0, string.Empty, false) { IsSeparator = true };
}

/// <summary>
/// The notification-area icon. Any click on it opens the menu that <see cref="MenuBuilder"/>
/// builds at that moment; choosing a row raises <see cref="MenuItemClicked"/> with its id.
/// The icon's messages arrive through the owner window's message hook.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const int CallbackMessage = Win32Ex.WM_APP + 0x41;
    private const int IconId = 1;

    private readonly IntPtr _ownerHwnd;
    private readonly HwndSource? _source;
    private readonly IntPtr _icon;
    private readonly bool _ownsIcon;
    private string _tooltip;
    private bool _added;
    private bool _disposed;

    public TrayIcon(IntPtr ownerHwnd, string tooltip)
    {
        _ownerHwnd = ownerHwnd;
        _tooltip = tooltip;
        (_icon, _ownsIcon) = LoadAppIcon();
        _source = HwndSource.FromHwnd(ownerHwnd);
        _source?.AddHook(WndProc);
    }

    /// <summary>Builds the menu rows each time the menu opens.</summary>
    public Func<IReadOnlyList<TrayMenuItem>> MenuBuilder { private get; set; } = () => Array.Empty<TrayMenuItem>();

    /// <summary>Raised with the <see cref="TrayMenuItem.Id"/> of the chosen row.</summary>
    public event Action<int>? MenuItemClicked;

    /// <summary>Puts the icon into the notification area.</summary>
    public void Add()
    {
        var data = NewData(Win32Ex.NIF_MESSAGE | Win32Ex.NIF_ICON | Win32Ex.NIF_TIP);
        if (!Win32Ex.Shell_NotifyIcon(Win32Ex.NIM_ADD, ref data))
        {
            throw new InvalidOperationException("Shell_NotifyIcon(NIM_ADD) failed");
        }
        _added = true;
    }

    public void SetTooltip(string tooltip)
    {
        _tooltip = tooltip;
        if (!_added || _disposed) return;
        var data = NewData(Win32Ex.NIF_TIP);
        Win32Ex.Shell_NotifyIcon(Win32Ex.NIM_MODIFY, ref data);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _source?.RemoveHook(WndProc);
        if (_added)
        {
            var data = NewData(0);
            Win32Ex.Shell_NotifyIcon(Win32Ex.NIM_DELETE, ref data);
            _added = false;
        }
        if (_ownsIcon) Win32Ex.DestroyIcon(_icon);
    }

    private Win32Ex.NOTIFYICONDATA NewData(int flags) => new()
    {
        cbSize = Marshal.SizeOf<Win32Ex.NOTIFYICONDATA>(),
        hWnd = _ownerHwnd,
        uID = IconId,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        // The tip holds at most 127 characters and its terminator.
        szTip = _tooltip.Length > 127 ? _tooltip[..127] : _tooltip,
    };

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != CallbackMessage || wParam.ToInt64() != IconId) return IntPtr.Zero;
        var mouse = (int)(lParam.ToInt64() & 0xFFFF);
        if (mouse is Win32Ex.WM_LBUTTONUP or Win32Ex.WM_RBUTTONUP)
        {
            handled = true;
            ShowMenu();
        }
        return IntPtr.Zero;
    }

    private void ShowMenu()
    {
        IReadOnlyList<TrayMenuItem> items;
        try { items = MenuBuilder(); }
        catch (Exception exception)
        {
            FileLog.Write("TrayIcon: menu build failed: " + exception.GetType().Name);
            return;
        }
        if (items.Count == 0) return;

        var menu = Win32Ex.CreatePopupMenu();
        if (menu == IntPtr.Zero) return;
        try
        {
            foreach (var item in items)
            {
                if (item.IsSeparator)
                {
                    Win32Ex.AppendMenu(menu, Win32Ex.MF_SEPARATOR, UIntPtr.Zero, null);
                    continue;
                }
                var flags = Win32Ex.MF_STRING
                            | (item.Enabled ? 0u : Win32Ex.MF_GRAYED)
                            | (item.Checked ? Win32Ex.MF_CHECKED : 0u);
                Win32Ex.AppendMenu(menu, flags, (UIntPtr)(uint)Math.Max(item.Id, 0), item.Title);
            }

            Win32Ex.GetCursorPos(out var at);
            // The owner must be foreground, or the menu does not close when the user clicks elsewhere.
            Win32Ex.SetForegroundWindow(_ownerHwnd);
            var chosen = Win32Ex.TrackPopupMenuEx(menu,
                Win32Ex.TPM_RETURNCMD | Win32Ex.TPM_NONOTIFY | Win32Ex.TPM_RIGHTBUTTON,
                at.X, at.Y, _ownerHwnd, IntPtr.Zero);
            Win32Ex.PostMessage(_ownerHwnd, Win32Ex.WM_NULL, IntPtr.Zero, IntPtr.Zero);
            if (chosen > 0) MenuItemClicked?.Invoke(chosen);
        }
        finally
        {
            Win32Ex.DestroyMenu(menu);
        }
    }

    /// <summary>The executable's own icon (the app icon the build embeds), or the system's default application icon.</summary>
    private static (IntPtr Handle, bool Owned) LoadAppIcon()
    {
        var exe = Environment.ProcessPath;
        var icon = exe is null ? IntPtr.Zero : Win32Ex.ExtractIcon(IntPtr.Zero, exe, 0);
        // ExtractIcon answers 1 for a file that is not an executable and 0 for one without icons.
        if (icon.ToInt64() > 1) return (icon, true);
        return (Win32Ex.LoadIcon(IntPtr.Zero, Win32Ex.IDI_APPLICATION), false);
    }
}
