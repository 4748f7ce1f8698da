/*
 * Code-behind for the live tab that turns a click on an expandable loading-screen player card into
 * the view model's expand toggle.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorleNia.Windows.Shell;

public partial class LiveTabView : UserControl
{
    public LiveTabView()
    {
        InitializeComponent();
    }

    private void OnPlayerCardClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks on rows that cannot expand are ignored.
        if (sender is FrameworkElement element
            && element.DataContext is LoadingPlayerRow row
            && row.IsExpandable
            && DataContext is LiveTabViewModel vm)
        {
            vm.ToggleExpandedCommand.Execute(row.Id);
        }
    }
}
