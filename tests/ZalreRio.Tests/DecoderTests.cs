using ZalreRio.Core;
using ZalreRio.Media;
using ZalreRio.Render;

namespace ZalreRio.Tests;

public class DecoderTests
{
    /// <summary>Two seconds of moving test picture at 30 fps, on a clip at frame 10 reading from 0.2 s.</summary>
    static async Task<(MediaItem m, Clip c)> Moving()
    {
        var m = await Probe.Analyze(TestMedia.Make("decode.mp4", "-f", "lavfi", "-i", "testsrc2=s=160x90:r=30:d=2", "-pix_fmt", "yuv420p"));
        return (m, new Clip { Kind = ClipKind.Video, MediaId = m.Id, Start = 10, Length = 50, SourceIn = 0.2 });
    }

    static readonly FrameRate Rate = new(30, 1);

    static Task<uint[]?> Grab(Clip c, MediaItem m, long frame, int w, int h)
        => Assets.GrabFrame(m, c.SourceTimeAt(frame, Rate, m.Duration), w, h);

    /// <summary>FFmpeg processes reading this file, from their command lines (Linux).</summary>
    static int Running(string path) => Directory.GetDirectories("/proc").Count(d =>
    {
        try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(path); } catch { return false; }
    });

    static void WaitFor(Func<bool> ok)
    {
        for (int i = 0; i < 100 && !ok(); i++) Thread.Sleep(50);
        Assert.True(ok());
    }

    [Fact]
    public async Task VideoStreamsTheFramesAGrabGives()
    {
        var (m, c) = await Moving();
        using var set = new DecoderSet { Rate = Rate, Timeout = 10000 };
        LiveDecoder? first = null;
        // From frame 2: frames 2-3 lie before the source's start (as in a transition's lead-in) and hold its first.
        for (long f = 2; f < 16; f++)
        {
            Assert.Equal(await Grab(c, m, f, 96, 54), set.Video(c, m, f, 96, 54));
            first ??= set.Find(c, m, 96, 54);
            Assert.Same(first, set.Find(c, m, 96, 54));   // one stream, not a restart per frame
        }
    }

    [Fact]
    public async Task EnsureParksADecoderThatServesAheadAndOnlyItsMapping()
    {
        var (m, c) = await Moving();
        using var set = new DecoderSet { Rate = Rate };
        Assert.Null(set.Find(c, m, 96, 54));
        set.Ensure(c, m, 20, 96, 54);
        var d = set.Find(c, m, 96, 54)!;
        Assert.True(d.CanServe(25, 8));
        Assert.False(d.CanServe(19, 8));
        Assert.False(d.CanServe(60, 8));
        Assert.Equal(await Grab(c, m, 25, 96, 54), d.Get(25, 10000));
        Assert.Null(d.Error);
        // Behind what it has passed: Ensure starts another there.
        Assert.False(d.CanServe(20, 8));
        set.Ensure(c, m, 20, 96, 54);
        Assert.NotSame(d, set.Find(c, m, 96, 54));
        Assert.Null(set.Find(c, m, 64, 36));

        // The same clip after an edit moved its source: the old decoder is not its.
        var moved = new Clip { Id = c.Id, Kind = ClipKind.Video, MediaId = m.Id, Start = 10, Length = 50, SourceIn = 0.5 };
        Assert.Null(set.Find(moved, m, 96, 54));
        set.Timeout = 10000;
        Assert.Equal(await Grab(moved, m, 25, 96, 54), set.Video(moved, m, 25, 96, 54));
    }

    [Fact]
    public async Task TrimAndDisposeEndTheProcesses()
    {
        var (m, c) = await Moving();
        var set = new DecoderSet { Rate = Rate };
        set.Ensure(c, m, 10, 96, 54);
        set.Ensure(c, m, 10, 64, 36);
        WaitFor(() => Running(m.Path) == 2);
        set.Trim(1);
        Assert.Null(set.Find(c, m, 96, 54));
        Assert.NotNull(set.Find(c, m, 64, 36));
        WaitFor(() => Running(m.Path) == 1);
        set.Dispose();
        set.Ensure(c, m, 10, 96, 54);   // a composite still running after Dispose starts nothing that stays
        WaitFor(() => Running(m.Path) == 0);
    }

    [Fact]
    public void YuvIsBt709LimitedRange()
    {
        const uint R = 0xFFFF0000, G = 0xFF00FF00, B = 0xFF0000FF, W = 0xFFFFFFFF, K = 0xFF000000;
        // Three 2×2 blocks: red; white over black; green over blue.
        uint[] px = [R, R, W, W, G, G,
                     R, R, K, K, B, B];
        var dst = new byte[Yuv.FrameBytes(6, 2)];
        Assert.Equal(18, dst.Length);
        Yuv.FromBgra(px, 6, 2, dst);
        Assert.Equal(new byte[]
        {
            63, 63, 235, 235, 173, 173,
            63, 63, 16, 16, 32, 32,
            102, 128, 141,
            240, 128, 72,
        }, dst);
    }
}
