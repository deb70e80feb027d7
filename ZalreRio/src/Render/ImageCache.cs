using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using ZalreRio.Core;

namespace ZalreRio.Render;

// Resampled-pixel cache for image clips. A still image decodes at its intrinsic
// size; this cache keeps one straight-alpha buffer per (item, output size) so that
// repeated requests for the same size are a read instead of a rescale.
public static class ImageCache
{
    private static readonly ConcurrentDictionary<string, uint[]> Cache = new();

    public static uint[]? Get(MediaItem m, int w, int h)
    {
        var rt = m.Rt;
        if (rt.ImagePixels == null) return null;
        if (w == rt.ImageW && h == rt.ImageH) return rt.ImagePixels; // native — no resample
        // The key combines item id and output size, so each item can hold several sizes at once.
        string key = m.Id + "|" + w + "x" + h;
        if (Cache.TryGetValue(key, out var hit)) return hit;
        // The stride is four bytes per pixel, matching Bgra32 rows of uint pixels.
        var src = BitmapSource.Create(rt.ImageW, rt.ImageH, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, rt.ImagePixels, rt.ImageW * 4);
        var scaled = new TransformedBitmap(src,
            new System.Windows.Media.ScaleTransform((double)w / rt.ImageW, (double)h / rt.ImageH));
        var conv = new FormatConvertedBitmap(scaled, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int pw = conv.PixelWidth, ph = conv.PixelHeight;
        var px = new uint[pw * ph];
        conv.CopyPixels(px, pw * 4, 0);
        // A size other than the one requested is returned but never stored, so a later request for
        // the same key rescales again.
        if (pw != w || ph != h) return px; // unexpected size — don't cache
        // The cache is bounded by dropping everything once it holds more than 64 sizes, not by
        // evicting single entries.
        if (Cache.Count > 64) Cache.Clear();
        Cache[key] = px;
        return px;
    }

    public static void Clear() => Cache.Clear();
}
