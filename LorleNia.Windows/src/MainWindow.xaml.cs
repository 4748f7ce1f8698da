using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using LorleNia.Windows.Interop;
using LorleNia.Windows.Localization;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Diagnostics;
using SelroTro.Domain.Visibility;

namespace LorleNia.Windows
{
    /// <summary>
    /// Code-behind is intentionally thin: the VM owns all state. The only things wired here are
    /// (a) the "real exit" gate, so the titlebar X and Alt+F4 merely hide the app to the tray
    /// rather than terminating, while callers set <see cref="AllowRealClose"/> to opt into the
    /// actual close; and (b) translating WPF key events into the raw Win32 codes the
    /// hotkeys store (WPF Keys ≠ VK codes).
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only when this is true does closing actually end the window; otherwise the titlebar X
        /// and Alt+F4 hide it to the tray. Set it before calling Close() to really exit.
        /// </summary>
        public bool AllowRealClose { get; set; }

        /// <summary>Mirrors the settings' WindowFontScale into a LayoutTransform on the root.
        /// LayoutTransform rather than RenderTransform so a scaled window's content re-flows
        /// instead of just being blown up.</summary>
        private SettingsViewModel? _scaleSource;

        public MainWindow()
        {
            // Flow direction and language are set before InitializeComponent so the parsed XAML
            // tree inherits them from the start.
            FlowDirection = AppLanguage.MainFlowDirection;
            Language = AppLanguage.MainXmlLanguage;
            InitializeComponent();
            IsVisibleChanged += OnIsVisibleChanged;
            // Covers both the first assignment of Shell.DataContext (before Show) and any
            // later swap — resubscribe to exactly the VM in play.
            DataContextChanged += OnDataContextChanged;
        }

        private MainViewModel? Vm => DataContext as MainViewModel;

        /// <summary>
        /// Unsubscribe from the old settings VM before subscribing to the new one, so a swapped
        /// DataContext leaves no stale handler that would keep rescaling from outdated settings.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_scaleSource is not null)
                _scaleSource.PropertyChanged -= OnSettingsChanged;
            _scaleSource = (e.NewValue as MainViewModel)?.Settings;
            if (_scaleSource is not null)
                _scaleSource.PropertyChanged += OnSettingsChanged;
            ApplyScale();
        }

        private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property changed, so the scale is
            // reapplied in that case too.
            if (e.PropertyName is nameof(SettingsViewModel.WindowFontScale) or null or "")
                ApplyScale();
        }

        private void ApplyScale()
        {
            var s = _scaleSource?.WindowFontScale ?? 1.0;
            // NaN and values below 1.0 fall back to 1.0, so the window is never shrunk or given an
            // invalid transform. For example, 0.8 or NaN renders at 1.0, while 1.25 scales by
            // 1.25.
            if (double.IsNaN(s) || s < 1.0) s = 1.0; // the VM clamp is authoritative; this is bedrock
            // Scales within 0.001 of 1.0 use the shared identity transform instead of allocating a
            // ScaleTransform that would do nothing.
            ScaleRoot.LayoutTransform = Math.Abs(s - 1.0) < 0.001
                ? Transform.Identity
                : new ScaleTransform(s, s);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // DWMWA_USE_IMMERSIVE_DARK_MODE (=20): a DARK title bar instead of WPF's default
            // white — so the window chrome reads as part of the same dark UI.
            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle can still be zero at this point; in that case the dark title bar is
            // skipped rather than calling DWM with a null window.
            if (hwnd != IntPtr.Zero)
            {
                int on = 1;
                Win32Ex.DwmSetWindowAttribute(hwnd, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref on, sizeof(int));
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling and hiding keeps the window object and its HWND alive, so a later
            // ShowNoActivate can reveal it through the native path.
            if (!AllowRealClose)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnClosing(e);
        }

        // Forwards the main window's visibility transitions to the VM.
        private void OnIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = Vm;
            if (vm is null) return;
            try
            {
                // This fires on every show and hide, including hides triggered by OnClosing.
                if (IsVisible) vm.OnWindowShown();
                else vm.OnWindowHidden();
            }
            catch (Exception ex)
            {
                // Log only — the View loses no state from a missed visibility notification.
                FileLog.Write($"MainWindow: OnIsVisibleChanged handler failed (IsVisible={IsVisible}): {ex}");
            }
        }

        /// <summary>
        /// Show WITHOUT activating, so a reveal never steals focus from the game. Once the HWND
        /// exists the reveal is done by Win32 ShowWindow(SW_SHOWNOACTIVATE) directly; first use
        /// still goes through WPF Show() (with ShowActivated off) to create the HWND.
        /// </summary>
        public void ShowNoActivate()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
            {
                // First use: create the HWND through WPF without activating it.
                var prev = ShowActivated;
                // The previous ShowActivated value is restored in finally, so later ordinary
                // Show() calls keep their normal activation behaviour.
                ShowActivated = false;
                try
                {
                    Show();
                }
                catch (Exception e)
                {
                    // If the first Show() throws, force the native no-activate show directly
                    // so the fallback cannot re-enter WPF's failing show path.
                    FileLog.Write($"MainWindow: ShowNoActivate first show FAILED — forcing native show. {e}");
                    try
                    {
                        // EnsureHandle creates the HWND if WPF failed before creating one, so the
                        // native show always has a window to act on.
                        Win32Ex.ShowWindow(new WindowInteropHelper(this).EnsureHandle(), Win32Ex.SW_SHOWNOACTIVATE);
                    }
                    catch (Exception nativeEx)
                    {   // truly nothing more we can do
                        FileLog.Write("MainWindow: native no-activate force-show failed too: " + nativeEx.Message);
                    }
                }
                finally { ShowActivated = prev; }
                return;
            }
            Win32Ex.ShowWindow(hwnd, Win32Ex.SW_SHOWNOACTIVATE);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var s = Vm?.Settings;
            if (s is null || s.CaptureTarget == Shell.KeyCaptureTarget.None) return;
            // While a capture is in progress every key is swallowed, so hotkey keystrokes never
            // reach the window's controls.
            e.Handled = true;

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey; without
            // this step every Alt combination would be captured as the same key.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Escape always cancels the capture, so Escape by itself can never be bound as a
            // hotkey.
            if (key == Key.Escape) { s.CancelCapture(); return; }

            int vk = KeyInterop.VirtualKeyFromKey(key);
            var mods = Keyboard.Modifiers;

            ShopModifiers shop = default;
            if ((mods & ModifierKeys.Control) != 0) shop |= ShopModifiers.Ctrl;
            if ((mods & ModifierKeys.Alt) != 0) shop |= ShopModifiers.Alt;
            if ((mods & ModifierKeys.Shift) != 0) shop |= ShopModifiers.Shift;
            if ((mods & ModifierKeys.Windows) != 0) shop |= ShopModifiers.Win;
            s.ApplyCapturedKey(vk, shop);
        }
    }
}
