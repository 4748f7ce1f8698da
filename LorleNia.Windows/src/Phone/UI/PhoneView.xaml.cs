/*
 * Code-behind for the Phone section view, whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace LorleNia.Windows.Phone.UI;

/// <summary>The Phone section view.</summary>
public partial class PhoneView : UserControl
{
    public PhoneView()
    {
        InitializeComponent();
    }
}
