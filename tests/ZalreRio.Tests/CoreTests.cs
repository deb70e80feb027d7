using ZalreRio.Core;
using ZalreRio.Media;

namespace ZalreRio.Tests;

/// <summary>Timeline edits, undo, project files, rates and timecode, keyframes and probing.</summary>
public class CoreTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test starts with this fresh project.
    /// </summary>
    readonly Project _p = new();
    /// <summary>
    /// By default the sequence has three video and three audio tracks. V(2) and A(0) rely on this.
    /// </summary>
    readonly Sequence _s = Sequence.Create("S", 1920, 1080, "30/1");
    readonly MediaItem _m = new() { Name = "a.mp4", Path = "a.mp4", Kind = MediaKind.Video, Duration = 10, HasVideo = true, HasAudio = true };

    public CoreTests() { _p.Media.Add(_m); _p.Sequences.Add(_s); }

    Track V(int i) => _s.VideoTracks.ElementAt(i);
    Track A(int i) => _s.AudioTracks.ElementAt(i);

    /// <summary>Puts a clip of the test media on a track.</summary>
    Clip Put(Track t, long start, long length, double srcIn = 0)
    {
        var c = new Clip { MediaId = _m.Id, Kind = t.Kind == TrackKind.Video ? ClipKind.Video : ClipKind.Audio, Start = start, Length = length, SourceIn = srcIn };
        // Sort keeps clips in start order, so Clips[i] below is positional.
        t.Clips.Add(c); t.Sort();
        return c;
    }

    /// <summary>A linked video/audio pair made the way a drop makes it.</summary>
    (Clip v, Clip a) Pair(long start)
    {
        // The 4 s range becomes 120 frames at 30 fps.
        var l = Edit.ClipsFor(_m, _s.Rate, start, 0, 4);
        V(0).Clips.Add(l[0]); A(0).Clips.Add(l[1]);
        return (l[0], l[1]);
    }

    [Fact]
    public void ClipsForGivesLinkedPairAndRazorCutsBoth()
    {
        var (v, a) = Pair(0);
        Assert.Equal((ClipKind.Video, ClipKind.Audio), (v.Kind, a.Kind));
        Assert.Equal(120, v.Length);
        Assert.NotNull(v.LinkId);
        Assert.Equal(v.LinkId, a.LinkId);

        // Both linked clips are cut at frame 30. The right halves start at 30, run 90 frames, and
        // read from 30/30 = 1 s.
        Assert.Equal(2, Edit.Razor(_s, _s.Tracks, 30));
        var rv = V(0).Clips[1]; var ra = A(0).Clips[1];
        Assert.Equal((30L, 90L, 1.0), (rv.Start, rv.Length, rv.SourceIn));
        Assert.Equal(rv.LinkId, ra.LinkId);
        // The right halves get a link id of their own, shared only between them.
        Assert.NotEqual(v.LinkId, rv.LinkId);
        Assert.Equal(30, v.Length);
        // A cut on a clip's edge, or on a locked track, does nothing.
        A(0).Locked = true;
        // At 60 only the video is cut, because the audio track is locked.
        Assert.Equal(1, Edit.Razor(_s, _s.Tracks, 60));
        // Frame 30 is now an edge, so nothing is cut.
        Assert.Equal(0, Edit.Razor(_s, _s.Tracks, 30));
    }

    /// <summary>Effect keyframe tracks are named after the effect id, which a copy renews.</summary>
    [Fact]
    public void RazorAndDuplicateKeepEffectKeyframes()
    {
        var c = new Clip { MediaId = _m.Id, Kind = ClipKind.Video, Length = 100 };
        V(0).Clips.Add(c);
        var crop = new Effect { Type = "Crop" };
        c.Effects.Add(crop);
        // Crop left animates from 0 to 50 over frames 0–100.
        c.Keys["fx." + crop.Id + ".left"] = [new() { Frame = 0, Value = 0 }, new() { Frame = 100, Value = 50 }];

        Assert.Equal(1, Edit.Razor(_s, _s.Tracks, 40));
        var right = V(0).Clips[1];
        string rk = "fx." + right.Effects[0].Id + ".left";
        Assert.NotEqual(crop.Id, right.Effects[0].Id);
        Assert.Equal(new[] { rk }, right.Keys.Keys);
        // The right half goes on from where the cut left the animation.
        Assert.Equal(20, right.Value(rk, 0, 0), 6);
        Assert.Equal(50, right.Value(rk, 60, 0), 6);

        Assert.True(Edit.Move(_s, new[] { right }, 100, 0, 0, false, duplicate: true));
        var dup = V(0).Clips.Last();
        // The copy is re-keyed to its new effect id. Its frame 30 is the original frame 70, which
        // is 35.
        Assert.Equal(35, dup.Value("fx." + dup.Effects[0].Id + ".left", 30, 0), 6);
    }

    [Fact]
    public void RippleInsertSplitsAndPushesAndOverwriteReplacesRange()
    {
        var c = Put(V(0), 0, 100);
        Edit.RippleInsert(new[] { V(0) }, 40, 20, _s.Rate);
        // Inserting 20 frames at 40 splits the clip into 0–40 and 60–120.
        Assert.Equal(new[] { (0L, 40L), (60L, 60L) }, V(0).Clips.Select(x => (x.Start, x.Length)));

        Edit.Overwrite(V(0), new Clip { Kind = ClipKind.Color, Start = 30, Length = 40 }, _s.Rate);
        Assert.Equal(new[] { (0L, 30L), (30L, 40L), (70L, 50L) }, V(0).Clips.Select(x => (x.Start, x.Length)));
        // The tail now starts at 70. It read from frame 40 and moves 10 frames on, so it reads
        // from 50/30 s.
        Assert.Equal(50 / 30.0, V(0).Clips[2].SourceIn, 6);
    }

    [Fact]
    public void MoveModes()
    {
        var a = Put(V(0), 0, 30); var b = Put(V(0), 30, 30);
        // Normal: the landing range is cleared.
        Assert.True(Edit.Move(_s, new[] { a }, 45, 0, 0, false));
        // a lands on 45–75 and clears b's 45–60, leaving b as 30–45.
        Assert.Equal(new[] { (30L, 15L), (45L, 30L) }, V(0).Clips.Select(x => (x.Start, x.Length)));
        // Insert: the destination ripples right by the moved length.
        Assert.True(Edit.Move(_s, new[] { a }, -45, 0, 0, true));
        // Back at 0 with insert, b is pushed 30 frames, from 30 to 60.
        Assert.Equal(new[] { (0L, 30L), (60L, 15L) }, V(0).Clips.Select(x => (x.Start, x.Length)));
        // Duplicate onto another track keeps the original and gives a copy.
        Assert.True(Edit.Move(_s, new[] { a }, 0, 1, 0, false, duplicate: true));
        Assert.Contains(a, V(0).Clips);
        Assert.Single(V(1).Clips);
        Assert.NotEqual(a.Id, V(1).Clips[0].Id);
        // Refused: left of 0, a locked target, a track out of range; nothing changes.
        V(2).Locked = true;
        Assert.False(Edit.Move(_s, new[] { b }, -100, 0, 0, false));
        Assert.False(Edit.Move(_s, new[] { b }, 0, 2, 0, false));
        // An offset of 5 tracks is beyond the six tracks.
        Assert.False(Edit.Move(_s, new[] { b }, 0, 5, 0, false));
        Assert.Equal(60, b.Start);
    }

    [Fact]
    public void TrimAndRippleTrim()
    {
        var a = Put(V(0), 30, 60, srcIn: 1); var b = Put(V(0), 90, 30);
        // Left edge grows only as far as the source before SourceIn (1 s = 30 frames).
        Assert.True(Edit.Trim(_s, _p, a, true, 0, false));
        // SourceIn 1 s allows exactly 30 frames of growth, down to Start 0 and SourceIn 0.
        Assert.Equal((0L, 90L, 0.0), (a.Start, a.Length, a.SourceIn));
        // Right edge stops at the next clip without ripple.
        Assert.False(Edit.Trim(_s, _p, a, false, 120, false));
        // Ripple trim of the head keeps the start and pulls what follows left.
        Assert.True(Edit.Trim(_s, _p, a, true, 30, true));
        // 30 frames come off the head, so SourceIn returns to 1 while Start stays at 0. b moves
        // from 90 to 60.
        Assert.Equal((0L, 60L, 1.0), (a.Start, a.Length, a.SourceIn));
        Assert.Equal(60, b.Start);
    }

    [Fact]
    public void RollSlipAndSlide()
    {
        var a = Put(V(0), 0, 30); var b = Put(V(0), 30, 30, srcIn: 1); var c = Put(V(0), 60, 30, srcIn: 2);
        Assert.True(Edit.Roll(_s, _p, a, b, 10));
        // Rolling +10 moves the a/b edge to 40. b loses 10 frames and reads 10/30 s later.
        Assert.Equal((40L, 40L, 20L, 1 + 10 / 30.0), (a.Length, b.Start, b.Length, b.SourceIn));

        Assert.True(Edit.Slip(_s, _p, b, 15));
        // 15 frames is 0.5 s added to SourceIn. The position is unchanged.
        Assert.Equal(1.5 + 10 / 30.0, b.SourceIn, 6);
        Assert.Equal(40, b.Start);

        // A reversed left clip ends on SourceIn: rolling reads earlier source, down to 0.
        var r = Put(V(1), 0, 30, srcIn: 0.2); r.Reverse = true; var q = Put(V(1), 30, 30);
        Assert.True(Edit.Roll(_s, _p, r, q, 10));
        // SourceIn 0.2 s is only 6 frames of earlier source, so the roll stops at 30 + 6 = 36
        // frames.
        Assert.Equal((36L, 0.0), (r.Length, Math.Round(r.SourceIn, 6)));

        // Slide moves b between its neighbours; c's animation follows its content.
        c.Keys["Opacity"] = [new Keyframe { Frame = 15, Value = 50 }];
        Assert.True(Edit.Slide(_s, _p, b, 6));
        // Sliding b by +6 grows a to 46 and moves c's start to 66, shortening c to 24.
        Assert.Equal((46L, 46L, 66L, 24L), (a.Length, b.Start, c.Start, c.Length));
        Assert.Equal(9, c.Keys["Opacity"][0].Frame);
        // c's head loses 6 frames: its key moves from 15 to 9, and SourceIn goes from 2 to 2 +
        // 6/30.
        Assert.Equal(2.2, c.SourceIn, 6);
    }

    [Fact]
    public void RateStretchAndSpeed()
    {
        var a = Put(V(0), 0, 60); var b = Put(V(0), 60, 30);
        Assert.False(Edit.RateStretch(_s, _p, a, 90, false));   // would run into b
        Assert.True(Edit.RateStretch(_s, _p, a, 30, false));
        // 60 frames squeezed into 30 doubles the speed.
        Assert.Equal((30L, 2.0), (a.Length, a.Speed));

        Edit.SetSpeed(_s, a, 0.5, true, ripple: true);
        // 30 frames at speed 2 is 60 frames of content, which takes 120 frames at 0.5. Ripple
        // pushes b by 90, to 150.
        Assert.Equal((120L, true), (a.Length, a.Reverse));
        Assert.Equal(150, b.Start);
        Edit.SetSpeed(_s, a, 0.25, false, ripple: false);        // growth is cut back at b
        // Speed 0.25 would need 240 frames, but without ripple a stops at b's start, 150.
        Assert.Equal(150, a.Length);
    }

    [Fact]
    public void DeleteCloseGapAndLiftExtract()
    {
        var a = Put(V(0), 0, 30); var b = Put(V(0), 30, 30); var c = Put(V(0), 90, 30); var d = Put(A(0), 60, 60);
        Edit.Delete(_s, new[] { b }, ripple: false);
        // Deleting without ripple leaves the gap, so c stays at 90.
        Assert.Equal(90, c.Start);
        Edit.Delete(_s, new[] { a }, ripple: true);
        // V1 closes up; A1 had nothing crossing [0,30] and shifts too.
        Assert.Equal((60L, 30L), (c.Start, d.Start));
        // Frame 70 is inside c, not in a gap.
        Assert.False(Edit.CloseGap(_s, V(0), 70));
        Assert.True(Edit.CloseGap(_s, V(0), 10));
        Assert.Equal(0, c.Start);

        // Lift leaves a hole on the targeted tracks; extract closes it.
        Edit.ClearInOut(_s, 10, 20, extract: false);
        Assert.Equal(new[] { (0L, 10L), (20L, 10L) }, V(0).Clips.Select(x => (x.Start, x.Length)));
        Edit.ClearInOut(_s, 0, 10, extract: true);
        // Extracting 0–10 removes the first piece and pulls the 20–30 piece left by 10.
        Assert.Equal(new[] { (10L, 10L) }, V(0).Clips.Select(x => (x.Start, x.Length)));
    }

    [Fact]
    public void LinkUnlinkAndTracks()
    {
        var a = Put(V(0), 0, 30); var b = Put(A(0), 0, 30);
        Edit.Link(new[] { a, b });
        Assert.Equal(new[] { a, b }, _s.Linked(a));
        Edit.Unlink(new[] { a, b });
        Assert.Equal(new[] { a }, _s.Linked(a));

        var t = Edit.AddTrack(_s, TrackKind.Video);
        Assert.Equal("V4", t.Name);
        // The new video track goes after V3, before the audio tracks.
        Assert.Equal(3, _s.Tracks.IndexOf(t));
        var s1 = Sequence.Create("x", 100, 100, "30/1", 1, 1);
        // The only video track of a sequence can't be deleted.
        Assert.False(Edit.DeleteTrack(s1, s1.Tracks[0]));
        Assert.True(Edit.DeleteTrack(_s, V(1)));
        // After V2 is deleted the rest are renamed, so the names stay V1–V3.
        Assert.Equal(new[] { "V1", "V2", "V3", "A1", "A2", "A3" }, _s.Tracks.Select(x => x.Name));
    }

    [Fact]
    public void SnapAndEditPoints()
    {
        var a = Put(V(0), 10, 20); Put(V(0), 50, 10);
        _s.Playhead = 100;
        var pts = Edit.SnapPoints(_s, new[] { a }).ToList();
        // The dragged clip's own end, 30, is not offered as a snap point.
        Assert.DoesNotContain(30L, pts);
        Assert.Equal(50, Edit.Snap(47, pts, 5, out var snapped));
        Assert.True(snapped);
        // The nearest point, 60, is 10 away, beyond the 5-frame range, so 70 stays.
        Assert.Equal(70, Edit.Snap(70, pts, 5, out snapped));
        Assert.False(snapped);
        Assert.Equal(30L, Edit.NextEdit(_s, 10, true));
        Assert.Equal(10L, Edit.NextEdit(_s, 30, false));
        // No edit point lies after 60 apart from the playhead, which is not counted.
        Assert.Null(Edit.NextEdit(_s, 60, true));
    }

    [Fact]
    public void UndoRedoThroughSnapshots()
    {
        var h = new History();
        h.Push("Add", ProjectIO.Serialize(_p));
        Put(V(0), 0, 30);
        var after = ProjectIO.Serialize(_p);

        // Undo takes the current state so that Redo can return to it.
        var back = ProjectIO.Deserialize(h.Undo(after, out var name)!);
        Assert.Equal("Add", name);
        Assert.Empty(back.Sequences[0].AllClips);
        Assert.Single(ProjectIO.Deserialize(h.Redo(ProjectIO.Serialize(back), out _)!).Sequences[0].AllClips);

        h.Undo(after, out _);
        // A push after an undo drops the redo entries.
        h.Push("Other", after);
        Assert.False(h.CanRedo);
        Assert.Equal("Other", h.UndoName);
    }

    [Fact]
    public void SaveLoadRelinksByFileName()
    {
        var dir = Directory.CreateTempSubdirectory("zr").FullName;
        File.WriteAllText(Path.Combine(dir, "a.mp4"), "");
        _m.Path = Path.Combine(dir, "gone", "a.mp4");
        // The media path points into a folder that doesn't exist, so Load must relink it by file
        // name.
        Put(V(0), 5, 30).Keys["Scale"] = [new Keyframe { Frame = 3, Value = 80, Ease = Interp.Hold }];
        var file = Path.Combine(dir, "p" + ProjectIO.Ext);
        ProjectIO.Save(_p, file);

        var p = ProjectIO.Load(file);
        Assert.Equal(Path.Combine(dir, "a.mp4"), p.Media[0].Path);
        var c = p.Sequences[0].AllClips.Single();
        Assert.Equal((5L, 30L, Interp.Hold), (c.Start, c.Length, c.Keys["Scale"][0].Ease));
        Assert.Equal(_s.Id, p.ActiveSequenceId);
        // Only the media file and the project file remain.
        Assert.Equal(2, Directory.GetFiles(dir).Length);     // no temp file is left behind
    }

    [Fact]
    public void LegacyProjectKeepsAudioAssetsAudio()
    {
        var p = ProjectIO.Deserialize("""
            { "Name": "Old", "Fps": 25,
              "Assets": [ { "Id": "v", "Path": "v.mp4", "Kind": "video", "Duration": 4, "HasAudio": true },
                          { "Id": "s", "Path": "s.wav", "Kind": "audio", "Duration": 2 } ],
              "Clips": [ { "AssetId": "v", "In": 1, "Out": 3 }, { "AssetId": "s" } ] }
            """);
        var s = p.Sequences.Single();
        Assert.Equal(25, s.Rate.Fps);
        var v1 = s.VideoTracks.First().Clips; var a1 = s.AudioTracks.First().Clips;
        // At 25 fps, In 1 s to Out 3 s is 50 frames, placed at 0.
        Assert.Equal(new[] { (ClipKind.Video, 0L, 50L) }, v1.Select(c => (c.Kind, c.Start, c.Length)));
        // The video's audio goes on A1 as a linked clip. The 2 s audio asset follows it on A1 at
        // 50, not on V1.
        Assert.Equal(new[] { (0L, 50L), (50L, 50L) }, a1.Select(c => (c.Start, c.Length)));
        Assert.Equal(v1[0].LinkId, a1[0].LinkId);
    }

    [Fact]
    public void NormalizeRepairsDamagedFile()
    {
        var p = ProjectIO.Deserialize("""
            { "Version": 2, "ActiveSequenceId": "nope",
              "Sequences": [ { "Id": "q", "Width": 1081, "Height": 9, "PixelsPerFrame": -1,
                "Tracks": [ { "Kind": 1, "Clips": [ { "Start": -5, "Length": 0, "Speed": 0 } ] } ] } ] }
            """);
        var s = p.Sequences[0];
        // An unknown active id falls back to the first sequence.
        Assert.Equal("q", p.ActiveSequenceId);
        // The impossible size and negative zoom fall back to 1920×1080 and 4.
        Assert.Equal((1920, 1080, 4.0), (s.Width, s.Height, s.PixelsPerFrame));
        Assert.Equal(new[] { "V1", "A1" }, s.Tracks.Select(t => t.Name));
        var c = s.AllClips.Single();
        // The clip is clamped: negative Start to 0, zero Length to 1, zero Speed to 1.
        Assert.Equal((0L, 1L, 1.0), (c.Start, c.Length, c.Speed));
        // A file with no sequences gets one.
        Assert.Single(ProjectIO.Deserialize("{\"Version\":2}").Sequences);
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ProjectIO.Deserialize("{ not json"));
    }

    [Fact]
    public void RatesAndTimecode()
    {
        Assert.Equal(new FrameRate(30000, 1001), FrameRate.Parse("29.97"));
        Assert.Equal(new FrameRate(24, 1), FrameRate.Parse("24/1"));
        // A zero denominator falls back to 30/1, as NaN does.
        Assert.Equal(new FrameRate(30, 1), FrameRate.Parse("30/0"));
        Assert.Equal(new FrameRate(23500, 1000), FrameRate.FromDouble(23.5));
        Assert.Equal(new FrameRate(30, 1), FrameRate.FromDouble(double.NaN));

        var r = new FrameRate(25, 1);
        // 90030 frames at 25 fps is 3601 s plus 5 frames, which is 01:00:01:05.
        Assert.Equal("01:00:01:05", Timecode.Format(90030, r));
        Assert.Equal("-00:00:00:05", Timecode.Format(-5, r));
        Assert.True(Timecode.TryParse("1:00:01:05", r, out var f));
        Assert.Equal(90030, f);
        // "#" takes a raw frame number.
        Assert.True(Timecode.TryParse("#42", r, out f));
        Assert.Equal(42, f);
        // ";" separates fields like ":", so 2 s and 10 frames make 60.
        Assert.True(Timecode.TryParse("2;10", r, out f));
        Assert.Equal(60, f);
        Assert.False(Timecode.TryParse("1:x:2", r, out _));
        Assert.False(Timecode.TryParse("1:2:3:4:5", r, out _));
    }

    [Fact]
    public void KeyframeValues()
    {
        var c = new Clip();
        Assert.Equal(7, c.Value("Opacity", 5, 7));
        c.Keys["Opacity"] = [new Keyframe { Frame = 10, Value = 0 }, new Keyframe { Frame = 20, Value = 100, Ease = Interp.Hold }, new Keyframe { Frame = 30, Value = 0 }];
        // Before the first key the value is held at the first key's value.
        Assert.Equal(0, c.Value("Opacity", 0, 7));
        // 12.5 is a quarter of the way from 0 to 100, giving 25.
        Assert.Equal(25, c.Value("Opacity", 12.5, 7));
        // Hold keeps 100 until the next key at 30.
        Assert.Equal(100, c.Value("Opacity", 29, 7));
        Assert.Equal(0, c.Value("Opacity", 40, 7));
        c.Keys["Opacity"][0].Ease = Interp.Smooth;
        // Smooth matches 3t² − 2t³ at t = 0.25: 0.15625 · 100.
        Assert.Equal(15.625, c.Value("Opacity", 12.5, 7), 6);
    }

    [Fact]
    public async Task ProbeReadsVideoAudioAndImages()
    {
        var av = await Probe.Analyze(TestMedia.VideoWithAudio());
        Assert.Equal((MediaKind.Video, true, true, 160, 90, "30/1"), (av.Kind, av.HasVideo, av.HasAudio, av.Width, av.Height, av.FrameRate));
        Assert.Equal(2, av.Duration, 1);

        var wav = await Probe.Analyze(TestMedia.Make("tone.wav", "-f", "lavfi", "-i", "sine=duration=1", "-ar", "44100"));
        Assert.Equal((MediaKind.Audio, false, 44100), (wav.Kind, wav.HasVideo, wav.SampleRate));

        var png = await Probe.Analyze(TestMedia.Make("still.png", "-f", "lavfi", "-i", "color=red:s=64x32", "-frames:v", "1"));
        Assert.Equal((MediaKind.Image, 64, 32, false), (png.Kind, png.Width, png.Height, png.HasAudio));

        var txt = Path.Combine(TestMedia.Dir, "notes.txt");
        File.WriteAllText(txt, "not media");
        // ThrowsAsync wants the exact type: plain IOException for a non-media file,
        // FileNotFoundException for a missing one.
        await Assert.ThrowsAsync<IOException>(() => Probe.Analyze(txt));
        await Assert.ThrowsAsync<FileNotFoundException>(() => Probe.Analyze(txt + ".missing"));
    }
}
