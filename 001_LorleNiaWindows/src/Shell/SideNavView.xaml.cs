namespace LorleNia.Windows.Shell;

/// <summary>
/// The left tab rail of the shell.
/// </summary>
public partial class SideNavView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The rail's markup is set up by the generated InitializeComponent; no state is kept here.
    /// </summary>
    public SideNavView() { InitializeComponent(); }
}
