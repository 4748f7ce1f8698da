namespace LorleNia.Windows.Shell
{
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// The notice screen: the card's action opens the notice's action URL (download page) in the
    /// browser; Quit closes the app via the host.
    /// </summary>
    public partial class UpdateRequiredView : UserControl
    {
        public UpdateRequiredView() => InitializeComponent();

        private AvailabilityViewModel? Vm => DataContext as AvailabilityViewModel;

        private void OnDownloadClick(object sender, RoutedEventArgs e)
        {
            var url = Vm?.Notice?.ActionUrl;
            // A notice with no action URL makes the button do nothing.
            if (url is null)
            {
                return;
            }
            try
            {
                // UseShellExecute lets the operating system open the URL with the default handler.
                _ = Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
            }
            catch (System.Exception)
            {
                // Best effort — nothing to do without a browser.
            }
        }

        private void OnQuitClick(object sender, RoutedEventArgs e) => Vm?.RequestQuit();
    }
}
