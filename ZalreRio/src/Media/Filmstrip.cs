using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalreRio.Media;

/// <summary>
/// Thumbnails sampled across a media file's duration, kept as raw opaque BGRA. The timeline draws
/// them through <see cref="At"/> (UI thread); the playback placeholder pass reads the pixels
/// through <see cref="PixelsAt"/> (render thread).
/// </summary>
public sealed class Filmstrip
{
    /// <summary>One sample: its source time and pixels.</summary>
    public sealed record Frame(double Time, uint[] Px);

    public IReadOnlyList<Frame> Frames { get; }
    public int Width { get; }
    public int Height { get; }
    // Frozen bitmaps are built on first use, one per sample; the array too, so making a strip
    // loads no WPF type.
    private ImageSource?[]? _bitmaps;

    public Filmstrip(IReadOnlyList<Frame> frames, int w, int h)
    {
        Frames = frames; Width = w; Height = h;
    }

    /// <summary>
    /// Index of the sample nearest to a source time; times outside the strip clamp to its ends.
    /// </summary>
    private int Nearest(double t)
    {
        int best = 0;
        for (int i = 1; i < Frames.Count; i++)
            if (Math.Abs(Frames[i].Time - t) < Math.Abs(Frames[best].Time - t)) best = i;
        return best;
    }

    /// <summary>The sample nearest a source time as a frozen bitmap, or null when the strip is empty.</summary>
    public ImageSource? At(double sourceSeconds)
    {
        if (Frames.Count == 0) return null;
        int i = Nearest(sourceSeconds);
        _bitmaps ??= new ImageSource?[Frames.Count];
        return _bitmaps[i] ??= Assets.ToBitmap(Frames[i].Px, Width, Height);
    }

    /// <summary>The pixels of the sample nearest a source time; (null, 0, 0) when the strip is empty.</summary>
    public (uint[]? px, int w, int h) PixelsAt(double t) =>
        Frames.Count == 0 ? (null, 0, 0) : (Frames[Nearest(t)].Px, Width, Height);
}
