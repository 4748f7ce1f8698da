/*
 * Cancels any pending sign-in on its PhoneViewModel whenever the account view becomes hidden.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorleNia.Windows.Phone.UI;

public partial class AccountView : UserControl
{
    public AccountView()
    {
        InitializeComponent();
        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to hidden acts, and a DataContext that isn't a PhoneViewModel is skipped.
        if (e.NewValue is bool visible && !visible)
        {
            (DataContext as PhoneViewModel)?.CancelPendingSignIn();
        }
    }
}
