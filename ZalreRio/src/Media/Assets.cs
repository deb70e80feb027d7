using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalreRio.Core;

namespace ZalreRio.Media;

/// <summary>
/// Prepares imported media for the editor: frames, images, conformed audio, waveforms and
/// filmstrips. Decoding is handed to FFmpeg through <see cref="FF"/>.
/// </summary>
public static class Assets
{
    /// <summary>Conformed audio: 48 kHz, stereo, interleaved float32, sample 0 = source time 0.</summary>
    const int Rate = 48000;
    /// <summary>Waveform bins per source second; the timeline pads each range by 0.01 s.</summary>
    const int BinsPerSecond = 100;

    /// <summary>
    /// One frame at source time <paramref name="t"/>, scaled to exactly w×h and opaque; null when no
    /// frame decodes (past the end, unreadable file). With a blur, the seek starts the lead earlier
    /// so <see cref="BlurSpec.Chain"/> can centre its window on t.
    /// </summary>
    public static async Task<uint[]?> GrabFrame(MediaItem m, double t, int w, int h, CancellationToken ct = default,
        BlurSpec? blur = null, double speed = 1)
    {
        double seek = Math.Max(0, t);
        string vf = $"scale={w}:{h}";
        if (blur != null)
        {
            seek = Math.Max(0, t - blur.Lead * speed);
            vf = BlurSpec.Chain(blur, speed, (t - seek) / speed, vf, null);
        }
        try
        {
            var frames = await ReadFrames(["-ss", FF.N(seek), "-i", m.Path, "-vf", vf], w, h, 1, true, ct).ConfigureAwait(false);
            return frames.Count > 0 ? frames[0] : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested && FF.Available) { return null; }
    }

    /// <summary>Wraps BGRA pixels in a frozen bitmap, so it can cross threads.</summary>
    public static BitmapSource ToBitmap(uint[] px, int w, int h)
    {
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>A still image at its native size, straight alpha. Throws when it can't be read.</summary>
    public static async Task<(uint[] px, int w, int h)> LoadImage(string path)
    {
        var size = (await FF.Run(FF.Ffprobe, ["-v", "error", "-select_streams", "v:0",
            "-show_entries", "stream=width,height", "-of", "csv=p=0:s=x", path]).ConfigureAwait(false)).Trim().Split('x');
        if (size.Length != 2 || !int.TryParse(size[0], out int w) || !int.TryParse(size[1], out int h) || w <= 0 || h <= 0)
            throw new InvalidDataException("This file is not a readable image.");
        var frames = await ReadFrames(["-i", path], w, h, 1, false, default).ConfigureAwait(false);
        if (frames.Count == 0) throw new InvalidDataException("This image could not be decoded.");
        return (frames[0], w, h);
    }

    /// <summary>
    /// The source's audio as raw 48 kHz stereo float32 in the media cache. An existing file is
    /// reused; a new one is written under a temporary name and renamed, so a half-written file is
    /// never taken for a finished one.
    /// </summary>
    public static async Task<string> ConformAudio(MediaItem m)
    {
        string path = MediaCache.PathFor(m.Path, ".f32");
        if (File.Exists(path)) return path;
        string tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            // first_pts=0 pads a late-starting stream with silence (and trims encoder priming), so
            // sample 0 is source time 0.
            await FF.Run(FF.Ffmpeg, ["-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-i", m.Path,
                "-map", "0:a:0", "-vn", "-sn", "-dn", "-af", "aresample=async=1:first_pts=0",
                "-ac", "2", "-ar", Rate.ToString(), "-f", "f32le", tmp]).ConfigureAwait(false);
            File.Move(tmp, path, true);
        }
        finally { try { File.Delete(tmp); } catch { } }
        return path;
    }

    /// <summary>Waveform overview of a conformed file: the peak of each 10 ms bin, both channels.</summary>
    public static AudioPeaks LoadPeaks(MediaItem m, string conformPath)
    {
        const int perBin = Rate / BinsPerSecond;
        using var fs = new FileStream(conformPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        var bins = new float[(fs.Length / 8 + perBin - 1) / perBin];
        var buf = new byte[perBin * 8];
        for (int b = 0; b < bins.Length; b++)
        {
            int n = fs.ReadAtLeast(buf, buf.Length, false);
            bins[b] = Math.Min(1f, Peak(buf.AsSpan(0, n & ~7)));
        }
        return new AudioPeaks(bins, BinsPerSecond);
    }

    /// <summary>
    /// Thumbnails across the media's duration in one decoding pass: 72 px high, one every second
    /// or so (at most about a hundred), opaque. Null when nothing decodes.
    /// </summary>
    public static async Task<Filmstrip?> MakeFilmstrip(MediaItem m)
    {
        const int th = 72;
        int tw = Math.Max(2, (int)Math.Round(th * m.Width / (double)Math.Max(1, m.Height)) & ~1);
        double step = Math.Max(0.5, m.Duration / 100);
        var px = await ReadFrames(["-i", m.Path, "-vf", $"fps=1/{FF.N(step)}:round=up,scale={tw}:{th}"],
            tw, th, (int)Math.Ceiling(m.Duration / step) + 1, true, default).ConfigureAwait(false);
        if (px.Count == 0) return null;
        return new Filmstrip(px.Select((p, i) => new Filmstrip.Frame(i * step, p)).ToList(), tw, th);
    }

    /// <summary>The exact linear peak |sample| of a conformed file between two source times.</summary>
    public static double PeakLevel(string conformPath, double fromSec, double toSec)
    {
        using var fh = File.OpenHandle(conformPath);
        long frames = RandomAccess.GetLength(fh) / 8;
        long a = Math.Clamp((long)Math.Floor(fromSec * Rate), 0, frames);
        long b = Math.Clamp((long)Math.Ceiling(toSec * Rate), a, frames);
        var buf = new byte[1 << 16];
        float peak = 0;
        for (long pos = a * 8; pos < b * 8;)
        {
            int n = RandomAccess.Read(fh, buf.AsSpan(0, (int)Math.Min(buf.Length, b * 8 - pos)), pos);
            if (n <= 0) break;
            peak = Math.Max(peak, Peak(buf.AsSpan(0, n & ~3)));
            pos += n;
        }
        return peak;
    }

    static float Peak(Span<byte> raw)
    {
        float m = 0;
        foreach (var v in MemoryMarshal.Cast<byte, float>(raw)) m = Math.Max(m, Math.Abs(v));
        return m;
    }

    /// <summary>
    /// Runs FFmpeg on the given input and filter arguments and reads up to <paramref name="max"/>
    /// raw BGRA frames of w×h from its output (fewer when the input ends first).
    /// </summary>
    static async Task<List<uint[]>> ReadFrames(List<string> args, int w, int h, int max, bool opaque, CancellationToken ct)
    {
        args.InsertRange(0, ["-hide_banner", "-loglevel", "error", "-nostdin"]);
        args.AddRange(["-an", "-sn", "-frames:v", max.ToString(), "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1"]);
        using var p = FF.Start(FF.Ffmpeg, args);
        using var _ = ct.Register(() => FF.Kill(p));
        var err = p.StandardError.ReadToEndAsync();
        var frames = new List<uint[]>();
        var buf = new byte[w * h * 4];
        try
        {
            while (frames.Count < max &&
                   await p.StandardOutput.BaseStream.ReadAtLeastAsync(buf, buf.Length, false, ct).ConfigureAwait(false) == buf.Length)
            {
                var px = new uint[w * h];
                Buffer.BlockCopy(buf, 0, px, 0, buf.Length);
                if (opaque) for (int i = 0; i < px.Length; i++) px[i] |= 0xFF000000;
                frames.Add(px);
            }
        }
        finally { FF.Kill(p); }
        await err.ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return frames;
    }
}
