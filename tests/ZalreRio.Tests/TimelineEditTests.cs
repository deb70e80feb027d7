using ZalreRio.Core;

namespace ZalreRio.Tests;

/// <summary>Timeline tool edits: razor and duplicate keep effect animation, slide stays in its gap, slip keeps sync.</summary>
public class TimelineEditTests
{
    readonly Project _p = new();
    readonly Sequence _s = Sequence.Create("S", 1920, 1080, "30/1");
    readonly MediaItem _m = new() { Name = "a.mp4", Path = "a.mp4", Kind = MediaKind.Video, Duration = 20, HasVideo = true, HasAudio = true };

    public TimelineEditTests() { _p.Media.Add(_m); _p.Sequences.Add(_s); }

    Track V => _s.VideoTracks.First();

    Clip Put(Track t, long start, long length, double srcIn = 0)
    {
        var c = new Clip { MediaId = _m.Id, Kind = t.Kind == TrackKind.Video ? ClipKind.Video : ClipKind.Audio, Start = start, Length = length, SourceIn = srcIn };
        t.Clips.Add(c); t.Sort();
        return c;
    }

    [Fact]
    public void RazorAndDuplicateKeepEffectKeyframes()
    {
        var c = Put(V, 0, 100);
        var crop = new Effect { Type = "Crop" };
        c.Effects.Add(crop);
        c.Keys["fx." + crop.Id + ".left"] = [new() { Frame = 0, Value = 0 }, new() { Frame = 100, Value = 50 }];

        Assert.Equal(1, Edit.Razor(_s, _s.Tracks, 40));
        var right = V.Clips[1];
        string rk = "fx." + right.Effects[0].Id + ".left";
        Assert.NotEqual(crop.Id, right.Effects[0].Id);
        Assert.Equal(new[] { rk }, right.Keys.Keys);
        // The right half goes on from where the cut left the animation.
        Assert.Equal(20, right.Value(rk, 0, 0), 6);
        Assert.Equal(50, right.Value(rk, 60, 0), 6);

        Assert.True(Edit.Move(_s, new[] { right }, 100, 0, 0, false, duplicate: true));
        var dup = V.Clips.Last();
        Assert.Equal(35, dup.Value("fx." + dup.Effects[0].Id + ".left", 30, 0), 6);
    }

    [Fact]
    public void SlideStaysInItsGapAndSlipMovesPartnersAlike()
    {
        var a = Put(V, 0, 30); var b = Put(V, 30, 30); var d = Put(V, 80, 30);
        // b has a left neighbour but a gap of 20 on its right: it slides at most 20.
        Assert.True(Edit.Slide(_s, _p, b, 50));
        Assert.Equal((50L, 80L, 80L), (a.Length, b.End, d.Start));
        // f has a gap of 20 on its left: sliding back stops at e's end.
        var v2 = _s.VideoTracks.ElementAt(1);
        Put(v2, 0, 30); var f = Put(v2, 50, 30);
        Assert.True(Edit.Slide(_s, _p, f, -50));
        Assert.Equal(30L, f.Start);

        // An audio partner starting 15 frames (0.5 s) earlier keeps that offset when slipped.
        var v = Put(V, 200, 60, 2); var au = Put(_s.AudioTracks.First(), 185, 75, 1.5);
        Edit.Link(new[] { v, au });
        Assert.True(Edit.Slip(_s, _p, v, 30));
        Assert.Equal((3.0, 2.5), (v.SourceIn, au.SourceIn));
    }
}
