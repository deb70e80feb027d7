using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalreRio.Media;

/// <summary>
/// Prepares imported media for the editor: frames, images, conformed audio, waveforms and
/// filmstrips. Decoding is handed to FFmpeg through <see cref="FF"/>.
/// </summary>
public static class Assets
{
    /// <summary>Wraps BGRA pixels in a frozen bitmap, so it can cross threads.</summary>
    public static BitmapSource ToBitmap(uint[] px, int w, int h)
    {
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        bmp.Freeze();
        return bmp;
    }
}
