using ZalreRio.Render;

namespace ZalreRio.Tests;

public class FxTests
{
    /// The compositor's fallback for a parameter the effect has not stored: the registered default.
    static double Def(string type, string key) => Fx.Get(type)!.Params.First(q => q.key == key).def;

    [Fact]
    public void ChromaKeyRemovesKeyColourKeepsOthersSoftBetween()
    {
        // key green, white, red, half-transparent blue, and key green mixed half with grey
        uint[] px = { 0xFF00B140, 0xFFFFFFFF, 0xFFE02020, 0x802040E0, 0xFF409860 };
        var before = (uint[])px.Clone();
        // null colour = the default key colour the Apply Effect command stores
        Fx.Apply("ChromaKey", k => Def("ChromaKey", k), null, px, 5, 1, 1);
        Assert.Equal(0u, px[0] >> 24);
        Assert.Equal(before[1..4], px[1..4]);
        uint a = px[4] >> 24;
        Assert.InRange(a, 1u, 254u);
        // straight alpha: only alpha changes
        Assert.Equal(before[4] & 0xFFFFFF, px[4] & 0xFFFFFF);

        // an explicit key colour keys that colour instead; softness 0 is a hard edge
        px = (uint[])before.Clone();
        Fx.Apply("ChromaKey", k => k == "softness" ? 0 : 40, "#FFE02020", px, 5, 1, 1);
        Assert.Equal(0u, px[2] >> 24);
        Assert.Equal(before[0], px[0]);
        Assert.Equal(before[1], px[1]);
    }

    [Fact]
    public void UnknownOrGeometricTypeLeavesPixelsAlone()
    {
        uint[] px = { 0xFF00B140, 0x80123456 };
        foreach (var t in new[] { "NoSuchEffect", "Crop", "FlipH" })
            Fx.Apply(t, _ => 50, "#FF00B140", px, 2, 1, 1);
        Assert.Equal(new uint[] { 0xFF00B140, 0x80123456 }, px);
    }

    [Fact]
    public void RegistryMatchesWhatTheCompositorDraws()
    {
        Assert.Equal(new[] { "FlipH", "FlipV", "Crop", "ChromaKey" }, Fx.All.Select(f => f.Type));
        Assert.All(Fx.All, f => Assert.Same(f, Fx.Get(f.Type)));
        Assert.Equal(new[] { "FlipH", "FlipV", "Crop" }, Fx.All.Where(f => Fx.IsGeometric(f.Type)).Select(f => f.Type));
        Assert.Null(Fx.Get("NoSuchEffect"));
        Assert.False(Fx.IsGeometric("NoSuchEffect"));
        // Compositor reads Crop as left/top/right/bottom percent, a missing key counting as 0
        Assert.Equal(new[] { ("left", 0.0), ("top", 0.0), ("right", 0.0), ("bottom", 0.0) },
            Fx.Get("Crop")!.Params.Select(p => (p.key, p.def)));
        // the flips have no settings; only the key reads Effect.Color
        Assert.Empty(Fx.Get("FlipH")!.Params);
        Assert.Empty(Fx.Get("FlipV")!.Params);
        Assert.Equal(new[] { "ChromaKey" }, Fx.All.Where(f => f.HasColor).Select(f => f.Type));
        // anim names are "fx.<id>.<key>", split on '.'
        Assert.DoesNotContain(Fx.All.SelectMany(f => f.Params), p => p.key.Contains('.'));
    }
}
