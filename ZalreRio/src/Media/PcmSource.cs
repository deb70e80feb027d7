using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZalreRio.Media;

/// <summary>
/// A conformed audio file (48 kHz stereo float32, see <see cref="Assets.ConformAudio"/>) read by the
/// mixer. Reads are positional, so two playback engines and an export mixdown can share one source.
/// The file opens on first use, which keeps construction cheap.
/// </summary>
public sealed class PcmSource : IDisposable
{
    readonly string _path;
    readonly object _gate = new();
    SafeFileHandle? _file;
    long _frames;
    bool _disposed;

    public PcmSource(string path) => _path = path;

    /// <summary>
    /// Adds <paramref name="count"/> output frames into interleaved stereo <paramref name="outLR"/> from
    /// frame <paramref name="outFrame"/>: source position <paramref name="srcPos"/> (48 kHz frames, fractional)
    /// advancing by <paramref name="step"/> per output frame (negative plays backward), linearly
    /// interpolated, at a gain ramping from gainL/gainR by dGainL/dGainR per frame. Positions outside
    /// the file add nothing; after <see cref="Dispose"/> nothing is added.
    /// </summary>
    public void Accumulate(double srcPos, double step, int count, float[] outLR, int outFrame,
        float gainL, float gainR, float dGainL, float dGainR)
    {
        if (count <= 0) return;
        double last = srcPos + step * (count - 1);
        long lo = (long)Math.Floor(Math.Min(srcPos, last)), hi = (long)Math.Floor(Math.Max(srcPos, last)) + 1;
        byte[]? buf = null;
        try
        {
            int n;
            lock (_gate)
            {
                if (_disposed) return;
                if (_file == null)
                {
                    _file = File.OpenHandle(_path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
                    _frames = RandomAccess.GetLength(_file) / 8;
                }
                lo = Math.Max(0, lo); hi = Math.Min(_frames - 1, hi);
                if (hi < lo) return;
                buf = ArrayPool<byte>.Shared.Rent((int)(hi - lo + 1) * 8);
                n = RandomAccess.Read(_file, buf.AsSpan(0, (int)(hi - lo + 1) * 8), lo * 8) / 8;
            }
            var s = MemoryMarshal.Cast<byte, float>(buf.AsSpan(0, n * 8));
            for (int k = 0; k < count; k++)
            {
                double p = srcPos + k * step - lo;
                if (p < 0 || p > n - 1) continue;
                int i = (int)p, j = Math.Min(i + 1, n - 1);
                float f = (float)(p - i);
                float l = s[i * 2] + (s[j * 2] - s[i * 2]) * f, r = s[i * 2 + 1] + (s[j * 2 + 1] - s[i * 2 + 1]) * f;
                int o = (outFrame + k) * 2;
                outLR[o] += l * (gainL + k * dGainL);
                outLR[o + 1] += r * (gainR + k * dGainR);
            }
        }
        finally { if (buf != null) ArrayPool<byte>.Shared.Return(buf); }
    }

    /// <summary>Releases the file so the cache can be cleaned; later calls add silence.</summary>
    public void Dispose()
    {
        lock (_gate) { _disposed = true; _file?.Dispose(); _file = null; }
    }
}
