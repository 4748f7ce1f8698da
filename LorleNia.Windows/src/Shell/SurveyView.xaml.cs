/*
 * Routes the survey card's close, done and feedback buttons to the survey view model taken from
 * the DataContext; if the DataContext is anything else, each click does nothing.
 */
namespace LorleNia.Windows.Shell
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>Survey card; buttons run model commands.</summary>
    public partial class SurveyView : UserControl
    {
        public SurveyView() => InitializeComponent();

        private SurveyViewModel? Vm => DataContext as SurveyViewModel;

        private void OnCloseClick(object sender, RoutedEventArgs e) => Vm?.DismissWithoutAnswering();

        private void OnDoneClick(object sender, RoutedEventArgs e) => Vm?.Close();

        private void OnOpenFeedbackClick(object sender, RoutedEventArgs e) => Vm?.OpenFeedback();
    }
}
