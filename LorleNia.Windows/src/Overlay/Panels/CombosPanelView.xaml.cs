using System.Windows.Controls;

namespace LorleNia.Windows.Overlay.Panels;

/// <summary>
/// Live combos ability list.
/// </summary>
public partial class CombosPanelView : UserControl
{
    /// <summary>
    /// No code-behind yet; rows are defined only by the XAML.
    /// </summary>
    public CombosPanelView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// One combo row: its position and name.
/// </summary>
public sealed record ComboRow(int Index, string Name);
