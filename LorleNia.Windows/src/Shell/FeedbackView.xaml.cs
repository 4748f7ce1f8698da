using System.Windows;
using System.Windows.Controls;

namespace LorleNia.Windows.Shell;

/// <summary>Feedback view; its close buttons dismiss through the view model.</summary>
public partial class FeedbackView : UserControl
{
    public FeedbackView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A DataContext that is not a FeedbackViewModel makes the click a no-op.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        (DataContext as FeedbackViewModel)?.Close();
    }
}
