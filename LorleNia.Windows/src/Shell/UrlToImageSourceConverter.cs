using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace LorleNia.Windows.Shell;

[ValueConversion(typeof(string), typeof(System.Windows.Media.ImageSource))]
public sealed class UrlToImageSourceConverter : IValueConverter
{
    /// <summary>
    /// Static and shared by every converter instance; not synchronized, so it relies on being used
    /// from the UI thread.
    /// </summary>
    private static readonly Dictionary<(string Url, int Width), BitmapImage> Cache = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string? url = value as string;
        // Relative or malformed URLs return null rather than throwing inside the binding.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return null;

        // The parameter is a pixel width as text; a missing, non-numeric or non-positive value
        // means full size, keyed as 0.
        int decodeWidth = parameter is string w && int.TryParse(w, out int pw) && pw > 0 ? pw : 0;

        BitmapImage? cached = FindCached(url, decodeWidth);
        if (cached != null)
            return cached;

        BitmapImage image = null!;
        bool failed = false;
        long traceStart = 0;
        bool observedDone = false;
        EventHandler? onTraceDownloaded = null;
        try
        {
            image = new BitmapImage();
            // Evicted from Cache below if a download or decode fails, so a later
            // refresh retries instead of keeping a broken image instance.
            failed = false;
            // Handlers are attached before EndInit so a failure raised during it still sets
            // failed.
            image.DownloadFailed += (_, _) => SetAside();
            image.DecodeFailed += (_, _) => SetAside();

            traceStart = StartupTrace.Start();
            // Tracing is on only when a trace start was taken, and only one image is allowed to
            // claim the observer.
            bool observing = traceStart != 0 && StartupTrace.TryClaimImageObserver();
            observedDone = false;
            onTraceDownloaded = null;
            if (observing)
            {
                // Subscribe before EndInit: a locally available image can finish
                // inside the synchronous EndInit, and a handler added later would
                // miss the event.
                onTraceDownloaded = (_, _) => ObserveDone();
                image.DownloadCompleted += onTraceDownloaded;
            }

            image.BeginInit();
            image.UriSource = uri;
            // OnLoad (not the default OnDemand): the image is read fully during
            // EndInit rather than lazily later.
            image.CacheOption = BitmapCacheOption.OnLoad;
            if (decodeWidth > 0)
                image.DecodePixelWidth = decodeWidth;

            long endInitStart = StartupTrace.Start();
            try
            {
                image.EndInit();
            }
            finally
            {
                StartupTrace.End("Image.EndInit", endInitStart, StartupTrace.Detail,
                    decodeWidth > 0 ? $"decodeW={decodeWidth}" : null);
            }

            // Covers an image that finished inside EndInit without raising DownloadCompleted to
            // this handler.
            if (observing && !failed && !image.IsDownloading)
                ObserveDone();

            // A failure reported during EndInit keeps the image out of the cache.
            if (failed)
                return null;

            // Cached only after EndInit succeeded; a later asynchronous failure removes it again
            // through SetAside.
            Remember(url, decodeWidth, image);
            return image;
        }
        catch
        {
            return null;
        }

        void SetAside()
        {
            failed = true;
            // Removes only this instance, so a newer entry for the same key is left in place.
            if (ReferenceEquals(FindCached(url, decodeWidth), image))
                Cache.Remove((url, decodeWidth));
        }

        // Closes exactly once: DownloadCompleted and the IsDownloading
        // fallback can both report the same finish.
        void ObserveDone()
        {
            if (observedDone)
                return;
            observedDone = true;

            try
            {
                // Unhooked so the completed image keeps no reference to this trace closure.
                if (onTraceDownloaded != null)
                    image.DownloadCompleted -= onTraceDownloaded;
                if (!image.IsDownloading)
                    StartupTrace.ImageCompleted(traceStart, image.PixelWidth, image.PixelHeight);
            }
            catch
            {
                // observability must never fail the image
            }
        }
    }

    /// <summary>
    /// A pixel width belongs to the key because a decode-width-capped image is a
    /// different instance than a full-size one for the same URL.
    /// </summary>
    internal static BitmapImage? FindCached(string url, int width)
        => Cache.GetValueOrDefault((url, width));

    internal static void Remember(string url, int width, BitmapImage image)
    {
        // A crude cap: past 600 entries the whole cache is dropped rather than evicting single
        // entries.
        if (Cache.Count > 600)
            Cache.Clear();
        Cache[(url, width)] = image;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
