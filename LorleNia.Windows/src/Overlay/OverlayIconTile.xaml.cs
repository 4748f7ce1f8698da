using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using LorleNia.Windows.Shell;
using Path = System.Windows.Shapes.Path;

namespace LorleNia.Windows.Overlay;

/// <summary>
/// A single compact icon tile: a dark-slate rounded square with a hairline
/// ring and an icon. Owned tiles cap the image at <see cref="OwnedOpacity"/>
/// and may show a mint check badge; the next planned step gains a 2px ring
/// in <see cref="NextAccent"/>.
///
/// <para>A null or failed <see cref="Url"/> shows a hexagon placeholder
/// instead of a broken image.</para>
/// </summary>
public sealed class OverlayIconTile : Border
{
    /// <summary>
    /// One shared converter serves every tile; each call passes the decode box as its parameter.
    /// </summary>
    private static readonly UrlToImageSourceConverter Converter = new();

    /// <summary>
    /// The brushes are frozen once and shared by all tiles, so no tile may change them.
    /// </summary>
    private static readonly Brush IconBg =
        Frozen(new SolidColorBrush(Color.FromRgb(0x1A, 0x1C, 0x24))); // slate
    private static readonly Brush Hairline =
        Frozen(new SolidColorBrush(Color.FromArgb(0x4D, 0xCC, 0xAB, 0x6B))); // GOLD_MID 30%
    private static readonly Brush NextOutline = Frozen(
        new SolidColorBrush(Color.FromRgb(0xC8, 0xAA, 0x6E)));
    private static readonly Brush CheckGreen = Frozen(
        new SolidColorBrush(Color.FromRgb(0x5C, 0xDE, 0x8C)));
    private static readonly Brush Glyph = Frozen(
        new SolidColorBrush(Color.FromArgb(0x59, 0x99, 0x99, 0x99)));
    private static readonly Brush CheckInk = Frozen(
        new SolidColorBrush(Color.FromRgb(0x0B, 0x0D, 0x12)));

    /// <summary>
    /// Every property change rebuilds the whole tile through Refresh, so the order in which
    /// properties are set does not matter.
    /// </summary>
    public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(
        nameof(Url), typeof(string), typeof(OverlayIconTile),
        new PropertyMetadata(null, (d, _) => ((OverlayIconTile)d).Refresh()));

    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size), typeof(double), typeof(OverlayIconTile),
        new PropertyMetadata(34.0, (d, _) => ((OverlayIconTile)d).Refresh()));

    public static readonly DependencyProperty OwnedProperty = DependencyProperty.Register(
        nameof(Owned), typeof(bool), typeof(OverlayIconTile),
        new PropertyMetadata(false, (d, _) => ((OverlayIconTile)d).Refresh()));

    public static readonly DependencyProperty IsNextProperty = DependencyProperty.Register(
        nameof(IsNext), typeof(bool), typeof(OverlayIconTile),
        new PropertyMetadata(false, (d, _) => ((OverlayIconTile)d).Refresh()));

    public static readonly DependencyProperty ImageOpacityProperty = DependencyProperty.Register(
        nameof(ImageOpacity), typeof(double), typeof(OverlayIconTile),
        new PropertyMetadata(1.0, (d, _) => ((OverlayIconTile)d).Refresh()));

    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(OverlayIconTile),
        new PropertyMetadata(null, (d, _) => ((OverlayIconTile)d).Refresh()));

    public static readonly DependencyProperty ShowOwnedBadgeProperty = DependencyProperty.Register(
        nameof(ShowOwnedBadge), typeof(bool), typeof(OverlayIconTile),
        new PropertyMetadata(true, (d, _) => ((OverlayIconTile)d).Refresh()));

    public static readonly DependencyProperty OwnedOpacityProperty = DependencyProperty.Register(
        nameof(OwnedOpacity), typeof(double), typeof(OverlayIconTile),
        new PropertyMetadata(0.4, (d, _) => ((OverlayIconTile)d).Refresh()));

    public static readonly DependencyProperty NextAccentProperty = DependencyProperty.Register(
        nameof(NextAccent), typeof(Brush), typeof(OverlayIconTile),
        new PropertyMetadata(NextOutline, (d, _) => ((OverlayIconTile)d).Refresh()));

    /// <summary>
    /// Freezing makes the shared static brushes read-only and usable across threads.
    /// </summary>
    private static Brush Frozen(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }

    private readonly Image _image;
    private readonly Path _placeholder;
    private readonly Grid _badge;
    private readonly Path _tick;
    private readonly Border _ring;
    private readonly Grid _root;
    /// <summary>
    /// The bitmap whose failure events are currently subscribed, so the next Refresh can
    /// unsubscribe them before hooking a new source.
    /// </summary>
    private BitmapSource? _hooked;

    public OverlayIconTile()
    {
        _image = new Image { Stretch = Stretch.UniformToFill, SnapsToDevicePixels = true };
        _ring = new Border { IsHitTestVisible = false };
        _root = new Grid();

        SnapsToDevicePixels = true;
        Background = IconBg;
        BorderThickness = new Thickness(0);
        Focusable = false;
        // The tile never takes focus or hit tests, so pointer input passes through to whatever
        // sits beneath it.
        IsHitTestVisible = false;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        // The "no image" glyph: a filled hexagon instead of a broken-image icon.
        _placeholder = new Path
        {
            Data = Geometry.Parse("M0,-1 L1,-0.5 L1,0.5 L0,1 L-1,0.5 L-1,-0.5 Z"),
            Fill = Glyph,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The badge starts collapsed; Refresh shows it only when the tile is owned and
        // ShowOwnedBadge is set.
        _badge = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 1, 0),
            Visibility = Visibility.Collapsed
        };
        _badge.Children.Add(new Ellipse { Fill = CheckGreen });
        _tick = new Path
        {
            Data = Geometry.Parse("M0,0.55 L0.38,0.95 L1,0"),
            Stroke = CheckInk,
            StrokeThickness = 1.3,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Fill
        };
        _badge.Children.Add(_tick);

        // Child order is the z-order: the placeholder sits under the image, the ring over both,
        // and the badge on top.
        _root.Children.Add(_placeholder);
        _root.Children.Add(_image);
        _root.Children.Add(_ring);
        _root.Children.Add(_badge);
        Child = _root;

        // Running once here applies the default size, ring, clip and placeholder before any
        // property is set.
        Refresh();
    }

    /// <summary>Raw item/manifest image URL, decoded by the converter to a box of twice the tile size.</summary>
    public string? Url
    {
        get => (string?)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    /// <summary>Square edge in DIPs.</summary>
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>Whether the player owns the item shown.</summary>
    public bool Owned
    {
        get => (bool)GetValue(OwnedProperty);
        set => SetValue(OwnedProperty, value);
    }

    /// <summary>Marks the next planned step, drawn with a 2px ring in <see cref="NextAccent"/>.</summary>
    public bool IsNext
    {
        get => (bool)GetValue(IsNextProperty);
        set => SetValue(IsNextProperty, value);
    }

    /// <summary>Resting opacity of the icon image. Owned tiles are capped at <see cref="OwnedOpacity"/>.</summary>
    public double ImageOpacity
    {
        get => (double)GetValue(ImageOpacityProperty);
        set => SetValue(ImageOpacityProperty, value);
    }

    /// <summary>Accessible name, set as AutomationProperties.Name on the tile and its image.</summary>
    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    /// <summary>Whether an owned tile shows the check badge.</summary>
    public bool ShowOwnedBadge
    {
        get => (bool)GetValue(ShowOwnedBadgeProperty);
        set => SetValue(ShowOwnedBadgeProperty, value);
    }

    /// <summary>Upper bound on the image opacity of an owned tile.</summary>
    public double OwnedOpacity
    {
        get => (double)GetValue(OwnedOpacityProperty);
        set => SetValue(OwnedOpacityProperty, value);
    }

    /// <summary>Ring brush used while <see cref="IsNext"/> is set.</summary>
    public Brush NextAccent
    {
        get => (Brush)GetValue(NextAccentProperty);
        set => SetValue(NextAccentProperty, value);
    }

    /// <summary>Tint colour of the ring, or null when the ring brush is not a solid colour.</summary>
    public Color? RingColor => (_ring.BorderBrush as SolidColorBrush)?.Color;

    /// <summary>Ring stroke width in DIPs (2 for the next tile, 1 otherwise).</summary>
    public double RingThickness => _ring.BorderThickness.Left;

    /// <summary>The owned-check badge edge in DIPs.</summary>
    public double BadgeSize => _badge.Width;

    /// <summary>True when the badge sits top-right.</summary>
    public bool BadgeIsTopRight =>
        _badge.HorizontalAlignment == HorizontalAlignment.Right
        && _badge.VerticalAlignment == VerticalAlignment.Top;

    /// <summary>True when a decoded icon bitmap is showing.</summary>
    public bool HasLoadedImage =>
        _image.Source is BitmapSource src && src.PixelWidth > 0;

    /// <summary>
    /// These read-only views report the visual state Refresh produced rather than the property
    /// values.
    /// </summary>
    public bool ShowsPlaceholder => _placeholder.Visibility == Visibility.Visible;

    public bool ShowsOwnedBadge => _badge.Visibility == Visibility.Visible;

    public double EffectiveImageOpacity => _image.Opacity;

    private void Refresh()
    {
        double size = Size;
        Width = size;
        Height = size;

        // The corner radius is 15% of the edge with a floor of 3: a 34px tile gets 5.1, and a 16px
        // tile gets 3.
        double radius = Math.Max(3.0, size * 0.15);
        CornerRadius = new CornerRadius(radius);
        _ring.CornerRadius = new CornerRadius(radius);
        _ring.BorderBrush = IsNext ? NextAccent : Hairline;
        _ring.BorderThickness = new Thickness(IsNext ? 2.0 : 1.0);

        // The image and placeholder share the frozen clip, so they are cut to the same rounded
        // square as the border.
        var clipRect = new RectangleGeometry(new Rect(0, 0, size, size), radius, radius);
        clipRect.Freeze();
        _image.Clip = clipRect;
        _placeholder.Clip = clipRect;

        // The badge is 10px from an edge of 30 upward and 8px below it; the tick is inset by a
        // quarter of the badge horizontally and 27% vertically.
        double badge = size >= 30 ? 10.0 : 8.0;
        _badge.Width = _badge.Height = badge;
        _tick.Margin = new Thickness(badge * 0.25, badge * 0.27, badge * 0.25, badge * 0.27);
        // The placeholder is 40% of the edge but never under 8: 34 gives 13.6, and 16 gives 8.
        _placeholder.Width = _placeholder.Height = Math.Max(8.0, size * 0.40);

        // A null Label becomes an empty accessible name on both the tile and its image.
        AutomationProperties.SetName(this, Label ?? "");
        AutomationProperties.SetName(_image, Label ?? "");

        // Handlers on the previous bitmap must come off first; otherwise a late failure from an
        // old URL would blank the current image.
        if (_hooked is not null)
        {
            WeakEventManager<BitmapSource, ExceptionEventArgs>.RemoveHandler(_hooked, nameof(BitmapSource.DownloadFailed), OnImageFailed);
            WeakEventManager<BitmapSource, ExceptionEventArgs>.RemoveHandler(_hooked, nameof(BitmapSource.DecodeFailed), OnImageFailed);
            _hooked = null;
        }

        // A null, empty or whitespace URL skips the converter and leaves the source null, which
        // shows the placeholder.
        ImageSource? source = null;
        if (!string.IsNullOrWhiteSpace(Url))
        {
            // Decode box: twice the tile edge in DIPs.
            string box = ((int)Math.Ceiling(size * 2.0)).ToString(CultureInfo.InvariantCulture);
            source = Converter.Convert(Url!, typeof(ImageSource), box, CultureInfo.InvariantCulture) as ImageSource;
        }
        // Only a BitmapSource can report download or decode failures, so only then are handlers
        // attached. Weak subscriptions keep a long-lived bitmap from holding the tile alive.
        if (source is BitmapSource bmp)
        {
            _hooked = bmp;
            WeakEventManager<BitmapSource, ExceptionEventArgs>.AddHandler(bmp, nameof(BitmapSource.DownloadFailed), OnImageFailed);
            WeakEventManager<BitmapSource, ExceptionEventArgs>.AddHandler(bmp, nameof(BitmapSource.DecodeFailed), OnImageFailed);
        }
        _image.Source = source;

        // Owned tiles are capped at OwnedOpacity; others use the resting ImageOpacity.
        _image.Opacity = Owned ? Math.Min(ImageOpacity, OwnedOpacity) : ImageOpacity;
        // The placeholder reflects only whether a source was produced; a later load failure turns
        // it back on through OnImageFailed.
        _placeholder.Visibility = source is null ? Visibility.Visible : Visibility.Collapsed;
        _badge.Visibility = Owned && ShowOwnedBadge ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// This swaps in the placeholder after a failed load. It does not unhook the handlers; the next
    /// Refresh does that.
    /// </summary>
    private void OnImageFailed(object? sender, ExceptionEventArgs e)
    {
        _image.Source = null;
        _placeholder.Visibility = Visibility.Visible;
    }
}
