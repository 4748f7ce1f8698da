/*
 * WPF user control whose constructor only loads the content defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorleNia.Windows.Overlay.Panels;

public partial class PopularBuildPanelView : UserControl
{
    public PopularBuildPanelView() => InitializeComponent();
}
