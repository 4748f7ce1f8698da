/*
 * Hosts the phone actions markup, and the code-behind only loads its components.
 */
using System.Windows.Controls;

namespace LorleNia.Windows.Phone.UI;

public partial class PhoneActionsView : UserControl
{
    public PhoneActionsView() => InitializeComponent();
}
