/*
 * Maps each tab value to the text shown for it, as a full title and a shorter one, passing most
 * labels through the translation lookup while the phone tab keeps a fixed, untranslated label. Any
 * value not listed in a switch throws ArgumentOutOfRangeException.
 */
using System;
using System.Collections.Generic;

namespace LorleNia.Windows.Shell;

public static class AppTabExtensions
{
    /// <summary>The full, localized title of a tab.</summary>
    public static string Title(this AppTab tab) => tab switch
    {
        AppTab.Live => LorleNia.Windows.Localization.TExtension.Translate("Live"),
        AppTab.Home => LorleNia.Windows.Localization.TExtension.Translate("Home"),
        AppTab.Phone => "iPhone",
        AppTab.Account => LorleNia.Windows.Localization.TExtension.Translate("Account"),
        AppTab.WhatsNew => LorleNia.Windows.Localization.TExtension.Translate("What's New"),
        AppTab.Settings => LorleNia.Windows.Localization.TExtension.Translate("Setup"),
        _ => throw new ArgumentOutOfRangeException(nameof(tab)),
    };

    /// <summary>
    /// Differs from Title only for WhatsNew, which shortens to "New"; the other five tabs return
    /// the same text as Title.
    /// </summary>
    public static string ShortTitle(this AppTab tab) => tab switch
    {
        AppTab.Live => LorleNia.Windows.Localization.TExtension.Translate("Live"),
        AppTab.Home => LorleNia.Windows.Localization.TExtension.Translate("Home"),
        AppTab.Phone => "iPhone",
        AppTab.Account => LorleNia.Windows.Localization.TExtension.Translate("Account"),
        AppTab.WhatsNew => LorleNia.Windows.Localization.TExtension.Translate("New"),
        AppTab.Settings => LorleNia.Windows.Localization.TExtension.Translate("Setup"),
        _ => throw new ArgumentOutOfRangeException(nameof(tab)),
    };

    /// <summary>
    /// Lists the six tabs in display order; a tab value absent from the two switches would throw
    /// when its title is read.
    /// </summary>
    public static readonly IReadOnlyList<AppTab> AllCases = new AppTab[] { AppTab.Live, AppTab.Home, AppTab.Phone, AppTab.Account, AppTab.WhatsNew, AppTab.Settings };
}
