using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorleNia.Windows.Shell;

/// <summary>
/// One champion portrait. Cached bitmaps apply immediately; cold ones are
/// downloaded through a shared, bounded gate and dropped when the image is
/// hidden or its URL changes.
/// </summary>
public sealed class ChampionPortraitImage : System.Windows.Controls.Image
{
    /// <summary>
    /// Any URL change, including to null, reruns UpdatePortrait, which first cancels and blanks the
    /// old one.
    /// </summary>
    public static readonly DependencyProperty PortraitUrlProperty =
        DependencyProperty.Register(nameof(PortraitUrl), typeof(string),
            typeof(ChampionPortraitImage), new PropertyMetadata(null,
                (owner, _) => ((ChampionPortraitImage)owner).UpdatePortrait()));

    /// <summary>
    /// One static client for all portraits. Cookies are off, requests give up after 12 s, and a
    /// body over 1 MiB throws; the caller treats every failure as a miss.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        UseCookies = false,
    })
    {
        DefaultRequestVersion = HttpVersion.Version20,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        Timeout = TimeSpan.FromSeconds(12),
        MaxResponseContentBufferSize = 1024 * 1024,
    };
    /// <summary>
    /// At most 36 portrait downloads hold a slot at once.
    /// </summary>
    private static readonly SemaphoreSlim Slots = new(36);
    // One fetch per portrait URI, even when recycled cells leave several
    // presenters waiting for the same portrait. The semaphore above remains
    // the concurrency gate.
    private static readonly Dictionary<Uri, Task<BitmapImage>> ActiveDownloads = new();
    private static readonly UrlToImageSourceConverter LocalImage = new();
    private CancellationTokenSource? _pending;

    public string? PortraitUrl
    {
        get => (string?)GetValue(PortraitUrlProperty);
        set => SetValue(PortraitUrlProperty, value);
    }

    public ChampionPortraitImage()
    {
        // Collapsed pool cells also stay attached and Loaded. Reaching the
        // viewport and later being pooled again must invalidate the state.
        IsVisibleChanged += (_, _) => UpdatePortrait();
    }

    private async void UpdatePortrait()
    {
        // Cancel and blank first so a recycled cell never keeps showing the previous champion
        // while the new one loads.
        _pending?.Cancel();
        _pending = null;
        Source = null;

        var url = PortraitUrl;
        // Hidden, null or relative URLs leave the image blank.
        if (!IsVisible || url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            // Non-HTTP schemes are resolved locally by the converter at 96 px, with no download.
            Source = LocalImage.Convert(url, typeof(ImageSource), "96", CultureInfo.InvariantCulture)
                as ImageSource;
            return;
        }

        // Cache-warm portraits apply at once. Cold ones go through the shared
        // download gate and are decoded at 96 pixels.
        var cached = UrlToImageSourceConverter.FindCached(url, 96);
        if (cached != null)
        {
            Source = cached;
            return;
        }

        var request = new CancellationTokenSource();
        try
        {
            // Stored so the next update can cancel this request.
            _pending = request;
            try
            {
                var bitmap = await LoadPortraitAsync(url, uri, request.Token);
                // A newer update may have cancelled this one while it waited; its result must not
                // overwrite the newer state.
                if (!request.IsCancellationRequested) Source = bitmap;
            }
            catch (Exception)
            {
                // Cold-art misses are ordinary; recycled cells cancel smoothly.
            }
            finally
            {
                // Clear only if no newer request has replaced this one.
                if (ReferenceEquals(_pending, request)) _pending = null;
            }
        }
        finally { request.Dispose(); }
    }

    private static async Task<BitmapImage> LoadPortraitAsync(string url, Uri uri,
        CancellationToken waiting)
    {
        // Joining an existing download takes no slot, and this caller's token does not cancel the
        // join.
        if (ActiveDownloads.TryGetValue(uri, out var joined)) return await joined;

        // Cancellation while queued throws before a slot is taken, so no Release is owed.
        await Slots.WaitAsync(waiting);
        try
        {
            waiting.ThrowIfCancellationRequested();
            // Another caller may have finished this URL while we waited for a slot.
            var completed = UrlToImageSourceConverter.FindCached(url, 96);
            if (completed != null) return completed;
            // Checked again because the dictionary may have gained this URI during the wait.
            if (ActiveDownloads.TryGetValue(uri, out joined)) return await joined;

            // The semaphore owns download lifetime so offscreen recycled cells
            // cannot spend all 36 HTTP permits before a visible portrait starts.
            var active = Task.Run(() => FetchPortraitAsync(uri));
            ActiveDownloads.Add(uri, active);
            try
            {
                var bitmap = await active;
                // Cache before removing the active entry so later lookups find either the task or
                // the bitmap.
                UrlToImageSourceConverter.Remember(url, 96, bitmap);
                return bitmap;
            }
            finally { ActiveDownloads.Remove(uri); }
        }
        finally { Slots.Release(); }
    }

    private static async Task<BitmapImage> FetchPortraitAsync(Uri uri)
    {
        // Keep the portrait off the UI thread. The response is read into a
        // seekable buffer because BitmapImage requires seeking. The HttpClient
        // buffer is capped at 1 MiB and disposed right after decoding.
        using MemoryStream stream = new(
            await Client.GetByteArrayAsync(uri).ConfigureAwait(false), writable: false);
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad decodes all bytes during EndInit, so the stream can be disposed on return.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 96;
        image.StreamSource = stream;
        image.EndInit();
        // Frozen so the bitmap built on a pool thread can be used by the UI thread.
        image.Freeze();
        return image;
    }
}

/// <summary>
/// WrapPanel that sets the LoadPortrait flag only on children in the rows
/// that intersect the enclosing scroll viewports, plus the next row below.
/// </summary>
public sealed class ChampionPortraitPanel : WrapPanel
{
    public static readonly DependencyProperty LoadPortraitProperty =
        DependencyProperty.RegisterAttached("LoadPortrait", typeof(bool),
            typeof(ChampionPortraitPanel), new PropertyMetadata(false));

    public static bool GetLoadPortrait(DependencyObject target) =>
        (bool)target.GetValue(LoadPortraitProperty);

    public static void SetLoadPortrait(DependencyObject target, bool value) =>
        target.SetValue(LoadPortraitProperty, value);

    /// <summary>
    /// Kept so OnUnloaded can unsubscribe exactly what OnLoaded subscribed.
    /// </summary>
    private readonly List<ScrollViewer> _scrollViewers = new();
    private readonly List<ScrollContentPresenter> _viewports = new();
    private bool _queued;

    public ChampionPortraitPanel()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // A hidden panel drops every load flag; showing it again re-evaluates.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) QueueUpdate();
            else ClearPortraits();
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Every ancestor viewer counts; with nested scrolling, the visible area is the overlap of
        // all of them.
        for (var parent = VisualTreeHelper.GetParent(this); parent != null;
             parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ScrollContentPresenter viewport) _viewports.Add(viewport);
            if (parent is ScrollViewer scrollViewer)
            {
                _scrollViewers.Add(scrollViewer);
                scrollViewer.ScrollChanged += OnScrollChanged;
            }
        }
        QueueUpdate();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        foreach (var scrollViewer in _scrollViewers)
            scrollViewer.ScrollChanged -= OnScrollChanged;
        _scrollViewers.Clear();
        _viewports.Clear();
        ClearPortraits();
    }

    private void ClearPortraits()
    {
        foreach (UIElement child in InternalChildren)
        {
            // ClearValue returns the flag to its default false.
            if (GetLoadPortrait(child))
                child.ClearValue(LoadPortraitProperty);
        }
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e) => QueueUpdate();

    protected override Size ArrangeOverride(Size finalSize)
    {
        // A new arrangement can move children into or out of view.
        var arranged = base.ArrangeOverride(finalSize);
        QueueUpdate();
        return arranged;
    }

    private void QueueUpdate()
    {
        // Many scroll and arrange events collapse into one pending dispatch.
        if (_queued || !IsLoaded || !IsVisible) return;
        _queued = true;
        // Loaded priority runs after layout, so the slots read below are current.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _queued = false;
            // State may have changed between queueing and running.
            if (!IsLoaded || !IsVisible || !IsArrangeValid) return;
            UpdatePortraits();
        });
    }

    private void UpdatePortraits()
    {
        // Start from the panel's own bounds and shrink by each viewport, mapped into panel
        // coordinates.
        var viewport = new Rect(RenderSize);
        foreach (var visualViewport in _viewports)
        {
            var visualRect = new Rect(visualViewport.RenderSize);
            var transform = visualViewport.TransformToDescendant(this);
            viewport.Intersect(transform.TransformBounds(visualRect));
        }

        // A collapsed page or an unknown clip must not initiate art requests
        // from rows rendered far outside the player's visible grid.
        if (viewport.IsEmpty || viewport.Height <= 0 || viewport.Width <= 0)
        {
            ClearPortraits();
            return;
        }

        // Load every child whose slot intersects the viewport, plus the first
        // row that starts at or below the viewport's bottom edge.
        double? firstRowBelowViewport = null;
        foreach (FrameworkElement child in InternalChildren)
        {
            var visible = false;
            if (child.IsVisible)
            {
                // The layout slot is in this panel's coordinates, the same space as the viewport.
                var bounds = LayoutInformation.GetLayoutSlot(child);
                if (bounds.Height > 0 && bounds.Bottom > viewport.Top &&
                    bounds.Top >= viewport.Bottom &&
                    firstRowBelowViewport == null)
                    firstRowBelowViewport = bounds.Top;
                visible = bounds.Height > 0 && bounds.Bottom > viewport.Top &&
                    (bounds.Top < viewport.Bottom ||
                     (firstRowBelowViewport.HasValue && bounds.Top == firstRowBelowViewport.Value));
            }
            // Write only on change to avoid needless property notifications on every scroll.
            if (visible != GetLoadPortrait(child))
                SetLoadPortrait(child, visible);
        }
    }
}

/// <summary>
/// True when the bound enum equals the parameter; ConvertBack yields the
/// parameter's enum value when checked.
/// </summary>
[ValueConversion(typeof(Enum), typeof(bool))]
public sealed class EnumEqualsConverter : IValueConverter
{
    /// <summary>
    /// A string parameter is parsed as a name of the value's enum type; Enum.Parse is
    /// case-sensitive and throws on an unknown name.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture) =>
        value != null && parameter != null && value.Equals(ParseIfNeeded(value, parameter));

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        // Enum-backed RadioButtons submit only their check transition; never
        // guess a value from an unchecked radio's false callback.
        if (value is not true || parameter == null) return Binding.DoNothing;
        // The parameter is parsed against the binding's target type, since no value is at hand.
        return ParseIfNeeded(targetType, parameter);
    }

    /// <summary>
    /// The XAML parameter is the enum's NAME (a string), because a two-way
    /// ConvertBack needs to build the enum value from it without knowing the
    /// target type statically. One helper both directions agree on, rather
    /// than parsing by hand in each.
    /// </summary>
    private static object ParseIfNeeded(object sample, object parameter) =>
        parameter is string s && sample.GetType() is { IsEnum: true } t
            ? Enum.Parse(t, s)
            : parameter;

    private static object ParseIfNeeded(Type targetType, object parameter) =>
        parameter is string s && targetType.IsEnum
            ? Enum.Parse(targetType, s)
            : parameter;
}

/// <summary>Visible when the bound enum equals the parameter, otherwise Collapsed.</summary>
[ValueConversion(typeof(Enum), typeof(Visibility))]
public sealed class EnumToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null value or parameter always hides.
        if (value == null || parameter == null) return Visibility.Collapsed;
        var enumValue = parameter is string sv && value.GetType().IsEnum
            ? Enum.Parse(value.GetType(), sv)
            : parameter;
        return value.Equals(enumValue) ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Collapsed when null — used where empty text must vanish, not blank-render.</summary>
[ValueConversion(typeof(object), typeof(Visibility))]
public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value == null ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Inverse of <c>BoolToVisibilityConverter</c>.</summary>
[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Only Collapsed maps back to true; Hidden and Visible both give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v == Visibility.Collapsed;
}
