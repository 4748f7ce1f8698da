using System;
using System.Globalization;
using System.Windows.Data;
using LorleNia.Windows.Localization;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Multiplies the baseline size by a bound scale factor; a scale of 1.5 gives 19.5.
/// </summary>
[ValueConversion(typeof(double), typeof(double))]
public sealed class ScaleToFontSizeConverter : IValueConverter
{
    private const double BaselineFontSize = 13;

    /// <summary>
    /// Any non-double value, including null, falls back to the unscaled 13 rather than failing the
    /// binding.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is double scale ? BaselineFontSize * scale : BaselineFontSize;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Formats the localized string named by the converter parameter with the bound
/// value. A LanePosition value is resolved to its role display word first; a null
/// or empty value yields null.
/// </summary>
[ValueConversion(typeof(object), typeof(string))]
public sealed class LocalizedFormatConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Lane values are turned into their role word before formatting, so the format string
        // receives text, not the enum name.
        if (value is LanePosition lane)
            value = LaneRoleTextConverter.Text(lane);

        // A missing key, a null value or an empty string all yield null, so the bound text stays
        // unset instead of showing a half-filled format.
        return parameter is string key && value is not null && (value is not string s || s.Length > 0)
            ? TExtension.Translate(key, value)
            : null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Converts a LanePosition into its canonical role display word.</summary>
[ValueConversion(typeof(LanePosition), typeof(string))]
public sealed class LaneRoleTextConverter : IValueConverter
{
    /// <summary>
    /// Shared with LocalizedFormatConverter so both converters produce the same role word for a
    /// lane.
    /// </summary>
    internal static string Text(LanePosition lane) => DomainText.Role(lane.ToRole());

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is LanePosition lane ? Text(lane) : value;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
