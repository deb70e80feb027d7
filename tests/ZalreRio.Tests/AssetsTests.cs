using ZalreRio.Core;
using ZalreRio.Media;

namespace ZalreRio.Tests;

public class AssetsTests
{
    /// <summary>Two seconds at 25 fps: red, then blue from 1 s.</summary>
    static Task<MediaItem> RedThenBlue() => Probe.Analyze(TestMedia.Make("redblue.mkv", "-f", "lavfi", "-i",
        "color=c=red:s=160x90:r=25:d=2,drawbox=c=blue:t=fill:enable='gte(t,1)'", "-c:v", "ffv1"));

    /// <summary>
    /// Unpacks 0xAARRGGBB. For example, 0x7FFF0000 gives (255, 0, 0, 127).
    /// </summary>
    static (int r, int g, int b, int a) Rgba(uint p) => ((int)(p >> 16) & 255, (int)(p >> 8) & 255, (int)p & 255, (int)(p >> 24));

    /// <summary>Each channel within 16 of the wanted 0xAARRGGBB.</summary>
    static void Near(uint want, uint p)
    {
        var (w, g) = (Rgba(want), Rgba(p));
        // Colour channels may differ by at most 15. Alpha must match exactly.
        Assert.True(Math.Abs(w.r - g.r) < 16 && Math.Abs(w.g - g.g) < 16 && Math.Abs(w.b - g.b) < 16 && w.a == g.a, $"{p:X8} is not {want:X8}");
    }

    [Fact]
    public async Task GrabFrameGivesTheFrameAtTheTimeAtTheSize()
    {
        var m = await RedThenBlue();
        var red = await Assets.GrabFrame(m, 0.5, 80, 44);
        var blue = await Assets.GrabFrame(m, 1.5, 80, 44);
        Assert.Equal(80 * 44, red!.Length);
        // 80 * 22 + 40 is row 22, column 40: the centre of the 80×44 frame.
        Near(0xFFFF0000, red[80 * 22 + 40]);
        Near(0xFF0000FF, blue![80 * 22 + 40]);
        // 5 s is past the end of the two-second media, so no frame is returned.
        Assert.Null(await Assets.GrabFrame(m, 5, 80, 44));
        // A three-frame shutter centred on the cut blends one red frame with two blue ones.
        var mixed = await Assets.GrabFrame(m, 1.0, 80, 44, default, new BlurSpec(3, 25, false));
        var (r, _, b, a) = Rgba(mixed![80 * 22 + 40]);
        // One red and two blue frames average to about 255/3 = 85 red and 170 blue, checked within
        // ±25.
        Assert.InRange(r, 60, 110);
        Assert.InRange(b, 145, 195);
        Assert.Equal(255, a);
    }

    [Fact]
    public async Task FilmstripSamplesAcrossTheDuration()
    {
        var strip = await Assets.MakeFilmstrip(await RedThenBlue());
        var (px, w, h) = strip!.PixelsAt(0.6);
        // Filmstrip frames are 128×72, and w * 36 + 64 is their centre pixel.
        Assert.Equal((128, 72), (w, h));
        Near(0xFFFF0000, px![w * 36 + 64]);
        Near(0xFF0000FF, strip.PixelsAt(1.1).px![w * 36 + 64]);
        // A time far past the end still gives a frame: the last one, which is blue.
        Near(0xFF0000FF, strip.PixelsAt(99).px![0]);
    }

    [Fact]
    public async Task LoadImageKeepsStraightAlphaAndFailsOnOtherFiles()
    {
        var png = TestMedia.Make("halfred.png", "-f", "lavfi", "-i", "color=c=red@0.5:s=32x16,format=rgba", "-frames:v", "1");
        var (px, w, h) = await Assets.LoadImage(png);
        Assert.Equal((32, 16), (w, h));
        // Alpha 0x7F with full red shows straight alpha. Premultiplied alpha would have halved red
        // as well.
        Assert.Equal(0x7FFF0000u, px[0]);
        var text = Path.Combine(TestMedia.Dir, "text.png");
        File.WriteAllText(text, "not an image");
        await Assert.ThrowsAnyAsync<Exception>(() => Assets.LoadImage(text));
    }
}
