/*
 * Maps a win-rate label to one of three sentiment brushes, and defines an attached string property
 * for navigation glyphs. The converter reads the label's leading digits as a whole percentage: 55
 * and above gets the ahead tint, 48 to 54 stays secondary, and lower values get the behind tint.
 * Non-string or unparsable input also gets secondary.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace LorleNia.Windows.Shell;

[ValueConversion(typeof(string), typeof(Brush))]
public sealed class WinRateLabelToBrushConverter : IValueConverter
{
    /// <summary>
    /// Resolved once when the type is initialized, so a resource defined after that point is not
    /// picked up.
    /// </summary>
    private static readonly Brush Ahead     = ThemeBrush("HudAheadBrush",         Color.FromRgb(0x5C, 0xDE, 0x8C));
    private static readonly Brush Behind    = ThemeBrush("HudBehindBrush",        Color.FromRgb(0xF7, 0x6B, 0x6B));
    private static readonly Brush Secondary = ThemeBrush("HudTextSecondaryBrush", Color.FromRgb(0x99, 0x99, 0x99));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string s)
            return Secondary;

        // Only leading digits count, so "54.9%" reads as 54. A label starting with a non-digit
        // yields an empty string, which fails the parse.
        string intPart = new(s.TakeWhile(char.IsDigit).ToArray());
        if (!int.TryParse(intPart, NumberStyles.None, CultureInfo.InvariantCulture, out int percent))
            return Secondary;

        return percent switch
        {
            >= 55 => Ahead,
            >= 48 => Secondary,
            _ => Behind,
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>Looks the sentiment tint up in the application resources, falling
    /// back to a frozen brush of the given color when it is not defined.</summary>
    private static Brush ThemeBrush(string key, Color fallback)
    {
        if (Application.Current?.TryFindResource(key) is Brush brush)
            return brush;

        var fallbackBrush = new SolidColorBrush(fallback);
        fallbackBrush.Freeze();
        return fallbackBrush;
    }
}

/// <summary>Attached "Glyph" property: lets ListBoxItem templates paint the
/// navigation icon via the parent item's container.</summary>
public static class HudNav
{
    /// <summary>
    /// The default is the empty string, so GetGlyph returns "" for an element where it was never
    /// set.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached(
            "Glyph",
            typeof(string),
            typeof(HudNav),
            new PropertyMetadata(""));

    public static string GetGlyph(DependencyObject obj) =>
        (string)obj.GetValue(GlyphProperty);

    public static void SetGlyph(DependencyObject obj, string value) =>
        obj.SetValue(GlyphProperty, value);
}
