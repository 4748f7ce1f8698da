using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorleNia.Windows.Phone.UI;

/// <summary>Phone-local modal focus isolation: one shared implementation drives every Phone
/// view's sheets, code confirmations, and the sign-in card. While a child with
/// <see cref="IsolateProperty"/> true is visible, the non-isolated children of its host panel are
/// disabled; they are enabled again when no visible isolated child remains. Entry claims focus
/// once, and on exit focus returns to the control that held it before the first modal opened,
/// unless the operator has already moved focus to an enabled control inside the host.</summary>
public static class PhoneModal
{
    /// <summary>Marks a child whose direct visibility establishes a Phone modal.</summary>
    public static readonly DependencyProperty IsolateProperty =
        DependencyProperty.RegisterAttached(
            "Isolate", typeof(bool), typeof(PhoneModal),
            new PropertyMetadata(false, OnIsolateChanged));

    /// <summary>
    /// Held on the host panel: how many isolated children are currently visible, clamped at zero.
    /// </summary>
    private static readonly DependencyProperty OpenCountProperty =
        DependencyProperty.RegisterAttached(
            "OpenCount", typeof(int), typeof(PhoneModal), new PropertyMetadata(0));

    private static readonly DependencyProperty ReturnFocusProperty =
        DependencyProperty.RegisterAttached("ReturnFocus", typeof(IInputElement), typeof(PhoneModal));

    /// <summary>
    /// Held on each modal so a repeated visibility change with the same value is not counted twice.
    /// </summary>
    private static readonly DependencyProperty CountedProperty =
        DependencyProperty.RegisterAttached(
            "Counted", typeof(bool), typeof(PhoneModal), new PropertyMetadata(false));

    public static bool GetIsolate(DependencyObject d) => (bool)d.GetValue(IsolateProperty);

    public static void SetIsolate(DependencyObject d, bool value) => d.SetValue(IsolateProperty, value);

    private static void OnIsolateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement modal)
        {
            return;
        }

        // Always detach first so toggling Isolate to true twice never attaches the handler twice.
        modal.IsVisibleChanged -= OnVisibleChanged;
        if (e.NewValue is true)
        {
            modal.IsVisibleChanged += OnVisibleChanged;
        }
    }

    private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a modal whose visual parent is a Panel is handled; others are ignored.
        if (sender is not UIElement modal || VisualTreeHelperParent(modal) is not Panel host)
        {
            return;
        }

        var visible = e.NewValue is true;
        if (visible == (bool)modal.GetValue(CountedProperty))
        {
            return;
        }

        modal.SetValue(CountedProperty, visible);
        var count = (int)host.GetValue(OpenCountProperty) + (visible ? 1 : -1);
        host.SetValue(OpenCountProperty, Math.Max(0, count));
        if (visible)
        {
            // Entry claims focus once: focus already inside the modal already satisfies isolation,
            // and only focus outside the modal is claimed. The prior control is remembered for the
            // exit hand-off.
            if (count == 1)
            {
                // Only the first modal to open records the prior focus; nested modals keep the
                // outermost origin.
                modal.SetValue(ReturnFocusProperty, Keyboard.FocusedElement);
            }
            SetBackgroundEnabled(host, false);
            // Loaded priority lets the modal render before focus moves into it; focus already
            // inside is left alone.
            modal.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (!modal.IsVisible || modal.IsKeyboardFocusWithin)
                {
                    return;
                }
                modal.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            });
            return;
        }

        // Last modal closed: the background is enabled before focus is handed back, since a
        // disabled control cannot take focus.
        if (count <= 0)
        {
            SetBackgroundEnabled(host, true);
            IInputElement? returnFocus = null;
            foreach (UIElement child in host.Children)
            {
                if (child.GetValue(ReturnFocusProperty) is IInputElement returnTo)
                {
                    // The first recorded target wins, and every child's record is cleared so none
                    // lingers for the next open.
                    returnFocus ??= returnTo;
                    child.ClearValue(ReturnFocusProperty);
                }
            }
            modal.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            {
                // Idle priority lets other visibility changes settle; a modal reopened meanwhile,
                // or focus the operator placed in the host, keeps its place.
                if ((int)host.GetValue(OpenCountProperty) > 0
                    || Keyboard.FocusedElement is UIElement held
                        && held.IsVisible
                        && held.IsEnabled
                        && host.IsAncestorOf(held))
                {
                    return;
                }
                if (returnFocus is UIElement returnUi
                    && returnUi.IsVisible && returnUi.IsEnabled && returnUi.Focusable)
                {
                    returnUi.Focus();
                }
            });
            return;
        }

        // Another modal is still open, so focus goes to the first visible isolated child in panel
        // order.
        modal.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            foreach (UIElement child in host.Children)
            {
                if (GetIsolate(child) && child.IsVisible)
                {
                    child.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                    return;
                }
            }
        });
    }

    private static void SetBackgroundEnabled(Panel host, bool enabled)
    {
        foreach (UIElement child in host.Children)
        {
            // Isolated children keep their own IsEnabled so a modal never disables itself or a
            // sibling modal.
            if (!GetIsolate(child))
            {
                child.IsEnabled = enabled;
            }
        }
    }

    private static DependencyObject? VisualTreeHelperParent(UIElement element)
        => System.Windows.Media.VisualTreeHelper.GetParent(element);
}
