namespace ZalreRio.Media;

/// <summary>
/// A waveform overview: the linear peak (0..1) of each short bin of the conformed audio, so the
/// timeline can ask for the peak of any source range every few pixels without reading the file.
/// </summary>
public sealed class AudioPeaks
{
    /// <summary>Bins per source second.</summary>
    public double BinsPerSecond { get; }
    private readonly float[] _bins;

    public AudioPeaks(float[] bins, double binsPerSecond)
    {
        _bins = bins; BinsPerSecond = binsPerSecond;
    }

    /// <summary>The largest peak between two source times, 0 outside the media.</summary>
    public double Max(double t0, double t1)
    {
        int a = Math.Max(0, (int)Math.Floor(t0 * BinsPerSecond));
        int b = Math.Min(_bins.Length - 1, (int)Math.Ceiling(t1 * BinsPerSecond) - 1);
        double m = 0;
        for (int i = a; i <= b; i++) if (_bins[i] > m) m = _bins[i];
        return m;
    }
}
