using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Loads the multi-size app icon embedded as a manifest resource as an ImageSource
/// for in-app branding. Resolves to null on any failure so callers can gate their
/// header without crashing.
/// </summary>
public static class AppIconSource
{
    /// <summary>
    /// Loaded once on first access to the type; a failed load stays null for the process lifetime.
    /// </summary>
    public static ImageSource? Icon { get; } = Load();

    private static ImageSource? Load()
    {
        try
        {
            using Stream? stream = typeof(AppIconSource).Assembly
                .GetManifestResourceStream("LorleNia.Windows.AppIcon.ico");
            // Returns null when the resource name does not match the embedded name.
            if (stream is null)
                return null;

            // Largest frame so the small brand mark stays crisp.
            BitmapFrame frame = new IconBitmapDecoder(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad)
                .Frames.OrderByDescending(static f => f.PixelWidth).First();
            // Frozen so the decoded frame can be shared across threads and elements; OnLoad has
            // already read the whole stream before it is disposed.
            frame.Freeze();
            return frame;
        }
        catch
        {
            // Any decode failure, including an icon with no frames making First throw, resolves to
            // null.
            return null;
        }
    }
}
