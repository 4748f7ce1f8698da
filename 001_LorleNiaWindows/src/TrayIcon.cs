using System;
using System.Collections.Generic;
using System.IO;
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
    private const int CallbackMessage = 0x8000 + 0x41; // WM_APP + 0x41
    private const uint IconId = 1;

    private readonly IntPtr _ownerHwnd;
    private readonly HwndSource? _source;
    private readonly IntPtr _icon;
    private string _tooltip;
    private bool _added;
    private bool _disposed;

    public TrayIcon(IntPtr ownerHwnd, string tooltip)
    {
        _ownerHwnd = ownerHwnd;
        _tooltip = tooltip;
        _icon = LoadAppIcon();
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
        var data = NewData(Native.NIF_MESSAGE | Native.NIF_ICON | Native.NIF_TIP);
        if (!Native.Shell_NotifyIcon(Native.NIM_ADD, ref data))
        {
            throw new InvalidOperationException("Shell_NotifyIcon(NIM_ADD) failed");
        }
        _added = true;
    }

    public void SetTooltip(string tooltip)
    {
        _tooltip = tooltip;
        if (!_added || _disposed) return;
        var data = NewData(Native.NIF_TIP);
        Native.Shell_NotifyIcon(Native.NIM_MODIFY, ref data);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _source?.RemoveHook(WndProc);
        if (_added)
        {
            var data = NewData(0);
            Native.Shell_NotifyIcon(Native.NIM_DELETE, ref data);
            _added = false;
        }
        if (_icon != IntPtr.Zero) Native.DestroyIcon(_icon);
    }

    private Native.NOTIFYICONDATAW NewData(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<Native.NOTIFYICONDATAW>(),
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
        if (msg != CallbackMessage || (uint)wParam.ToInt64() != IconId) return IntPtr.Zero;
        var mouse = (int)(lParam.ToInt64() & 0xFFFF);
        if (mouse is Native.WM_LBUTTONUP or Native.WM_RBUTTONUP)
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

        var menu = Native.CreatePopupMenu();
        if (menu == IntPtr.Zero) return;
        try
        {
            foreach (var item in items)
            {
                if (item.IsSeparator)
                {
                    Native.AppendMenuW(menu, Native.MF_SEPARATOR, UIntPtr.Zero, null);
                    continue;
                }
                var flags = Native.MF_STRING
                            | (item.Enabled ? 0u : Native.MF_GRAYED)
                            | (item.Checked ? Native.MF_CHECKED : 0u);
                Native.AppendMenuW(menu, flags, (UIntPtr)(uint)Math.Max(item.Id, 0), item.Title);
            }

            Win32Ex.GetCursorPos(out var at);
            // The owner must be foreground, or the menu does not close when the user clicks elsewhere.
            Native.SetForegroundWindow(_ownerHwnd);
            var chosen = Native.TrackPopupMenuEx(menu,
                Native.TPM_RETURNCMD | Native.TPM_NONOTIFY | Native.TPM_RIGHTBUTTON,
                at.X, at.Y, _ownerHwnd, IntPtr.Zero);
            Native.PostMessageW(_ownerHwnd, 0 /* WM_NULL */, IntPtr.Zero, IntPtr.Zero);
            if (chosen > 0) MenuItemClicked?.Invoke(chosen);
        }
        finally
        {
            Native.DestroyMenu(menu);
        }
    }

    /// <summary>The small frame of the embedded app icon, or the system's default application icon.</summary>
    private static IntPtr LoadAppIcon()
    {
        try
        {
            using var stream = typeof(TrayIcon).Assembly.GetManifestResourceStream("LorleNia.Windows.AppIcon.ico");
            if (stream is not null)
            {
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                var bytes = buffer.ToArray();
                // ICONDIR: reserved, type, count; then 16-byte entries: width, height, ..., size at 8, offset at 12.
                int count = BitConverter.ToUInt16(bytes, 4);
                int best = -1, bestWidth = int.MaxValue;
                for (var i = 0; i < count; i++)
                {
                    var width = bytes[6 + i * 16] == 0 ? 256 : bytes[6 + i * 16];
                    if (width >= 16 && width < bestWidth) { best = i; bestWidth = width; }
                }
                if (best >= 0)
                {
                    var entry = 6 + best * 16;
                    var size = BitConverter.ToInt32(bytes, entry + 8);
                    var offset = BitConverter.ToInt32(bytes, entry + 12);
                    var image = new byte[size];
                    Array.Copy(bytes, offset, image, 0, size);
                    var icon = Native.CreateIconFromResourceEx(image, (uint)size, true, 0x00030000, bestWidth, bestWidth, 0);
                    if (icon != IntPtr.Zero) return icon;
                }
            }
        }
        catch (Exception exception)
        {
            FileLog.Write("TrayIcon: embedded icon unreadable: " + exception.GetType().Name);
        }
        return Native.CopyIcon(Native.LoadIconW(IntPtr.Zero, (IntPtr)32512 /* IDI_APPLICATION */));
    }

    private static class Native
    {
        public const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
        public const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4;
        public const uint MF_STRING = 0x0, MF_GRAYED = 0x1, MF_CHECKED = 0x8, MF_SEPARATOR = 0x800;
        public const uint TPM_RIGHTBUTTON = 0x2, TPM_NONOTIFY = 0x80, TPM_RETURNCMD = 0x100;
        public const int WM_LBUTTONUP = 0x202, WM_RBUTTONUP = 0x205;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NOTIFYICONDATAW
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public uint uVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATAW data);

        [DllImport("user32.dll")] public static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AppendMenuW(IntPtr menu, uint flags, UIntPtr id, string? text);
        [DllImport("user32.dll")]
        public static extern int TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr hwnd, IntPtr tpm);
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyMenu(IntPtr menu);
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessageW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern IntPtr CreateIconFromResourceEx(byte[] bits, uint size, [MarshalAs(UnmanagedType.Bool)] bool icon,
            uint version, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern IntPtr LoadIconW(IntPtr instance, IntPtr name);
        [DllImport("user32.dll")] public static extern IntPtr CopyIcon(IntPtr icon);
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyIcon(IntPtr icon);
    }
}
