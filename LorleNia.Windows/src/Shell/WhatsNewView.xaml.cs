/*
 * Lays out the What's New screen and supplies its static content. The view's only logic is a size
 * handler that moves the two content stacks between a side-by-side grid arrangement and a stacked
 * one. The content class holds one release-notes entry, quick-start steps and tips, and passes
 * every string through Translate before exposing it.
 */
namespace LorleNia.Windows.Shell;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LorleNia.Windows.Localization;
using WinControls = System.Windows.Controls;

/// <summary>
/// What's New: release notes plus a quick start and tips, taken from <see cref="WhatsNewViewModel"/>.
/// </summary>
public partial class WhatsNewView : UserControl
{
    public WhatsNewView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Two side-by-side columns from 760px up; one full-width column with the first stack on top
    /// below that.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The comparison is strict, so a 700px-wide view stacks while a view exactly 760px wide
        // keeps two columns.
        bool stacked = e.NewSize.Width < 760;
        // When stacked, the second stack moves to row 1, column 0 and spans both columns, so it
        // sits under the first; when wide, it returns to row 0, column 1.
        System.Windows.Controls.Grid.SetRow(Col2Stack, stacked ? 1 : 0);
        System.Windows.Controls.Grid.SetColumn(Col2Stack, stacked ? 0 : 1);
        System.Windows.Controls.Grid.SetColumnSpan(Col2Stack, stacked ? 2 : 1);
        // The first stack also spans both columns when stacked, so it fills the full width.
        System.Windows.Controls.Grid.SetColumnSpan(Col1Stack, stacked ? 2 : 1);
        // Column one shrinks to zero when stacked, so the column spans carry the width; when wide,
        // it is fixed at 320.
        Col1.Width = stacked ? new GridLength(0) : new GridLength(320);
        // The gap follows the layout: 16 below the first stack when stacked, and 20 to its right
        // otherwise.
        Col1Stack.Margin = stacked ? new Thickness(0, 0, 0, 16) : new Thickness(0, 0, 20, 0);
    }
}

/// <summary>One release-notes entry.</summary>
public sealed record WhatsNewEntry(string Version, string Date, IReadOnlyList<string> Notes);

/// <summary>Static content for the What's New screen and the first-run help.</summary>
public static class WhatsNewViewModel
{
    /// <summary>
    /// This getter has an expression body, so each read builds a new array, reads
    /// AppVersionInfo.Current and calls Translate again.
    /// </summary>
    public static IReadOnlyList<WhatsNewEntry> Entries => new[]
    {
        new WhatsNewEntry(
            AppVersionInfo.Current,
            "Unsigned beta".Translate(),
            new[]
            {
                "First open beta of LorleNia for Windows: Live, Home, What's New and Setup. No sign-up or invitation code.".Translate(),
                "This open beta is not code-signed, so Windows may show a security warning when you install it. Updates are still verified by LorleNia before they install.".Translate(),
                "Pick the app language in Setup. League item, champion, rune and spell names use Riot's official text for that language.".Translate(),
                "Your shop key can be a chord such as Ctrl+Alt+P, and each overlay panel can be set to Always visible.".Translate(),
                "Build recommendations use Blitz first, with OP.GG as the fallback.".Translate()
            })
    };

    /// <summary>
    /// Unlike Entries, this list is built and translated once, when the class is first initialized.
    /// </summary>
    public static readonly IReadOnlyList<string> QuickStart = new[]
    {
        "LorleNia lives in the Windows notification-area tray. Click its icon any time to open this window.".Translate(),
        "In champ select, the Live tab shows popular runes + a build for your champion.".Translate(),
        "Hold Tab to show enabled panels. Choose Always visible beside any panel in Show in game to keep it on, or enable build panels while shopping. This only controls when panels appear; you can drag a visible panel by its handle any time.".Translate(),
        "Tune which panels show and your shop key in Setup.".Translate()
    };

    /// <summary>
    /// These tips are also translated once, at class initialization.
    /// </summary>
    public static readonly IReadOnlyList<string> Tips = new[]
    {
        "Drag the small handle on any visible panel, any time. Positions are saved per game mode (SR / ARAM / Arena).".Translate(),
        "Press your shop key to pop the build panels while you shop (set the key in Setup).".Translate(),
        "LorleNia reads League’s local data. Rune Apply changes an app-owned rune page after your confirmation. Item export saves a JSON file for you to import. The app never sends game inputs.".Translate()
    };
}
