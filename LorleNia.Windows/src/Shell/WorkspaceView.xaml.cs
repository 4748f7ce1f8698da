/*
 * Manages scroll and keyboard focus in the champion workspace and its opponent picker. Opening a
 * champion saves its id and the page scroll offset, then focuses the back button. Going back, by
 * button or Escape, restores that offset and refocuses the same tile. Focus moves that depend on
 * which panes are visible run through AfterLayout. Each popup close returns focus to the picker
 * button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorleNia.Windows.Shell;

public partial class WorkspaceView : UserControl
{
    /// <summary>
    /// Gates the champion navigation and Escape handling. It has no metadata, so it defaults to
    /// false and those handlers do nothing.
    /// </summary>
    public static readonly DependencyProperty IsIdleWorkspaceProperty =
        DependencyProperty.Register(nameof(IsIdleWorkspace), typeof(bool), typeof(WorkspaceView));

    /// <summary>
    /// Set on each champion open and read back by RestoreLibrary to find the tile and scroll
    /// position to return to.
    /// </summary>
    private string? _lastChampionId;
    private double _libraryOffset;

    public bool IsIdleWorkspace
    {
        get => (bool)GetValue(IsIdleWorkspaceProperty);
        set => SetValue(IsIdleWorkspaceProperty, value);
    }

    private PublicWorkspaceViewModel? Model => DataContext as PublicWorkspaceViewModel;

    public WorkspaceView() => InitializeComponent();

    /// <summary>
    /// Returns the nearest ScrollViewer above this view in the visual tree, or null.
    /// </summary>
    private ScrollViewer? FindPageScroll()
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(this);
        while (parent is not null)
        {
            if (parent is ScrollViewer scroll)
            {
                return scroll;
            }

            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }

        return null;
    }

    private void OnChampionClick(object sender, RoutedEventArgs e)
    {
        if (!IsIdleWorkspace
            || sender is not Button { DataContext: ChampionTile tile })
        {
            return;
        }

        var scroll = FindPageScroll();
        _lastChampionId = tile.Champion.Id;
        // The offset is read now, before the queued ScrollToTop below resets it.
        _libraryOffset = scroll?.VerticalOffset ?? 0;
        AfterLayout(() =>
        {
            // Nothing is scrolled or focused unless the back button actually became visible after
            // layout.
            if (!BackToChampions.IsVisible)
            {
                return;
            }

            scroll?.ScrollToTop();
            BackToChampions.Focus();
        });
    }

    private void OnBackToChampionsClick(object sender, RoutedEventArgs e) => RestoreLibrary();

    private void RestoreLibrary()
    {
        if (!IsIdleWorkspace)
        {
            return;
        }

        AfterLayout(() =>
        {
            if (!LibraryPane.IsVisible)
            {
                return;
            }

            FindPageScroll()?.ScrollToVerticalOffset(_libraryOffset);
            var tile = Model?.Tiles.FirstOrDefault(tile => tile.Champion.Id == _lastChampionId);
            if (tile is not null
                && ChampionTiles.ItemContainerGenerator.ContainerFromItem(tile) is ContentPresenter presenter)
            {
                // ApplyTemplate builds the presenter's child so its Button exists. A missing
                // container or a non-Button child falls through to the fallback below.
                presenter.ApplyTemplate();
                if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(presenter) > 0
                    && System.Windows.Media.VisualTreeHelper.GetChild(presenter, 0) is Button button)
                {
                    button.Focus();
                    return;
                }
            }

            // Fallback focus goes to AllRoles, or to the library pane when AllRoles cannot take
            // focus.
            if (!AllRoles.Focus())
            {
                LibraryPane.Focus();
            }
        });
    }

    private void OnWorkspaceKeyDown(object sender, KeyEventArgs e)
    {
        // Escape clears the selection only when idle, with the opponent popup closed and a
        // selection present. Otherwise the event stays unhandled.
        if (e.Key != Key.Escape
            || !IsIdleWorkspace
            || OpponentPopup.IsOpen
            || Model is not { HasSelection: true } model)
        {
            return;
        }

        model.ClearChampionCommand.Execute(null);
        RestoreLibrary();
        e.Handled = true;
    }

    private void OnOpponentPickerClick(object sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }

        // Each open starts with an empty search and no selected result.
        model.OpponentSearchText = "";
        OpponentResults.SelectedIndex = -1;
        OpponentPopup.IsOpen = true;
    }

    private void OnOpponentPopupOpened(object? sender, EventArgs e)
    {
        OpponentSearch.Focus();
    }

    private void OnOpponentPickerVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Closes the popup whenever the picker is hidden, so it is not left open without its
        // button.
        if (sender is UIElement { IsVisible: false } && OpponentPopup is not null)
        {
            OpponentPopup.IsOpen = false;
        }
    }

    private void OnOpponentPopupKeyDown(object sender, KeyEventArgs e)
    {
        // Keys that match no case return early and stay unhandled for the focused control.
        switch (e.Key)
        {
            case Key.Escape:
                CloseOpponentPopup();
                break;
            case Key.Down when OpponentSearch.IsKeyboardFocusWithin && OpponentResults.Items.Count > 0:
                FocusOpponentResult(0);
                break;
            // Up from the first result, or with nothing selected, returns to the search box.
            case Key.Up when OpponentResults.IsKeyboardFocusWithin && OpponentResults.SelectedIndex <= 0:
                OpponentSearch.Focus();
                break;
            // Enter picks the only result directly. With several results it moves to the first,
            // and with none it falls to default.
            case Key.Enter when OpponentSearch.IsKeyboardFocusWithin && OpponentResults.Items.Count == 1:
                ChooseOpponent((ChampionTile)OpponentResults.Items[0]!);
                break;
            case Key.Enter when OpponentSearch.IsKeyboardFocusWithin && OpponentResults.Items.Count > 1:
                FocusOpponentResult(0);
                break;
            case Key.Enter or Key.Space when OpponentResults.IsKeyboardFocusWithin && OpponentResults.SelectedItem is ChampionTile tile:
                ChooseOpponent(tile);
                break;
            default:
                return;
        }

        e.Handled = true;
    }

    private void FocusOpponentResult(int index)
    {
        OpponentResults.SelectedIndex = index;
        OpponentResults.ScrollIntoView(OpponentResults.Items[index]!);
        // Callers pass only 0, and only after checking that the list is non-empty. UpdateLayout
        // makes the scrolled-to item's container exist so it can be focused.
        OpponentResults.UpdateLayout();
        if (OpponentResults.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item)
        {
            item.Focus();
        }
    }

    private void OnOpponentClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem { DataContext: ChampionTile result })
        {
            ChooseOpponent(result);
            e.Handled = true;
        }
    }

    private void ChooseOpponent(ChampionTile result)
    {
        if (Model is { } model)
        {
            model.Opponent = result.Champion;
        }

        CloseOpponentPopup();
    }

    private void OnClearOpponentClick(object sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            model.Opponent = null;
        }

        CloseOpponentPopup();
    }

    private void CloseOpponentPopup()
    {
        OpponentPopup.IsOpen = false;
        // Focus returns to the picker button so it does not stay inside the closed popup.
        OpponentPickerButton.Focus();
    }

    private void AfterLayout(Action action)
    {
        // Loaded priority runs after pending layout and render work, so the visibility checks see
        // the updated panes.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, action);
    }
}
