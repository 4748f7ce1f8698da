using System;
using System.ComponentModel;
using System.Diagnostics;
using LorleNia.Windows.Interop;
using SelroTro.Domain.Visibility;

namespace LorleNia.Windows.Overlay;

/// <summary>
/// Reads the shop key, its modifiers and Escape from the keyboard state and drives the domain's
/// <see cref="ShopKeyPoller"/>: the shop key toggles the latch while the game has the foreground,
/// Escape and leaving the game clear it.
/// </summary>
public sealed class ShopKeyLatchPoller
{
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;

    /// <summary>The game process; an elevated game hides its key presses from a non-elevated app.</summary>
    private const string GameProcessName = "League of Legends";
    private static readonly TimeSpan ElevationRecheck = TimeSpan.FromSeconds(30);

    private readonly Func<ShopBinding> _binding;
    private readonly Func<bool> _inGame;
    private readonly Func<bool> _canDispatch;
    private readonly ShopKeyPoller _poller = new();
    private DateTime _elevationCheckedAt = DateTime.MinValue;

    public ShopKeyLatchPoller(Func<ShopBinding> binding, Func<bool> inGame, Func<bool> canDispatch)
    {
        _binding = binding;
        _inGame = inGame;
        _canDispatch = canDispatch;
    }

    /// <summary>True while the shop is latched open.</summary>
    public bool IsLatched => _poller.IsLatched;

    /// <summary>
    /// True when the game runs elevated and this app does not: the key state then never shows the
    /// game's key presses, and the tray suggests running as administrator.
    /// </summary>
    public bool LikelyElevationConflict { get; private set; }

    /// <summary>One poll of the keyboard state.</summary>
    public void Poll()
    {
        var inGame = _inGame();
        if (!inGame)
        {
            _poller.Poll(false, false, false, false);
            LikelyElevationConflict = false;
            _elevationCheckedAt = DateTime.MinValue;
            return;
        }

        var binding = _binding();
        var held = ShopModifiers.None;
        if (IsDown(VkControl)) held |= ShopModifiers.Ctrl;
        if (IsDown(VkMenu)) held |= ShopModifiers.Alt;
        if (IsDown(VkShift)) held |= ShopModifiers.Shift;
        if (IsDown(VkLWin) || IsDown(VkRWin)) held |= ShopModifiers.Win;
        // canDispatch is asked only on a key edge, so the window lookup behind it does not run on
        // every 20 ms poll.
        _poller.Poll(true, IsDown(binding.KeyCode), binding.ChordMatches(held), IsDown(Win32Ex.VK_ESCAPE), _canDispatch);

        var now = DateTime.UtcNow;
        if (now - _elevationCheckedAt >= ElevationRecheck)
        {
            _elevationCheckedAt = now;
            LikelyElevationConflict = !Environment.IsPrivilegedProcess && GameProcessDenied();
        }
    }

    // The high bit of GetAsyncKeyState is set while the key is down.
    private static bool IsDown(int vk) => vk > 0 && (Win32Ex.GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>True when a game process exists that this process may not open: it runs elevated.</summary>
    private static bool GameProcessDenied()
    {
        foreach (var process in Process.GetProcessesByName(GameProcessName))
        {
            using (process)
            {
                try
                {
                    _ = process.Handle;
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 5)
                {
                    return true;
                }
                catch (InvalidOperationException)
                {
                    // The process exited between the lookup and the open.
                }
            }
        }
        return false;
    }
}
