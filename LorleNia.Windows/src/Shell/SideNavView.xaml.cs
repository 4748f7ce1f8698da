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

/// <summary>An <see cref="AppTab"/>'s localized rail title; the parameter "short" asks for the narrow one.</summary>
[System.Windows.Data.ValueConversion(typeof(AppTab), typeof(string))]
public sealed class AppTabTitleConverter : System.Windows.Data.IValueConverter
{
    public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is AppTab tab ? (parameter as string == "short" ? tab.ShortTitle() : tab.Title()) : null;

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException();
}
