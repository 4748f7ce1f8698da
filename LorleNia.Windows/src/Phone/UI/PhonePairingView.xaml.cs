/*
 * Hosts the phone pairing markup, and the code-behind only loads its components.
 */
using System.Windows.Controls;

namespace LorleNia.Windows.Phone.UI;

public partial class PhonePairingView : UserControl
{
    public PhonePairingView() => InitializeComponent();
}
