/*
 * Declares P/Invoke signatures into user32, shell32, shcore and dwmapi, with the structs and
 * constants those calls take, so callers pass them straight through. Everything is static and
 * holds no state. Each extern maps one native function, and each numeric constant is the Win32
 * value that function expects. Handles from CreatePopupMenu and ExtractIcon stay owned by the
 * caller, who frees them with DestroyMenu and DestroyIcon from this same class.
 */
using System.Runtime.InteropServices;

namespace LorleNia.Windows.Interop;

/// <summary>
/// The Win32 calls, structs and constants the app's windows use: window placement and styles,
/// mouse capture, key state, monitor DPI, the title-bar theme, the notification-area icon and its
/// popup menu, and finding the game window.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Win32Ex
{
    /// <summary>
    /// Sequential layout keeps X then Y as two 32-bit ints, the native POINT layout, so the struct
    /// can go by value to MonitorFromPoint or by ref to ClientToScreen.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Same field order as the native RECT. Right and Bottom lie just past the rectangle, so width
    /// is Right minus Left: Left 100 and Right 400 give 300.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>NOTIFYICONDATAW (the fields up to the balloon icon; cbSize = its marshalled size).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        /// <summary>
        /// ByValTStr with SizeConst marshals a fixed inline buffer of that many UTF-16 chars,
        /// terminator included, so a longer tip is cut to fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        /// <summary>
        /// In the native struct this field shares its storage with the balloon timeout.
        /// </summary>
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    // ShowWindow
    public const int SW_HIDE = 0;
    /// <summary>
    /// Shows the window without taking activation from the current foreground window, unlike
    /// SW_SHOW.
    /// </summary>
    public const int SW_SHOWNOACTIVATE = 4;
    public const int SW_SHOW = 5;

    // Virtual keys
    public const int VK_TAB = 0x09;
    public const int VK_ESCAPE = 0x1B;

    // Monitors
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// Effective DPI is the scaled value the user has chosen: 96 at 100 percent, and 96 times 1.5
    /// gives 144 at 150 percent.
    /// </summary>
    public const int MDT_EFFECTIVE_DPI = 0;

    /// <summary>
    /// Passed as hWndInsertAfter to SetWindowPos to place a window above every non-topmost window.
    /// </summary>
    public static readonly IntPtr HWND_TOPMOST = new(-1);

    // Window messages
    public const int WM_NULL = 0x0000;
    /// <summary>
    /// WM_MOUSEACTIVATE asks whether a click should activate the window; answering MA_NOACTIVATE
    /// keeps focus where it was.
    /// </summary>
    public const int WM_MOUSEACTIVATE = 0x0021;
    public const int WM_MOUSEMOVE = 0x0200;
    public const int WM_LBUTTONDOWN = 0x0201;
    public const int WM_LBUTTONUP = 0x0202;
    public const int WM_RBUTTONUP = 0x0205;
    public const int WM_CAPTURECHANGED = 0x0215;
    /// <summary>
    /// Message ids from WM_APP upward are free for private use, such as the callback id a
    /// notification icon posts back.
    /// </summary>
    public const int WM_APP = 0x8000;
    public const int MA_NOACTIVATE = 3;

    // Notification-area icon
    public const int NIM_ADD = 0x0;
    /// <summary>
    /// The NIM_ values choose add, modify or delete as Shell_NotifyIcon's dwMessage.
    /// </summary>
    public const int NIM_MODIFY = 0x1;
    public const int NIM_DELETE = 0x2;
    /// <summary>
    /// NIF_ bits are OR-ed into uFlags to say which of the callback message, icon and tip fields
    /// Shell_NotifyIcon should read.
    /// </summary>
    public const int NIF_MESSAGE = 0x1;
    public const int NIF_ICON = 0x2;
    public const int NIF_TIP = 0x4;

    // Popup menus
    public const uint MF_STRING = 0x0000;
    /// <summary>
    /// MF_STRING is zero, so a plain item is just that value; the other MF_ flags are OR-ed onto
    /// it, as in MF_STRING | MF_CHECKED.
    /// </summary>
    public const uint MF_GRAYED = 0x0001;
    public const uint MF_CHECKED = 0x0008;
    public const uint MF_SEPARATOR = 0x0800;
    public const uint TPM_RIGHTBUTTON = 0x0002;
    public const uint TPM_NONOTIFY = 0x0080;
    /// <summary>
    /// With TPM_RETURNCMD, TrackPopupMenuEx returns the chosen item's id, or zero when the menu is
    /// dismissed, instead of posting a command message.
    /// </summary>
    public const uint TPM_RETURNCMD = 0x0100;

    // Icons
    public static readonly IntPtr IDI_APPLICATION = new(32512);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// The high bit of the result is set while the key is down, so the returned short is negative
    /// exactly then.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    /// <summary>
    /// Returns an HRESULT that is zero on success; dpiX and dpiY only hold values when that is so.
    /// </summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// Reads a window's style or another per-window value by index, at pointer width.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

    [DllImport("user32.dll")]
    public static extern IntPtr SetCapture(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ReleaseCapture();

    /// <summary>
    /// Packs the cursor position of the last retrieved message as x in the low word and y in the
    /// high word. Each is a signed 16-bit value, so positions left of or above the primary monitor
    /// stay negative when cast to short.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetMessagePos();

    /// <summary>
    /// Returns an HRESULT; attrSize is the byte size of attrValue, which is sizeof(int) for these
    /// int-valued attributes.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    // Game window
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
    public static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Queues the message and returns at once, without waiting for the target window to handle it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    // Notification-area icon and its menu
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

    /// <summary>
    /// The returned menu handle stays valid until DestroyMenu, so it must be freed after
    /// TrackPopupMenuEx returns.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern IntPtr CreatePopupMenu();

    /// <summary>
    /// uIDNewItem is the command id TrackPopupMenuEx hands back when the item is chosen; lpNewItem
    /// may be null for an MF_SEPARATOR entry.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AppendMenu(IntPtr hMenu, uint uFlags, UIntPtr uIDNewItem, string? lpNewItem);

    [DllImport("user32.dll")]
    public static extern int TrackPopupMenuEx(IntPtr hMenu, uint uFlags, int x, int y, IntPtr hWnd, IntPtr lptpm);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyMenu(IntPtr hMenu);

    /// <summary>
    /// With a null hInstance, lpIconName is a stock icon id such as IDI_APPLICATION; stock icons
    /// are shared and are not passed to DestroyIcon.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadIconW")]
    public static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

    /// <summary>
    /// The icon handle belongs to the caller and is released with DestroyIcon.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "ExtractIconW")]
    public static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(IntPtr hIcon);
}
