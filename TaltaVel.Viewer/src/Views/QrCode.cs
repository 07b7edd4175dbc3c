/*
 * Turns text into a frozen WPF bitmap of its QR code. QRCoder encodes it as PNG with
 * error-correction level Q and 8 pixels per module.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace TaltaVel.Viewer.Views;

internal static class QrCode
{
    public static BitmapImage Render(string text)
    {
        var png = QRCoder.PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.Q, 8);
        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the stream can be disposed on return.
        // Freeze makes the image immutable and usable across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
