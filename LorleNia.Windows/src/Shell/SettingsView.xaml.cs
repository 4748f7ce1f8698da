using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Code-behind hosting the settings cards in a two-column panel.
/// <para><b>Balanced reflow.</b> Cards keep a fixed order, so column membership must be dynamic —
/// a static split leaves whitespace under whichever column has fewer/shorter cards. On size
/// changes we pick the contiguous 2-column split that balances column heights and reassign cards
/// between the two columns in place. Because only the column attached property changes (the
/// <c>Children</c> collection is untouched), the card controls keep their identity, so radio and
/// checkbox state survives.</para>
/// <para><b>Stability rules.</b> (1) Below <c>FigmaColumnsPanel.StackBelow</c> the panel is a
/// single column — rebalancing is skipped entirely there. (2) The split depends on card heights
/// only. (3) Reassigned cards' <c>SizeChanged</c> handlers re-enter <see cref="Rebalance"/>, but by
/// then the assignment is already balanced, so only unchanged columns are compared (no-op).</para>
/// </summary>
public partial class SettingsView : UserControl
{
    private const int WideColumns = 2;

    private SettingsViewModel? Vm => DataContext as SettingsViewModel;

    public SettingsView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            SyncTextSizeRadio();
            foreach (var card in CardsPanel.Children.OfType<FrameworkElement>())
            {
                // See class XML doc for why re-entry here is safe.
                card.SizeChanged -= OnCardSizeChanged;
                card.SizeChanged += OnCardSizeChanged;
            }
        };
        DataContextChanged += (_, _) => SyncTextSizeRadio();
    }

    private void OnCardSizeChanged(object sender, SizeChangedEventArgs e) => Rebalance();
    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => Rebalance();

    private void Rebalance()
    {
        var cards = CardsPanel.Children.OfType<FrameworkElement>().ToList();
        // With no cards, or below the stacking width, the panel lays out one column, so column
        // assignments would have no effect.
        if (cards.Count == 0 || CardsPanel.ActualWidth < CardsPanel.StackBelow) return;

        // Heights are read in child order, so split[i] is the column index for cards[i]. Cards
        // that are not yet measured report 0.
        var split = FigmaBalancedPack.Contiguous(cards.Select(c => c.ActualHeight).ToList(),
            WideColumns, CardsPanel.RowGap);
        for (var i = 0; i < cards.Count; i++)
            if (FigmaColumnsPanel.GetColumn(cards[i]) != split[i])
                FigmaColumnsPanel.SetColumn(cards[i], split[i]);
    }

    private void SyncTextSizeRadio()
    {
        // With no view model, or an index outside 0 to 3, the first radio is checked.
        var index = Vm?.TextSizeIndex ?? 0;
        var radio = index switch
        {
            0 => TextSize0, 1 => TextSize1, 2 => TextSize2, 3 => TextSize3, _ => TextSize0
        };
        radio.IsChecked = true;
    }

    private void OnTextSize0Click(object sender, RoutedEventArgs e) { if (Vm != null) Vm.TextSizeIndex = 0; }
    private void OnTextSize1Click(object sender, RoutedEventArgs e) { if (Vm != null) Vm.TextSizeIndex = 1; }
    private void OnTextSize2Click(object sender, RoutedEventArgs e) { if (Vm != null) Vm.TextSizeIndex = 2; }
    private void OnTextSize3Click(object sender, RoutedEventArgs e) { if (Vm != null) Vm.TextSizeIndex = 3; }
    /// <summary>
    /// Reset reloads the view model, but nothing pushes TextSizeIndex back into the radios, so they
    /// are synced here by hand.
    /// </summary>
    private void OnResetAllClick(object sender, RoutedEventArgs e) { Vm?.Reset(); SyncTextSizeRadio(); }
}
