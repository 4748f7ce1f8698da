/*
 * Code-behind for the cooldowns panel user control. Its constructor only calls InitializeComponent
 * to load the matching XAML, and the class holds no logic of its own.
 */
using SelroTro.Domain.Live;
using LorleNia.Windows.Overlay;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;
using SelroTro.Domain.Localization;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Combos;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Settings;
using SelroTro.Domain.Cooldowns;
using SelroTro.Domain.Workspace;
using System.Windows.Threading;

namespace LorleNia.Windows.Overlay.Panels;

public partial class CooldownsPanelView : System.Windows.Controls.UserControl
{
    public CooldownsPanelView()
    {
        InitializeComponent();
    }
}
