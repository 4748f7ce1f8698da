using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SelroTro.Domain.Localization;
using SelroTro.Domain.Meta;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Markup extension that loads a Figma-exported PNG from the application's
/// resources by its node id; yields null when the id is empty or the asset fails to load.
/// </summary>
[MarkupExtensionReturnType(typeof(ImageSource))]
public sealed class FigmaImageExtension : MarkupExtension
{
    /// <summary>Figma asset node id, e.g. "84:17".</summary>
    public string Id { get; set; } = "";

    public FigmaImageExtension() { }

    public FigmaImageExtension(string id)
    {
        Id = id;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (string.IsNullOrEmpty(Id))
            return null!;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // The id is joined into the pack URI unchanged, so it must match the resource file
            // name exactly.
            image.UriSource = new Uri("pack://application:,,,/Resources/Figma/" + Id + ".png", UriKind.Absolute);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing lets the one image be shared across templates and threads; OnLoad caching
            // has already read the stream, so nothing stays open.
            image.Freeze();
            return image;
        }
        catch (Exception)
        {
            // Missing/invalid asset → icon-less row, not a broken template.
            return null!;
        }
    }
}

/// <summary>
/// Holds a second image per rail item so templates can switch glyphs on selection without a
/// separate converter.
/// </summary>
public static class RailGlyph
{
    /// <summary>Attached image source for a rail item's selected state.</summary>
    public static readonly DependencyProperty SelectedProperty =
        DependencyProperty.RegisterAttached(
            "Selected",
            typeof(ImageSource),
            typeof(RailGlyph),
            new PropertyMetadata(null));

    public static ImageSource GetSelected(DependencyObject d) => (ImageSource)d.GetValue(SelectedProperty);
    public static void SetSelected(DependencyObject d, ImageSource v) => d.SetValue(SelectedProperty, v);
}
