using System.Windows;
using System.Windows.Controls;
using LorleNia.Windows.Shell;
using static LorleNia.Windows.Shell.DomainText;

namespace LorleNia.Windows.Overlay.Panels;

/// <summary>
/// "Buy habits" panel: a verdict pill, the recommended path (starter, path,
/// alternative and recipe strips, plus a boots tile), the rune row underneath,
/// and a "Shortlist" of counter items with its caption.
/// </summary>
public partial class MatchupPanelView : UserControl
{
    public MatchupPanelView() => InitializeComponent();
}

/// <summary>
/// One shortlisted counter item with its reason line, whether the player
/// already owns it, and — when known — its numeric id and icon URL. Both
/// default to "not yet known".
/// </summary>
public sealed record CounterItemRow(string Name, string ReasonOrOwned, bool Owned, int Id = 0, string? IconUrl = null);
