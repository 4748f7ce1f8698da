using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace LorleNia.Windows.Phone.UI;

/// <summary>
/// Shared QR rendering for the phone surfaces: the payload is encoded as a PNG
/// in memory and decoded into a frozen bitmap.
/// </summary>
internal static class PhoneQrImage
{
    internal static BitmapImage Create(string payload)
    {
        using var data = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        using var qrCode = new PngByteQRCode(data);
        // 8 pixels per module, with quiet zones so scanners can find the code's edges.
        var png = qrCode.GetGraphic(8, drawQuietZones: true);

        using var stream = new MemoryStream(png);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream afterwards
        // is fine.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Frozen so the bitmap can be shared across threads and bindings.
        bitmap.Freeze();
        return bitmap;
    }
}
