using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Localization;
using SelroTro.Domain.Meta;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Home tab: a two-column grid with the tier card on the left and a 320px side
/// card on the right; below 760px the side card moves under the tier card.
/// </summary>
public partial class HomeTabView : UserControl
{
    private static readonly string PatchNotesUrl =
        "https://www.leagueoflegends.com/en-us/news/tags/patch-notes/";

    // Observed so the tier groups rebuild when Entries changes: LoadAsync fills
    // Entries asynchronously, so a one-shot build at load time would see an empty list.
    private HomeTabViewModel? _observedVm;

    public HomeTabView()
    {
        InitializeComponent();
    }

    // ≥760: two columns (tier card left, side card right). <760: the side card
    // drops below the tier card, flipped here because Grid has no implicit reflow.
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // 760 is the reflow breakpoint; at exactly 760 the two-column layout is used.
        var twoCol = e.NewSize.Width >= 760;
        Grid.SetRow(SideCard, twoCol ? 0 : 1);
        Grid.SetColumn(SideCard, twoCol ? 1 : 0);
        Grid.SetColumnSpan(SideCard, twoCol ? 1 : 2);
        // The side column collapses to zero width when stacked, and the side card then spans both
        // columns.
        Col1.Width = twoCol ? new GridLength(320) : new GridLength(0);
        // The gap moves from the right of the tier card to below it, to suit where the side card
        // now sits.
        TierCard.Margin = twoCol ? new Thickness(0, 0, 20, 0) : new Thickness(0, 0, 0, 16);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The async void handler runs for each Loaded event, and a view can load again when it is
        // re-shown, so LoadAsync may run more than once.
        if (DataContext is HomeTabViewModel vm)
            await vm.LoadAsync();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model first stops it from keeping this view alive and firing
        // rebuilds into it.
        if (_observedVm != null)
            _observedVm.PropertyChanged -= OnVmPropertyChanged;
        _observedVm = DataContext as HomeTabViewModel;
        if (_observedVm != null)
            _observedVm.PropertyChanged += OnVmPropertyChanged;
        RebuildTierGroups();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null property name means all properties changed, so it rebuilds as well.
        if (e.PropertyName is nameof(HomeTabViewModel.Entries) or "" or null)
            RebuildTierGroups();
    }

    // Tier letters in display order, S→D.
    private static readonly string[] TierOrder = { "S", "A", "B", "C", "D" };

    // One group per populated tier, S→D: a colored tier badge plus the champion
    // display names, bound to TierGroupsList.
    private void RebuildTierGroups()
    {
        if (_observedVm == null)
        {
            TierGroupsList.ItemsSource = null;
            return;
        }

        var entries = _observedVm.Entries;
        var groups = new List<TierGroup>(TierOrder.Length);
        foreach (var tier in TierOrder)
        {
            // Display names, not internal codenames.
            var names = entries
                .Where(en => string.Equals(en.Tier, tier, StringComparison.OrdinalIgnoreCase))
                .Select(en => GameText.Champion(en.Champion))
                .ToList();
            // Empty tiers are skipped so no badge is shown without any champions.
            if (names.Count > 0)
                groups.Add(new TierGroup(tier, BadgeBrush(tier), names));
        }

        TierGroupsList.ItemsSource = groups;
    }

    // Theme brush per tier letter.
    private Brush BadgeBrush(string tier) => (Brush)FindResource(tier switch
    {
        "S" => "HudGoldBrush",
        "A" => "HudVioletBrush",
        "B" => "HudTealBrush",
        "C" => "HudAmberBrush",
        _ => "HudNeutralBrush",
    });

    private void OnPatchNotesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is required for a URL to open in the default browser; without it
            // Start tries to run the URL as a file.
            Process.Start(new ProcessStartInfo(PatchNotesUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No default browser registered → the click does nothing rather than crash.
        }
    }
}

/// <summary>One populated tier: its letter, badge brush and champion display names.</summary>
public sealed record TierGroup(string Tier, Brush BadgeBrush, IReadOnlyList<string> Champions);

/// <summary>
/// True when the two bound values are equal; a MetaRole also matches a
/// LanePosition that maps to it. Unset or null values never match.
/// </summary>
public sealed class FigmaSameValueConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Length < 2)
            return false;
        var left = values[0];
        var right = values[1];
        if (left is null || left == DependencyProperty.UnsetValue || right is null || right == DependencyProperty.UnsetValue)
            return false;
        // Only a MetaRole on the left with a LanePosition on the right goes through the mapping;
        // the reverse order falls through to plain Equals.
        if (left is MetaRole role && right is LanePosition lane)
            return role == lane.ToRole();
        return Equals(left, right);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
