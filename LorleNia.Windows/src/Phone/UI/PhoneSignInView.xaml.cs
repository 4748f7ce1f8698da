using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using LorleNia.Windows;
using LorleNia.Windows.Phone.Runtime;

namespace LorleNia.Windows.Phone.UI;

/// <summary>The Phone sign-in surface: an email step and a code step.
/// Whenever the view becomes visible, or one of its steps becomes visible
/// while the view is shown, keyboard focus moves to the active field - the
/// code field when the code step is showing, otherwise the email field.</summary>
public partial class PhoneSignInView : UserControl
{
    public PhoneSignInView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                FocusActiveField();
            }
        };
    }

    private void FocusActiveField()
    {
        // Deferred to Input priority so the check runs after layout settles the step visibility;
        // focusing synchronously could land on a box that is about to hide.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (!IsVisible)
            {
                return;
            }
            // The code step wins whenever both are visible, so showing it moves focus off the
            // email box.
            var target = CodeBox.IsVisible ? CodeBox : EmailBox;
            target.Focus();
            // Keyboard.Focus follows Focus so keyboard focus lands on the box even when logical
            // focus alone would not.
            Keyboard.Focus(target);
        }));
    }

    private void OnStepVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A step turning visible while the whole view is hidden is ignored; the view's own
        // visibility handler refocuses once it shows.
        if (e.NewValue is true && IsVisible)
        {
            FocusActiveField();
        }
    }
}
