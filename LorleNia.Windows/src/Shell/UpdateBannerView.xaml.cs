namespace LorleNia.Windows.Shell;

using System.ComponentModel;
using System.Windows;
using WinControls = System.Windows.Controls;

/// <summary>
/// The auto-update banner overlay, visible only while the bundle chain has something to say —
/// checking, update ready, installing, or a failure with Retry.
/// </summary>
public partial class UpdateBannerView : WinControls.UserControl
{
    private UpdateBannerViewModel? _model;

    public UpdateBannerView()
    {
        InitializeComponent();
        // Rebinding on DataContext change moves the PropertyChanged subscription to the new model.
        DataContextChanged += (_, e) => Bind(e.NewValue as UpdateBannerViewModel);
        Loaded += (_, _) => { Bind(DataContext as UpdateBannerViewModel); RaiseAboveTakeover(); };
        // Unsubscribing on unload keeps the model from holding this view through its event.
        Unloaded += (_, _) => Bind(null);
    }

    private void Bind(UpdateBannerViewModel? model)
    {
        // Skips re-subscribing the same model, which would otherwise add a duplicate handler.
        if (ReferenceEquals(_model, model))
        {
            return;
        }
        if (_model is not null)
        {
            _model.PropertyChanged -= OnModelChanged;
        }
        _model = model;
        if (_model is not null)
        {
            _model.PropertyChanged += OnModelChanged;
        }
        RaiseAboveTakeover();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UpdateBannerViewModel.IsVisible))
        {
            RaiseAboveTakeover();
        }
    }

    /// <summary>Raises the banner's host above the content stage while the banner is visible.</summary>
    private void RaiseAboveTakeover()
    {
        if (Parent is UIElement parent)
        {
            // Z-order is set on the parent, not on this control, so the whole host sits above
            // sibling content while visible; 0 puts it back below.
            WinControls.Panel.SetZIndex(parent, _model is { IsVisible: true } ? 1 : 0);
        }
    }

    private void OnInstallNowClick(object sender, RoutedEventArgs e) => _model?.RequestInstall();

    private void OnRetryClick(object sender, RoutedEventArgs e) => _model?.RequestRetry();

    private void OnDisclosureClick(object sender, RoutedEventArgs e) => _model?.AcknowledgeDisclosure();

    private void OnDismissClick(object sender, RoutedEventArgs e) => _model?.DismissNotice();

    /// <summary>Opens the hosted release notes in the browser.</summary>
    private void OnWhatsChangedClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed for a URL to open in the default browser instead of being
            // run as an executable.
            _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://release-notes.example/changelog.html") { UseShellExecute = true });
        }
        catch (System.Exception)
        {
            // Best effort — nothing to do without a browser.
        }
    }
}
