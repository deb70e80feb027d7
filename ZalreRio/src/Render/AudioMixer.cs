using System; using System.Collections.Concurrent; using System.IO; using System.Linq;
using ZalreRio.Core; using ZalreRio.Media;

namespace ZalreRio.Render;

/// <summary>
/// Mixes a sequence's audio tracks into an interleaved stereo 48 kHz buffer: clip volume and pan, fades,
/// crossfades at adjoining transitions, speed and reverse, track solo/mute, then a master limiter and peak meter.
/// </summary>
public sealed class AudioMixer : IDisposable
{
    public const int Rate = 48000;
    static readonly ConcurrentDictionary<string, PcmSource> Sources = new();

    public double MasterGain = 1;
    public volatile float PeakL, PeakR;         // master meter peaks

    public static PcmSource Source(MediaItem m)
    {
        string path = m?.Rt.ConformPath;
        if (path == null || !File.Exists(path)) return null;     // no conformed file: nothing to decode
        // One decoder per conformed path, shared by all mixers until ReleaseAll disposes them.
        return Sources.GetOrAdd(path, p => new PcmSource(p));
    }
    public static void ReleaseAll()
    { foreach (var s in Sources.Values) s.Dispose(); Sources.Clear(); }
    public void Dispose() { }

    const float Ceiling = 0.966f;                   // -0.3 dBFS
    float _limGain = 1f;                            // limiter's gain memory
    /// <summary>Mix one stereo buffer of <paramref name="frames"/> sample frames starting at <paramref name="startSample"/>.</summary>
    public void Mix(Project p, Sequence s, long startSample, float[] outLR, int frames)
    {
        // Buffer is cleared first because sources accumulate into it.
        System.Array.Clear(outLR, 0, frames * 2);
        if (s == null || p == null) return;
        var rate = s.Rate;
        double startSec = startSample / (double)Rate, endSec = (startSample + frames) / (double)Rate;
        var tracks = s.AudioTracks.ToList();
        // When any track is soloed, every non-solo track is skipped, including its mute state
        // being irrelevant.
        bool anySolo = tracks.Any(t => t.Solo);
        foreach (var track in tracks)
        {
            if (track.Hidden) continue; if (anySolo && !track.Solo) continue;
            double trackGain = ProjectIO.DbToGain(track.Volume);
            foreach (var c in track.Clips)
            {
                // Disabled and muted clips contribute silence.
                if (!c.Enabled || c.Mute || c.Kind != ClipKind.Audio) continue;
                double cs = rate.FrameToSeconds(c.Start), ce = rate.FrameToSeconds(c.End);
                // A clip stays audible half a transition before its start and the other half after
                // its end, so overlapping halves crossfade.
                double inDissolve = 0, outDissolve = 0;      // audible span widens by the adjoining transitions' halves
                var prev = track.Clips.FirstOrDefault(x => x.End == c.Start && x.Out != null && !ReferenceEquals(x, c));
                // Integer halving gives the incoming side the smaller half; 5 frames gives 2
                // before the cut and 3 after.
                if (prev != null) inDissolve = rate.FrameToSeconds(prev.Out.Frames / 2);
                if (c.Out != null && track.Clips.Any(x => x.Start == c.End && !ReferenceEquals(x, c)))
                    outDissolve = rate.FrameToSeconds(c.Out.Frames - c.Out.Frames / 2);
                // Clip span widened by both dissolves; clips wholly outside this buffer are
                // skipped before any source lookup.
                if (ce + outDissolve <= startSec || cs - inDissolve >= endSec) continue;
                var m = p.MediaById(c.MediaId);
                var src = Source(m); if (src == null) continue;
                const int seg = 256;            // mix in segments of 256 sample frames
                for (int seg0 = 0; seg0 < frames; seg0 += seg)
                {
                    int segN = System.Math.Min(seg, frames - seg0);
                    double a0 = startSec + seg0 / (double)Rate, a1 = a0 + segN / (double)Rate;
                    if (a1 <= cs - inDissolve || a0 >= ce + outDissolve) continue;
                    int i0 = 0, i1 = segN;
                    // Ceiling and Floor keep the first and last written sample inside the audible
                    // span.
                    if (a0 < cs - inDissolve) i0 = (int)System.Math.Ceiling((cs - inDissolve - a0) * Rate);
                    if (a1 > ce + outDissolve) i1 = (int)System.Math.Floor((ce + outDissolve - a0) * Rate);
                    if (i1 <= i0) continue;
                    double ca0 = a0 + i0 / (double)Rate, ca1 = a0 + i1 / (double)Rate;
                    // Gains at both ends of the clipped span; the ramp between them is linear per sample.
                    float gIn = Gain(c, track, ca0, cs, ce, rate, prev), gOut = Gain(c, track, ca1, cs, ce, rate, prev);
                    // Equal-power pan.
                    double l0 = rate.SecondsToFrame(ca0) - c.Start;
                    double pan = System.Math.Clamp(c.Value("pan", l0, c.Pan) / 100.0, -1, 1);
                    // Cos/sin of (pan+1)·π/4 times √2: centre gives 1 on each side, hard left
                    // gives √2 and 0.
                    float panL = (float)(System.Math.Cos((pan + 1) * System.Math.PI / 4)) * (float)System.Math.Sqrt(2);
                    float panR = (float)(System.Math.Sin((pan + 1) * System.Math.PI / 4)) * (float)System.Math.Sqrt(2);
                    double tOff0 = (ca0 - cs) * c.Speed;
                    // Reverse reads from the source end backward: source position = SourceIn +
                    // clip length × speed − elapsed.
                    double fromSec = c.Reverse ? c.SourceIn + (ce - cs) * c.Speed - tOff0 : c.SourceIn + tOff0;
                    double rateAdv = c.Reverse ? -c.Speed : c.Speed;
                    float vs = (float)(gIn * trackGain * MasterGain), ve = (float)(gOut * trackGain * MasterGain);
                    int nS = i1 - i0;
                    // Gain ramps linearly per sample from vs to ve across nS samples, keeping the
                    // pan ratio fixed.
                    src.Accumulate(fromSec * Rate, rateAdv, nS, outLR, seg0 + i0,
                                   vs * panL, vs * panR, (ve - vs) * panL / nS, (ve - vs) * panR / nS);
                }
            }
        }
        // Limiter runs before metering, so the meter shows the post-limit level.
        Limit(outLR, frames);
        // master meter: absolute peak over the mixed buffer, with decay
        float mL = 0, mR = 0;
        for (int i = 0; i < frames; i++)
        {
            float l = outLR[i * 2], r = outLR[i * 2 + 1];
            if (System.Math.Abs(l) > mL) mL = System.Math.Abs(l);
            if (System.Math.Abs(r) > mR) mR = System.Math.Abs(r);
        }
        // Peaks decay by 0.85 per Mix call, so decay speed depends on buffer size.
        PeakL = System.Math.Max(mL, PeakL * 0.85f);
        PeakR = System.Math.Max(mR, PeakR * 0.85f);
    }

    /// <summary>Master-bus limiter: 64-sample blocks; a hot block has its gain capped at once so no sample
    /// exceeds the ceiling, while the gain eases back toward unity otherwise.</summary>
    void Limit(float[] lr, int frames)
    {
        // Per-block release coefficient: about 0.0089 of the remaining gap back to unity is
        // recovered each 64-sample block.
        float rel = 1 - (float)System.Math.Exp(-0.008888888888888889);
        for (int n0 = 0; n0 < frames; n0 += 64)
        {
            int n = System.Math.Min(64, frames - n0);
            float block = 0;
            for (int i = n0 * 2; i < (n0 + n) * 2; i++) { float a = System.Math.Abs(lr[i]); if (a > block) block = a; }
            // Target gain puts the block's loudest sample exactly at the ceiling; a block at 1.2
            // gets 0.966/1.2≈0.805.
            float target = block * _limGain > Ceiling ? Ceiling / block : 1f;
            // Attack is immediate when the target drops; recovery only eases upward by the release
            // fraction.
            float prev = _limGain, end = target < prev ? target : prev + (System.Math.Min(1f, target) - prev) * rel;
            if (prev >= 0.9999f && end >= 0.9999f) { _limGain = 1f; continue; }   // fast path: unity gain
            for (int k = 0; k < n; k++)
            {
                // Gain reaches end on the last sample of the block, interpolating from the
                // previous block's gain.
                float g = prev + (end - prev) * (k + 1) / n;
                int i = (n0 + k) * 2;
                // Hard clamp to ±1 guards samples the interpolated gain has not yet brought under
                // the ceiling.
                lr[i] = System.Math.Clamp(lr[i] * g, -1f, 1f);
                lr[i + 1] = System.Math.Clamp(lr[i + 1] * g, -1f, 1f);
            }
            _limGain = end;
        }
    }

    /// <summary>Value × clip fade in/out × transition dissolves (equal-power shapes).</summary>
    static float Gain(Clip c, Track t, double time, double cs, double ce, FrameRate rate, Clip prev)
    {
        // Position converted to clip-local frames for keyframe lookup on volume.
        double local = (time - cs) * rate.Fps;                       // clip-local frames
        double g = ProjectIO.DbToGain(c.Value("volume", local, c.Volume));
        if (prev != null)
        {
            // Incoming dissolve starts half the previous clip's transition before this clip's
            // start and lasts its full length.
            double half = rate.FrameToSeconds(prev.Out.Frames / 2), len = rate.FrameToSeconds(prev.Out.Frames);
            double b = cs - half; if (time < b + len) g *= Curve(prev.Out.Type, System.Math.Clamp((time - b) / len, 0, 1));
        }
        else if (c.In != null)
        {
            double len = rate.FrameToSeconds(c.In.Frames);
            if (time < cs + len) g *= Curve(c.In.Type, System.Math.Clamp((time - cs) / len, 0, 1));
        }
        if (c.Out != null)
        {
            bool after = t.Clips.Any(x => x.Start == c.End && !ReferenceEquals(x, c));
            double len = rate.FrameToSeconds(c.Out.Frames);
            if (after)
            {
                double half = rate.FrameToSeconds(c.Out.Frames / 2);
                double b = ce - half;
                // Outgoing dissolve mirrors the incoming one from the same start point, so both
                // sides share one time window.
                if (time >= b) g *= Curve(c.Out.Type, System.Math.Clamp(1 - (time - b) / len, 0, 1));
            }
            else if (time >= ce - len) g *= Curve(c.Out.Type, System.Math.Clamp((ce - time) / len, 0, 1));
        }
        return (float)g;
    }

    /// <summary>Transition type → monitor audio shape (equal-power default; ConstantGain = linear; shaped curves fall back).</summary>
    static double Curve(string type, double x) => type switch
    {
        "ConstantGain" => x,
        _ => System.Math.Sin(x * System.Math.PI / 2),
    };
}
