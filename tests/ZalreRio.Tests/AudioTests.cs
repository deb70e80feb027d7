using ZalreRio.Core;
using ZalreRio.Media;
using ZalreRio.Render;

namespace ZalreRio.Tests;

public sealed class AudioTests : IDisposable
{
    readonly List<string> _conformed = [];
    /// <summary>
    /// Conformed cache files outlive the MediaItem, so each test deletes the ones it made.
    /// </summary>
    public void Dispose() { foreach (var f in _conformed) File.Delete(f); }

    /// <summary>Conforms like import does; the cache file is removed after the test.</summary>
    async Task<string> Conform(MediaItem m)
    {
        var path = await Assets.ConformAudio(m);
        _conformed.Add(path);
        return path;
    }

    /// <summary>A conformed two-second ramp, 0.5·t on both channels, so a sample's value tells its source time.</summary>
    async Task<MediaItem> Ramp()
    {
        var m = await Probe.Analyze(TestMedia.Make("ramp.wav", "-f", "lavfi", "-i", "aevalsrc=0.5*t:c=stereo:s=48000:d=2", "-c:a", "pcm_f32le"));
        m.Rt.ConformPath = await Conform(m);
        return m;
    }

    [Fact]
    public async Task MixPlacesClipsWithTheirSettings()
    {
        var m = await Ramp();
        const int R = AudioMixer.Rate;
        // One clip at 1 s for 0.5 s (30 fps) reading the source from 0.5 s.
        float[] Mix(Action<Clip, Sequence> change, long start = 0)
        {
            var s = Sequence.Create("S", 160, 90, "30/1", 0, 2);
            // At 30 fps, Start 30 is 1 s, Length 15 is 0.5 s, and the source is read from 0.5 s to
            // 1.0 s.
            var c = new Clip { Kind = ClipKind.Audio, MediaId = m.Id, Start = 30, Length = 15, SourceIn = 0.5 };
            s.Tracks[0].Clips.Add(c);
            change(c, s);
            var p = new Project { Media = [m], Sequences = [s] };
            // Interleaved stereo: 2 s is 2·R sample frames, which is 4·R floats.
            var outLR = new float[2 * 2 * R];
            new AudioMixer().Mix(p, s, start, outLR, 2 * R);
            return outLR;
        }
        // Left and right of the output 0.1 s into the clip.
        static (float l, float r) At(float[] o) => (o[2 * (R + R / 10)], o[2 * (R + R / 10) + 1]);

        var plain = Mix((_, _) => { });
        // The last sample before 1 s is still silent.
        Assert.Equal(0f, plain[2 * (R - 1)]);
        // Just after 1 s the source is at 0.5 s, giving 0.25.
        Assert.Equal(0.25f, plain[2 * R + 2], 3);
        // At 1.5 s the clip has ended.
        Assert.Equal(0f, plain[2 * (R + R / 2)]);
        var (l, r) = At(plain);
        Assert.Equal(0.3, l, 3);
        Assert.Equal(0.3, r, 3);

        Assert.Equal(0.3 * ProjectIO.DbToGain(-6), At(Mix((c, _) => c.Volume = -6)).l, 3);
        (l, r) = At(Mix((c, _) => c.Pan = -100));
        // A full-left pan gives the left channel a gain of √2: 0.3 · 1.414 ≈ 0.424.
        Assert.Equal(0.3 * Math.Sqrt(2), l, 3);
        Assert.Equal(0, r, 3);
        // Reversed, 0.1 s into the clip reads 1.0 − 0.1 = 0.9 s of source, giving 0.45.
        Assert.Equal(0.45, At(Mix((c, _) => c.Reverse = true)).l, 3);
        // At double speed, 0.1 s into the clip reads 0.5 + 0.2 = 0.7 s, giving 0.35.
        Assert.Equal(0.35, At(Mix((c, _) => c.Speed = 2)).l, 3);
        Assert.All(Mix((c, _) => c.Mute = true), v => Assert.Equal(0f, v));
        Assert.All(Mix((c, _) => c.Enabled = false), v => Assert.Equal(0f, v));
        // The clip sits on track 0, so soloing track 1 silences it.
        Assert.All(Mix((_, s) => s.Tracks[1].Solo = true), v => Assert.Equal(0f, v));
        // A mix starting past the clip's end is all silence.
        Assert.All(Mix((_, _) => { }, 2 * R), v => Assert.Equal(0f, v));

        // A released source adds silence.
        var src = AudioMixer.Source(m);
        AudioMixer.ReleaseAll();
        var buf = new float[2];
        src.Accumulate(R, 1, 1, buf, 0, 1, 1, 0, 0);
        Assert.Equal(0f, buf[0]);
    }

    /// <summary>A 1 kHz tone at 0.5 for one second, then a second of silence, conformed.</summary>
    async Task<string> ToneThenSilence() => await Conform(await Probe.Analyze(TestMedia.Make("tone-silence.wav", "-f", "lavfi", "-i",
        "aevalsrc='if(lt(t,1),0.5*sin(2*PI*1000*t),0)':c=stereo:s=48000:d=2", "-c:a", "pcm_f32le")));

    [Fact]
    public async Task PeakLevelIsTheLoudestSample()
    {
        var path = await ToneThenSilence();
        // The window 0.2–0.8 s lies inside the tone, so the peak is its 0.5 amplitude.
        Assert.Equal(0.5, Assets.PeakLevel(path, 0.2, 0.8), 4);
        // From 1.01 s only silence remains. An end past the file's length is accepted.
        Assert.Equal(0, Assets.PeakLevel(path, 1.01, 3), 4);
    }

    [Fact]
    public async Task PeaksFollowTheWaveform()
    {
        var path = await ToneThenSilence();
        var peaks = Assets.LoadPeaks(new MediaItem(), path);
        Assert.Equal(0.5, peaks.Max(0.2, 0.8), 3);
        Assert.Equal(0, peaks.Max(1.2, 1.8), 3);
        // A range wholly past the two-second file gives exactly 0.
        Assert.Equal(0, peaks.Max(5, 6));
    }
}
