/*
 * Shows a dimmed, always-on-top canvas over the game frame, with one draggable chip per panel, a
 * mode tab bar near the top and a toolbar near the bottom. Chip centers and sizes, the active
 * mode, undo history and the two-build link flag all live in the RepositionSession; each UI event
 * calls into the session and then redraws chips and buttons from it. A drag starts on mouse down
 * with mouse capture, moves chips only after the pointer travels 10 units, and ends through
 * LostMouseCapture. The window reports at most once, guarded by _completed: Done passes final
 * positions and mode to onDone, Escape or any other close calls onAborted, and
 * DismissWithoutSaving reports nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SelroTro.Domain.Localization;
using SelroTro.Domain.Positioning;
using SelroTro.Domain.Settings;
using SelroTro.Domain.Telemetry;

namespace LorleNia.Windows.Overlay.Reposition;

/// <summary>
/// Fullscreen transparent always-on-top window for dragging panel chips.
/// </summary>
public sealed partial class RepositionOverlayWindow : Window
{
    /// <summary>
    /// Owns every position and mode value shown here; the window keeps no copy and re-reads it
    /// after each change.
    /// </summary>
    private readonly RepositionSession _session;
    private readonly OverlaySettingsStore _settings;
    /// <summary>
    /// Receives the positions and mode returned by the session's Done, called after this window has
    /// closed.
    /// </summary>
    private readonly Action<IReadOnlyDictionary<PanelId, Point2D>, RepositionMode> _onDone;
    /// <summary>
    /// Called on Escape and by the Closed backstop, never together with _onDone.
    /// </summary>
    private readonly Action _onAborted;
    private readonly Rect2D _physicalFrame;

    /// <summary>
    /// Compared squared in OnChipMouseMove: a move of (6, 8) is exactly 10 and activates the drag,
    /// while (6, 7) gives 85 &lt; 100 and is ignored.
    /// </summary>
    private const double DragActivationDistance = 10;

    /// <summary>
    /// BuildChips iterates this table, so it decides which panels get a chip, their order on the
    /// canvas and each chip's color.
    /// </summary>
    private static readonly (PanelId Id, string Label, Color Color)[] ChipStyles =
    [
        (PanelId.PopularBuild, "Popular build", Color.FromRgb(110, 51, 230)),
        (PanelId.Matchup, "Matchup", Color.FromRgb(0, 150, 191)),
        (PanelId.Combos, "Combos", Color.FromRgb(120, 56, 240)),
        (PanelId.Cooldowns, "Cooldowns", Colors.Gray),
        (PanelId.GoldTracker, "Gold tracker", Colors.Yellow),
        (PanelId.FarmBenchmark, "Farm benchmark", Color.FromRgb(0, 199, 100)),
    ];

    private readonly Canvas _canvas = new();
    /// <summary>
    /// Filled once by BuildChips; RefreshChipPositions positions only the chips held here.
    /// </summary>
    private readonly Dictionary<PanelId, Border> _chips = new();
    /// <summary>
    /// Lets OnModeTabClicked re-check and recolor every tab when the mode changes.
    /// </summary>
    private readonly Dictionary<RepositionMode, RadioButton> _modeButtons = new();
    /// <summary>True once <see cref="Done"/> or Escape has already reported; suppresses the backstop callback.</summary>
    private bool _completed;

    /// <summary>
    /// Chip text is localized per panel; any id not listed falls back to its enum name.
    /// </summary>
    private static string ChipLabel(PanelId id) => id switch
    {
        PanelId.PopularBuild  => RiftLocalization.T("Popular build"),
        PanelId.Matchup       => RiftLocalization.T("Matchup"),
        PanelId.Combos        => RiftLocalization.T("Combos"),
        PanelId.Cooldowns     => RiftLocalization.T("Cooldowns"),
        PanelId.GoldTracker   => RiftLocalization.T("Gold tracker"),
        PanelId.FarmBenchmark     => RiftLocalization.T("Farm benchmark"),
        _ => id.ToString(),
    };

    public RepositionOverlayWindow(
        RepositionSession session,
        Rect2D gameFrame,
        Rect2D physicalFrame,
        OverlaySettingsStore settings,
        Action<IReadOnlyDictionary<PanelId, Point2D>, RepositionMode> onDone,
        Action onAborted)
    {
        _session = session;
        _settings = settings;
        _onDone = onDone;
        _onAborted = onAborted;
        _physicalFrame = physicalFrame;

        // Always left-to-right, even under an RTL locale: the whole overlay tree
        // inherits this, which keeps the mode tab bar and toolbar icon order stable.
        FlowDirection = System.Windows.FlowDirection.LeftToRight;

        // Window appearance — 45% dim backdrop
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SetResourceReference(ForegroundProperty, "HudTextPrimaryBrush");
        // The window covers the game frame exactly; width and height are clamped to at least 1 so
        // an empty frame still yields a valid window.
        Left = gameFrame.MinX;
        Top = gameFrame.MinY;
        Width = Math.Max(gameFrame.Width, 1);
        Height = Math.Max(gameFrame.Height, 1);
        Background = new SolidColorBrush(Color.FromArgb(0x73, 0x00, 0x00, 0x00)); // black @ 45%
        // The canvas matches the window size, so the centering and top offsets of both bars,
        // computed from Width and Height, land inside it.
        _canvas.Width = Width;
        _canvas.Height = Height;
        Content = _canvas;

        // Handle-based styling needs the native window, which exists only once SourceInitialized
        // fires.
        SourceInitialized += OnSourceInitialized;

        // Backstop: if the window disappears without Done or Escape (focus loss, OS dismissal, or claim
        // failure), the caller must still be able to exit reposition mode instead of staying stuck in it.
        Closed += OnClosedInternal;

        // Build chips
        BuildChips();

        // Build mode tab bar at top
        BuildModeTabBar();

        // Build toolbar at bottom
        BuildToolbar();

        // Must follow the Build calls: positioning needs the chips in _chips, and the button
        // labels are set only here until the first event.
        RefreshChipPositions();
        RefreshUndoButton();
        RefreshLinkButton();
    }

    /// <summary>
    /// Standard Win32 values: the extended-style index, the tool-window style bit, and the
    /// SetWindowPos flags that keep size and position.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x00000080L;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;

    /// <summary>
    /// As in <see cref="OverlayPanelWindow"/>: once the native window exists it is kept out of the
    /// task switcher and raised above the game. Unlike the panels it stays activatable and takes the
    /// mouse, since the chips are dragged here; Escape leaves the mode without saving.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        long exStyle = LorleNia.Windows.Interop.Win32Ex.GetWindowLongPtr(hwnd, GwlExStyle);
        // OR-ing preserves the existing extended styles and only adds the tool-window bit.
        LorleNia.Windows.Interop.Win32Ex.SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(exStyle | WsExToolWindow));
        // With NoSize and NoMove the zero coordinates are ignored, so only the z-order changes.
        LorleNia.Windows.Interop.Win32Ex.SetWindowPos(hwnd, LorleNia.Windows.Interop.Win32Ex.HWND_TOPMOST, 0, 0, 0, 0, SwpNoSize | SwpNoMove);
        PreviewKeyDown += (_, args) =>
        {
            // Ignores other keys, and Escape once a result has already been reported.
            if (args.Key != Key.Escape || _completed) return;
            // Escape reports an abort: nothing is saved, and the flag keeps the Closed backstop from
            // reporting a second time.
            args.Handled = true;
            _completed = true;
            // Close fires OnClosedInternal first, which finds _completed set and returns, so
            // _onAborted runs once, after the window is gone.
            Close();
            _onAborted();
        };
    }

    /// <summary>
    /// Any close not already reported as Done or Escape is reported as an abort.
    /// </summary>
    private void OnClosedInternal(object? sender, EventArgs e)
    {
        if (_completed) return;
        _completed = true;
        _onAborted();
    }

    /// <summary>
    /// Dismisses without invoking the panel's exit/persist callback, for external teardown paths
    /// (shutdown, game exit, removed Rift window) that run their own state cleanup. The earlier
    /// backstop guard would otherwise fire the caller's callback and race this cleanup for teardown
    /// ownership.
    /// </summary>
    public void DismissWithoutSaving()
    {
        // Setting the flag before Close makes OnClosedInternal return without calling _onAborted.
        _completed = true;
        Close();
    }

    // MARK: - Chip construction

    private void BuildChips()
    {
        foreach (var (id, _, color) in ChipStyles)
        {
            // Only the size is set here; the chip's place comes later from RefreshChipPositions.
            var size = _session.PanelSize(id);
            var chip = new Border
            {
                Width = size.Width,
                Height = size.Height,
                Background = new SolidColorBrush(Color.FromArgb(46, color.R, color.G, color.B)),
                BorderBrush = new SolidColorBrush(color),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(4),
                Child = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(5, 3, 5, 0),
                    Children =
                    {
                        new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(color) },
                        new TextBlock
                        {
                            Text = ChipLabel(id),
                            FontSize = 10,
                            FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush(color),
                            Margin = new Thickness(4, 0, 0, 0),
                        },
                    },
                },
                Cursor = Cursors.SizeAll,
            };

            var capturedId = id;
            chip.MouseLeftButtonDown += (_, e) => OnChipMouseDown(capturedId, chip, e);
            chip.MouseMove += (_, e) => OnChipMouseMove(capturedId, e);
            chip.MouseLeftButtonUp += (_, e) => OnChipMouseUp(capturedId, chip, e);
            // LostMouseCapture fires both on a normal button release and when capture is taken
            // away, so every drag ends in OnChipCaptureLost.
            chip.LostMouseCapture += (_, _) => OnChipCaptureLost(capturedId);

            _chips[id] = chip;
            _canvas.Children.Add(chip);
        }
    }

    // MARK: - Chip drag (mouse capture, not OS drag)

    private PanelId? _draggingId;
    /// <summary>
    /// Canvas point at mouse down; every move measures its offset from here, so UpdateDrag gets the
    /// total displacement, not the step since the last move.
    /// </summary>
    private Point _dragStartMouse;
    /// <summary>
    /// Once set, it stays set for the rest of the drag, even if the pointer comes back within 10
    /// units.
    /// </summary>
    private bool _dragExceededThreshold;

    private void OnChipMouseDown(PanelId id, Border chip, MouseButtonEventArgs e)
    {
        // BeginDrag runs before capture is tried, so a failed capture must be undone with EndDrag.
        _draggingId = id;
        _dragExceededThreshold = false;
        _dragStartMouse = e.GetPosition(_canvas);
        _session.BeginDrag();
        if (!chip.CaptureMouse())
        {
            // Without capture the chip never receives LostMouseCapture, leaving this drag armed forever;
            // roll back and abort rather than risk a sticky state.
            _session.EndDrag(id);
            _draggingId = null;
            return;
        }
        // Marking the press handled stops it bubbling to the canvas and window.
        e.Handled = true;
    }

    private void OnChipMouseMove(PanelId id, MouseEventArgs e)
    {
        // Ignores moves over a chip that is not being dragged, and moves after the button has
        // already been released.
        if (_draggingId != id || e.LeftButton != MouseButtonState.Pressed) return;

        var current = e.GetPosition(_canvas);
        var dx = current.X - _dragStartMouse.X;
        var dy = current.Y - _dragStartMouse.Y;

        if (!_dragExceededThreshold)
        {
            if (dx * dx + dy * dy < DragActivationDistance * DragActivationDistance) return;
            _dragExceededThreshold = true;
        }

        // Example: start (100, 100), pointer now (112, 105), so dx = 12, dy = 5 and 144 + 25 = 169
        // ≥ 100; the drag activates and the session gets (12, 5).
        _session.UpdateDrag(id, dx, dy);
        RefreshChipPositions();
        RefreshLinkButton();
    }

    private void OnChipMouseUp(PanelId id, Border chip, MouseButtonEventArgs e)
    {
        // Only the chip whose drag is armed responds to the release.
        if (_draggingId != id) return;
        chip.ReleaseMouseCapture(); // triggers LostMouseCapture → EndDrag
        e.Handled = true;
    }

    private void OnChipCaptureLost(PanelId id)
    {
        if (_draggingId != id) return;
        // EndDrag is called here and nowhere else for a captured drag, whether the button was
        // released or capture was lost some other way.
        _session.EndDrag(id);
        _draggingId = null;
        RefreshChipPositions();
        // The undo label is refreshed only when a drag ends, not on each move.
        RefreshUndoButton();
        PersistLinkedIfChanged();
    }

    private void RefreshChipPositions()
    {
        foreach (var (id, chip) in _chips)
        {
            var center = _session.ChipCenters[id];
            // Chips are placed by their center: center (400, 300) on a 200×100 chip gives left 300
            // and top 250.
            Canvas.SetLeft(chip, center.X - chip.Width / 2);
            Canvas.SetTop(chip, center.Y - chip.Height / 2);
        }
    }

    // MARK: - Mode tab bar

    private void BuildModeTabBar()
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // One tab per mode; the shared GroupName makes them mutually exclusive, and the session's
        // active mode starts checked.
        foreach (var mode in RepositionModeExtensions.AllCases)
        {
            var button = new RadioButton
            {
                GroupName = "RepositionModeTab",
                Content = ModeLabel(mode),
                IsChecked = mode == _session.ActiveMode,
                Padding = new Thickness(16, 6, 16, 6),
            };
            ApplyModeButtonColors(button, mode == _session.ActiveMode);

            var captured = mode;
            button.Click += (_, _) => OnModeTabClicked(captured);
            _modeButtons[mode] = button;
            panel.Children.Add(button);
        }

        var container = new Border
        {
            Child = panel,
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromArgb(235, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(72, 247, 188, 87)),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };

        // Centered at 5% from top
        Canvas.SetTop(container, Height * 0.05);
        // ActualWidth is known only after layout, so horizontal centering waits for SizeChanged: a
        // 300-wide bar in a 1920-wide window gets left 810.
        container.SizeChanged += (_, _) => Canvas.SetLeft(container, (Width - container.ActualWidth) / 2);

        _canvas.Children.Add(container);
    }

    private void OnModeTabClicked(RepositionMode mode)
    {
        // After the switch, all tabs are re-checked and recolored, and chips and buttons are
        // re-read from the session.
        _session.SwitchMode(mode);
        foreach (var (m, button) in _modeButtons)
        {
            button.IsChecked = m == mode;
            ApplyModeButtonColors(button, m == mode);
        }
        RefreshChipPositions();
        RefreshUndoButton();
        RefreshLinkButton();
    }

    private static void ApplyModeButtonColors(RadioButton button, bool isActive)
    {
        // The active tab is black text on amber; the others are gray on a transparent background.
        button.Foreground = isActive ? Brushes.Black : Brushes.Gray;
        button.Background = isActive
            ? new SolidColorBrush(Color.FromArgb(225, 247, 188, 87))
            : Brushes.Transparent;
    }

    // MARK: - Toolbar

    private readonly Button _linkButton = new() { Margin = new Thickness(6, 4, 6, 4) };
    private readonly Button _undoButton = new() { Margin = new Thickness(6, 4, 6, 4) };

    private void BuildToolbar()
    {
        var toolbarPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        toolbarPanel.Children.Add(new TextBlock
        {
            Text = RiftLocalization.T("Reposition Mode"),
            Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0),
        });

        _linkButton.Click += (_, _) =>
        {
            // The toggle is written to settings at once, so it is kept even if the mode is later
            // left with Escape.
            _session.SetTwoBuildLinked(!_session.TwoBuildLinked);
            PersistLinkedIfChanged();
            RefreshLinkButton();
        };
        toolbarPanel.Children.Add(_linkButton);

        _undoButton.Click += (_, _) =>
        {
            // Undo and Reset refresh chips and the undo label but not the link label.
            _session.Undo();
            RefreshChipPositions();
            RefreshUndoButton();
        };
        toolbarPanel.Children.Add(_undoButton);

        var resetButton = new Button
        {
            Content = RiftLocalization.T("⟳ Reset"),
            Margin = new Thickness(6, 4, 6, 4),
        };
        resetButton.Click += (_, _) =>
        {
            _session.Reset();
            RefreshChipPositions();
            RefreshUndoButton();
        };
        toolbarPanel.Children.Add(resetButton);

        var doneButton = new Button
        {
            Content = RiftLocalization.T("Done ✓"),
            Margin = new Thickness(6, 4, 6, 4),
            Background = new SolidColorBrush(Color.FromArgb(230, 247, 188, 87)),
            Foreground = Brushes.Black,
        };
        doneButton.Click += (_, _) =>
        {
            // The flag is set before Close so the Closed backstop stays quiet; Done is read from
            // the session before the window goes away.
            _completed = true;
            var (finalPositions, finalMode) = _session.Done();
            UsageTelemetryHooks.Feature(TelemetryFeature.PanelDrag);
            Close();
            _onDone(finalPositions, finalMode);
        };
        toolbarPanel.Children.Add(doneButton);

        var container = new Border
        {
            Child = toolbarPanel,
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Color.FromArgb(240, 5, 10, 15)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(107, 247, 188, 87)),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };

        // Toolbar top sits at 98% of the height minus 30, never negative: a 1080 height gives
        // 1058.4 − 30 = 1028.4.
        Canvas.SetTop(container, Math.Max(Height * 0.98 - 30, 0));
        container.SizeChanged += (_, _) => Canvas.SetLeft(container, (Width - container.ActualWidth) / 2);

        _canvas.Children.Add(container);
    }

    private void RefreshLinkButton()
    {
        // The label shows the session's link state, so it must be refreshed after any call that
        // can change it.
        _linkButton.Content = _session.TwoBuildLinked ? RiftLocalization.T("⫗ 2-build linked") : RiftLocalization.T("⫗ unlinked");
    }

    private void RefreshUndoButton()
    {
        // The count is formatted with N0, giving a whole number with group separators.
        _undoButton.Content = RiftLocalization.T("↩ Undo ({0:N0})", _session.UndoCount);
        // The undo button is hidden while the session has nothing to undo.
        _undoButton.Visibility = _session.UndoCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PersistLinkedIfChanged()
    {
        // The settings setter runs only when the session value differs from the stored one.
        if (_settings.TwoBuildLinked != _session.TwoBuildLinked)
            _settings.TwoBuildLinked = _session.TwoBuildLinked;
    }

    // MARK: - Helpers

    static string ModeLabel(RepositionMode mode) => mode switch
    {
        RepositionMode.SummonersRift => RiftLocalization.T("SR"),
        RepositionMode.Aram          => RiftLocalization.T("ARAM"),
        RepositionMode.Arena         => RiftLocalization.T("Arena"),
        _ => mode.ToString(),
    };
}
