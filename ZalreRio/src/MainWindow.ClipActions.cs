/*
 * Editing commands for the main window: frame holds, match frame, effects, transitions, fit and
 * fill, audio fades, titles and generators, and placing media on the timeline. Each change to the
 * sequence runs inside Do with a label and a closure that returns true or false. Clips are
 * captured as ids before that call and looked up again with Seq.Find inside the closure.
 * PlaceMedia does the placement work for both overwrite and insert. MatchSequenceIfEmpty may
 * change the sequence size and rate first.
 */
using ZalreRio.Core;
using ZalreRio.Media;
using ZalreRio.Render;
using ZalreRio.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalreRio;

public partial class MainWindow
{
    // =============================================================== frame tools

    /// <summary>Freeze the playhead frame of the selected clip into a still image added above it.</summary>
    public async void FrameHold()
    {
        // Use the selected video clip only if the playhead lies strictly inside it, so the split
        // below cuts inside the clip. Otherwise scan video tracks from last to first and take the
        // first visible, unlocked track's video clip under the playhead.
        Clip? c = PrimarySelected is { } sel && sel.Kind == ClipKind.Video && sel.Start < Playhead && Playhead < sel.End ? sel
            : Seq.VideoTracks.Reverse().Where(t => !t.Hidden && !t.Locked).Select(t => t.At(Playhead)).FirstOrDefault(x => x != null && x.Kind == ClipKind.Video);
        if (c == null) { Status("Put the playhead over a video clip"); return; }
        MediaItem? m = P.MediaById(c.MediaId);
        if (m == null || m.Missing) return;
        long at = Playhead;
        // Clamp the source time to [0, duration - 0.02] so the grab stays short of the end. A 10 s
        // file allows at most 9.98 s, and a file shorter than 0.02 s gives 0.
        double t = Math.Clamp(c.SourceTimeAt(at, Seq.Rate, m.Duration), 0, Math.Max(0, m.Duration - 0.02));
        Status("Creating frame hold…");
        // Rounding down to an even size keeps the frame at 2 or more: 1921 becomes 1920, and a
        // width of 1 becomes 0 and then 2.
        int w = Math.Max(2, m.Width & ~1), h = Math.Max(2, m.Height & ~1);
        var px = await Assets.GrabFrame(m, t, w, h);
        if (px == null) { Status("Couldn't read that frame"); return; }
        string dir = Path.Combine(MediaCache.Dir, "Holds"); Directory.CreateDirectory(dir);
        // The name carries the source time to three decimals, such as "clip hold 3.500s.png".
        // Holding the same frame again gives the same path, so File.Create rewrites the file and
        // the search below reuses the existing media item.
        string path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(m.Name)} hold {t:0.000}s.png");
        // The PNG is converted and encoded on a worker thread, and the method only continues once
        // the file is fully written.
        await Task.Run(() =>
        {
            var bmp = Assets.ToBitmap(px, w, h);
            var pe = new PngBitmapEncoder(); pe.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(path); pe.Save(fs);
        });
        // Paths are compared case-insensitively so an existing still for this file is found and
        // not added twice.
        MediaItem? still = P.Media.FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
        if (still == null)
        {
            still = await Probe.Analyze(path);
            still.Name = Path.GetFileName(path);
            P.Media.Add(still);
            await Prepare(still);
        }
        // Only the id is captured, so the closure acts on whatever clip has that id when it runs.
        string id = c.Id;
        Do("Frame Hold", () =>
        {
            var cl = Seq.Find(id); if (cl == null) return false;
            var tr = Seq.TrackOf(cl);
            // Split at the playhead and keep its right half. That half is replaced by an image
            // clip with the same start, length and track, while the left half stays video. A null
            // right half makes the closure return false.
            var right = Edit.Split(tr, cl, at, Seq.Rate); if (right == null) return false;
            var hold = Edit.Clone(right);
            hold.Kind = ClipKind.Image; hold.MediaId = still.Id; hold.Name = still.Name;
            hold.LinkId = null;                                  // a still has no audio, so don't drag the linked half
            // Source offset, speed and reverse are reset because a still image has no timing of
            // its own.
            hold.SourceIn = 0; hold.Speed = 1; hold.Reverse = false;
            // The clone goes in where the right half was, and Sort restores clip order on the
            // track.
            tr.Clips.Remove(right); tr.Clips.Add(hold); tr.Sort();
            return true;
        });
        _project.Refresh();
    }

    /// <summary>Open the source monitor on the upstream clip at the playhead.</summary>
    void MatchFrame()
    {
        // Unlike FrameHold, the clip may start exactly at the playhead, it only needs a source,
        // and locked tracks count. The fallback scans video tracks from last to first, then audio
        // tracks in order, skipping hidden ones.
        Clip? c = PrimarySelected is { } sel && sel.HasSource && sel.Start <= Playhead && Playhead < sel.End ? sel
            : Seq.VideoTracks.Reverse().Concat(Seq.AudioTracks).Where(t => !t.Hidden).Select(t => t.At(Playhead)).FirstOrDefault(x => x != null && x.HasSource);
        if (c == null) return;
        MediaItem? m = P.MediaById(c.MediaId); if (m == null) return;
        OpenInSource(m, c.SourceTimeAt(Playhead, Seq.Rate, m.Duration));
    }

    // =============================================================== effects / generators

    /// <summary>Add an effect to the selection (or drop it onto a clip). No selection + no target → status hint.</summary>
    public void ApplyEffect(string type, IList<Clip>? targets = null)
    {
        var def = Fx.Get(type); if (def == null) return;
        // Explicit targets, such as a drop, take precedence over the selection, and only visual
        // clips are kept.
        var ids = (targets ?? SelectedClips()).Where(c => c.IsVisual).Select(c => c.Id).ToList();
        if (ids.Count == 0) { Status("Select a video clip, then apply the effect (or drag it onto a clip)"); return; }
        Do("Apply " + def.Name, () =>
        {
            foreach (string id in ids)
            {
                Clip? c = Seq.Find(id); if (c == null) continue;
                var e = new Effect { Type = type };
                // Each new effect starts from the default value, the fifth tuple element, of every
                // parameter in its definition.
                foreach (var (key, _, _, _, def0) in def.Params) e.P[key] = def0;
                if (def.HasColor) e.Color = "#FF00B140";
                c.Effects.Add(e);
            }
            return true;
        });
        _selectLeftTab(1);
    }

    /// <summary>Apply a browser item by its drag format: effect, transition or generator.</summary>
    public void ApplyFromBrowser(string format, string type)
    {
        if (format == TimelineView.EffectFormat) { ApplyEffect(type); return; }
        // The transition's Audio flag from Transitions.All decides whether audio or visual clips
        // are targeted.
        if (format == TimelineView.TransitionFormat) { ApplyTransitionToSelection(type, Transitions.All.First(t => t.Type == type).Audio); return; }
        if (format == TimelineView.GeneratorFormat) AddGenerator(type, null, Playhead);
    }

    /// <summary>
    /// One second of frames, rounded, and never below 2: 29.97 fps gives 30, 23.976 gives 24, and 1
    /// fps gives 2.
    /// </summary>
    long DefaultTransitionFrames => Math.Max(2, (long)Math.Round(Seq.Rate.Fps));

    /// <summary>Toolbar/Effects "Apply to Selection": cross dissolves at a shared cut, otherwise a 1 s edge transition.</summary>
    void ApplyTransitionToSelection(string type, bool audio)
    {
        long len = DefaultTransitionFrames;
        var sel = SelectedClips().Where(c => audio ? c.Kind == ClipKind.Audio : c.IsVisual).ToList();
        Do("Apply " + Transitions.Name(type), () =>
        {
            bool any = false;
            if (sel.Count > 0)
            {
                // Per clip: if the clip ending exactly at its start is also selected, that clip's
                // Out covers the shared cut. If it is unselected, its Out gets the full length.
                // With no neighbour, the clip's own In is used, capped at its length. Every
                // selected clip also gets an Out. For adjacent selected A and B, A's Out covers
                // the A|B cut and B gets only an Out.
                foreach (string id in sel.Select(h => h.Id).ToList())
                {
                    Clip? c = Seq.Find(id); var tr = Seq.TrackOf(c);
                    var prev = tr.Clips.FirstOrDefault(x => x.End == c.Start && x != c);
                    if (prev != null && Selection.Contains(prev.Id)) { /* handled when we hit that clip */ }
                    else if (prev != null) { prev.Out = new Transition { Type = type, Frames = len }; }
                    else c.In = new Transition { Type = type, Frames = Math.Min(len, c.Length) };
                    c.Out = new Transition { Type = type, Frames = Math.Min(len, c.Length) };
                    any = true;
                }
                // With a selection the closure returns here, even if no clip was found.
                return any;
            }
            // Nothing selected: use the cut nearest the playhead on each targeted track.
            long at = Playhead;
            // Comparison chains left to right, so this reads (Kind == Audio) == audio and matches
            // track kind to the transition kind.
            foreach (Track tr in Seq.Tracks.Where(t => t.Targeted && !t.Locked
                                                       && t.Kind == TrackKind.Audio == audio))
            {
                // Every clip start and end is a candidate, ordered by distance from the playhead.
                // Casting to long? makes an empty track yield null rather than 0. With the
                // playhead at 100 and clips [0,90) and [90,200), the nearest cut is 90.
                long? cut = tr.Clips.SelectMany(k => new[] { k.Start, k.End }).OrderBy(p => Math.Abs(p - at)).Cast<long?>().FirstOrDefault();
                if (cut == null) continue;
                // Prefer the clip ending at the cut, which gets an Out. Only when none ends there
                // does the clip starting at it get an In.
                var a = tr.Clips.FirstOrDefault(n => n.End == cut);
                var b = tr.Clips.FirstOrDefault(n => n.Start == cut);
                if (a != null) { a.Out = new Transition { Type = type, Frames = len }; any = true; }
                else if (b != null) { b.In = new Transition { Type = type, Frames = Math.Min(len, b.Length) }; any = true; }
            }
            return any;
        });
    }

    /// <summary>Drop a transition straddling the clip edge nearest the drop.</summary>
    void ApplyTransitionAt(string type, Clip target, long frame)
    {
        long len = DefaultTransitionFrames;
        string id = target.Id;
        // The transition kind must match the target clip kind, or only a status hint is shown.
        if (Transitions.All.First(t => t.Type == type).Audio != (target.Kind == ClipKind.Audio))
        { Status(Transitions.All.First(t => t.Type == type).Audio ? "Audio transitions go on audio clips" : "Video transitions go on video clips"); return; }
        Do("Apply " + Transitions.Name(type), () =>
        {
            Clip? c = Seq.Find(id); var tr = Seq.TrackOf(c);
            // Pick the nearer edge. A tie goes to the out edge: for clip 100–200 and frame 150, 50
            // < 50 is false, so Out is set.
            if (frame - c.Start < c.End - frame)
            {
                var prev = tr.Clips.FirstOrDefault(x => x.End == c.Start && x != c);
                if (prev != null) prev.Out = new Transition { Type = type, Frames = len };
                else c.In = new Transition { Type = type, Frames = Math.Min(len, c.Length) };
            }
            else c.Out = new Transition { Type = type, Frames = Math.Min(len, c.Length) };
            return true;
        });
    }

    /// <summary>Fit-to-frame: scale and center so the clip fills (or just fits) the sequence.</summary>
    public void FitClip(bool fill)
    {
        Clip? c = PrimarySelected;
        if (c == null) return;
        MediaItem? m = P.MediaById(c.MediaId);
        Do(fill ? "Fill Frame" : "Fit to Frame", () =>
        {
            var cl = Seq.Find(c.Id);
            cl.Keys.Remove("scale");
            // Fit, or fill with unknown media, resets Scale to 100. The scale key is removed in
            // both cases.
            if (!fill || m == null) { cl.Scale = 100; return true; }
            var (w, h) = Compositor.BaseSize(cl, m, Seq);
            // Take the larger of the width and height ratios so the frame is covered, cropping the
            // other axis. A 960×540 base in a 1920×1080 sequence gives f = 2 and Scale 200.
            double f = Math.Max(Seq.Width / Math.Max(1, w), Seq.Height / Math.Max(1, h));
            cl.Scale = Math.Round(f * 100, 2);
            return true;
        });
    }

    // =============================================================== audio edits

    /// <summary>Toolbar "Audio → Fade In/Out": fade selected audio clips with the default audio transition (about one second).</summary>
    public void AudioFade(bool fadeIn)
    {
        var ids = SelectedClips().Where(c => c.Kind == ClipKind.Audio).Select(c => c.Id).ToList();
        if (ids.Count == 0) return;
        Do(fadeIn ? "Audio Fade In" : "Audio Fade Out", () =>
        {
            foreach (string id in ids)
            {
                Clip? c = Seq.Find(id);
                // Each fade lasts the default one second, capped at the clip length, and replaces
                // any existing In or Out.
                var t = new Transition { Type = DefaultAudioTransition, Frames = Math.Min(DefaultTransitionFrames, c.Length) };
                if (fadeIn) c.In = t; else c.Out = t;
            }
            return true;
        });
    }

    // =============================================================== titles / generators

    /// <summary>A free video track at the clip's time. <paramref name="preferred"/> is used if it's free, video and unlocked; otherwise a higher empty track, or a new one.</summary>
    Track FreeVideoTrack(long start, long len, Track? preferred = null)
    {
        // Half-open overlap test: [start, start + len) clashes with a clip only if each starts
        // before the other ends. A clip ending at 100 does not block a new clip starting at 100.
        if (preferred != null && preferred.Kind == TrackKind.Video && !preferred.Locked
            && !preferred.Clips.Any(c => c.Start < start + len && c.End > start)) return preferred;
        // Skip(1) means the first video track is never picked here. When no other track is free, a
        // new video track is added.
        foreach (var tr in Seq.VideoTracks.Skip(1))
            if (!tr.Locked && !tr.Clips.Any(c => c.Start < start + len && c.End > start)) return tr;
        return Edit.AddTrack(Seq, TrackKind.Video);
    }

    /// <summary>Drop a Title clip at the playhead, positioned at the given canvas point.</summary>
    void AddTitleAt(Point seqPoint)
    {
        // Titles last five seconds of frames, at least 1.
        long at = Playhead, len = Math.Max(1, (long)Math.Round(Seq.Rate.Fps * 5));
        string? id = null;
        Do("Add Title", () =>
        {
            Track tr = FreeVideoTrack(at, len, null);
            var c = new Clip
            {
                Kind = ClipKind.Title, Name = "Title", Start = at, Length = len,
                Title = new TitleStyle { Text = "Your title", Size = Math.Round(Seq.Height / 9.0) },
                PosX = Math.Round(seqPoint.X - Seq.Width / 2.0), PosY = Math.Round(seqPoint.Y - Seq.Height / 2.0)
            };
            tr.Clips.Add(c); tr.Sort(); id = c.Id;
            return true;
        });
        // id stays null unless the closure ran, and then there is nothing to select.
        if (id == null) return;
        Selection.Clear(); Selection.Add(id);
        SetTool(EditTool.Select); SelectionChanged();
        _selectLeftTab(1);
    }

    /// <summary>New title / colour matte / adjustment layer / black video at `frame` (drop on a video track or in an empty palette spot).</summary>
    public void AddGenerator(string type, Track? track, long frame)
    {
        long len = Math.Max(1, (long)Math.Round(Seq.Rate.Fps * 5));
        string? id = null;
        Do("Add " + type, () =>
        {
            // A given track is used only if it is a video track. Otherwise the generator goes on a
            // free video track at that time.
            Track tr = track != null && track.Kind == TrackKind.Video ? track : FreeVideoTrack(frame, len);
            var c = type switch
            {
                "Title" => new Clip { Kind = ClipKind.Title, Name = "Title", Title = new TitleStyle { Text = "Your title", Size = Math.Round(Seq.Height / 9.0) } },
                "Color" => new Clip { Kind = ClipKind.Color, Name = "Color Matte", Color = "#FF1E2230" },
                "Black" => new Clip { Kind = ClipKind.Color, Name = "Black Video", Color = "#FF000000" },
                _ => new Clip { Kind = ClipKind.Adjustment, Name = "Adjustment Layer" },
            };
            c.Start = frame; c.Length = len;
            // Unlike AddTitleAt, the clip is placed with Edit.Overwrite.
            Edit.Overwrite(tr, c, Seq.Rate);
            id = c.Id;
            return true;
        });
        if (id == null) return; Selection.Clear(); Selection.Add(id); SelectionChanged(); _selectLeftTab(1);
    }

    /// <summary>Title-pane layout preset — clears position/scale keys and sets size, style and placement.</summary>
    public void TitlePreset(string kind)
    {
        Clip? c = PrimarySelected; if (c?.Kind != ClipKind.Title) return;
        Do("Title Preset", () =>
        {
            var cl = Seq.Find(c.Id);
            // Presets clear position and scale keys so the fixed values below take effect.
            cl.Keys.Remove("posx"); cl.Keys.Remove("posy"); cl.Keys.Remove("scale");
            cl.Scale = 100;
            var t = cl.Title!;
            switch (kind)
            {
                case "lower":    // lower third: boxed, bottom-left
                    t.Size = Math.Round(Seq.Height / 16.0); t.Align = 0;
                    t.Box = true; t.BoxColor = "#CC0B0D12"; t.Shadow = false; t.Bold = true;
                    // Offsets scale with the sequence: in 1920×1080 the lower third sits at PosX
                    // -537.6, PosY 345.6 from centre.
                    cl.PosX = -Seq.Width * 0.28; cl.PosY = Seq.Height * 0.32;
                    break;
                case "subtitle":
                    t.Size = Math.Round(Seq.Height / 20.0); t.Align = 1;
                    t.Box = false; t.Shadow = true; t.StrokeWidth = 2; t.Bold = false;
                    cl.PosX = 0; cl.PosY = Seq.Height * 0.38;
                    break;
                default:         // centred title
                    t.Size = Math.Round(Seq.Height / 7.0); t.Align = 1;
                    t.Box = false; t.Shadow = true; t.Bold = true;
                    cl.PosX = 0; cl.PosY = 0;
                    break;
            }
            return true;
        });
    }

    // =============================================================== timeline insert / overwrite

    /// <summary>Lay a media item (all its streams) onto free tracks at `at`. Returns the placed clips.</summary>
    List<Clip> PlaceMedia(MediaItem m, long at, double srcIn, double srcOut, bool insert,
                          Track? vTrack, Track? aTrack, bool video = true, bool audio = true)
    {
        // One clip per stream of the media is built, then filtered by the video and audio flags.
        var clips = Edit.ClipsFor(m, Seq.Rate, at, srcIn, srcOut)
                        .Where(c => c.Kind == ClipKind.Audio ? audio : video).ToList();
        if (clips.Count == 0) return clips;
        if (clips.Count == 1) clips[0].LinkId = null;       // single stream → normal un-linked clip
        // In insert mode all unlocked tracks are rippled by the longest stream's length at the
        // insert point before the clips are overwritten in.
        long len = clips.Max(c => c.Length);
        if (insert)
            Edit.RippleInsert(Seq.Tracks.Where(t => !t.Locked), at, len, Seq.Rate);
        foreach (var c in clips)
        {
            Track? tr = c.Kind == ClipKind.Audio ? aTrack : vTrack;
            // Clips without a usable track are not placed, but the returned list still contains
            // them.
            if (tr == null || tr.Locked) continue;
            Edit.Overwrite(tr, c, Seq.Rate);
        }
        return clips;
    }

    (Track? v, Track? a) TargetTracks()
    {
        // Prefer the first targeted unlocked track of each kind, then the first unlocked one.
        // Either result may be null.
        Track? v = Seq.VideoTracks.FirstOrDefault(t => t.Targeted && !t.Locked)
                ?? Seq.VideoTracks.FirstOrDefault(t => !t.Locked);
        Track? a = Seq.AudioTracks.FirstOrDefault(t => t.Targeted && !t.Locked)
                ?? Seq.AudioTracks.FirstOrDefault(t => !t.Locked);
        return (v, a);
    }

    /// <summary>Overwrite at the playhead on the target tracks.</summary>
    void OverwriteAtPlayhead(MediaItem m)
    {
        var (v, a) = TargetTracks();
        // A declined mismatch dialog cancels the edit.
        if (!MatchSequenceIfEmpty(m)) return;
        Do("Overwrite", () => PlaceMedia(m, Playhead, 0, -1, false, v, a).Count > 0);
    }

    /// <summary>Ripple Insert (or Overwrite when <paramref name="overwrite"/> is true) at the playhead, then move the playhead past the new clips.</summary>
    public void InsertAtPlayhead(MediaItem m, bool overwrite = false)
    {
        var (v, a) = TargetTracks();
        if (!MatchSequenceIfEmpty(m)) return;
        long len = 0;
        Do(overwrite ? "Overwrite" : "Insert", () =>
        {
            var clips = PlaceMedia(m, Playhead, 0, -1, insert: !overwrite, v, a);
            // len is set inside the closure and then used to move the playhead past the longest
            // placed clip.
            len = clips.Count > 0 ? clips.Max(c => c.Length) : 0;
            return clips.Count > 0;
        });
        if (len > 0) SeekTo(Playhead + len);
    }

    /// <summary>Offer to match the sequence to the first clip dropped in an empty sequence.</summary>
    bool MatchSequenceIfEmpty(MediaItem m)
    {
        // Only an empty sequence receiving video at least 16 pixels wide is checked. Anything else
        // proceeds unchanged.
        if (Seq.AllClips.Any() || m.Kind != MediaKind.Video || m.Width < 16) return true;
        var rate = m.Rate;
        // Sizes are rounded down to even values before comparing, so a 1921-wide clip matches a
        // 1920-wide sequence.
        int w = m.Width & ~1, h = m.Height & ~1;
        if (w == Seq.Width && h == Seq.Height && rate == Seq.Rate) return true;
        // In self-test mode the settings are applied without a dialog.
        if (App.SelfTest) { ApplyClipSettings(w, h, rate); return true; }
        var d = new SkyDialog(this, "Clip Mismatch", $"This clip is {m.Width}×{m.Height} at {rate} fps; the sequence is {Seq.Width}×{Seq.Height} at {Seq.Rate} fps.")
        {
            Body = new TextBlock { Text = "Change the sequence settings to match the clip? This gives the sharpest, smoothest result.",
                Foreground = UIx.R<Brush>("Text2"), TextWrapping = TextWrapping.Wrap, MaxWidth = 440, FontSize = 13 }
        };
        // choice stays 0 if the dialog closes without a button. ShowDialog then does not return
        // true, so the method returns false.
        int choice = 0;
        d.AddButton("Keep existing settings", false, () => { choice = 1; d.DialogResult = true; });
        d.AddButton("Change sequence settings", true, () => { choice = 2; d.DialogResult = true; });
        if (d.ShowDialog() != true) return false;
        if (choice == 2) ApplyClipSettings(w, h, rate);
        return true;
    }

    void ApplyClipSettings(int w, int h, FrameRate rate)
    {
        // Size is clamped to 16–8192. PixelsPerFrame keeps one second at 120 pixels: 30 fps gives
        // 4 pixels per frame.
        Seq.Width = Math.Clamp(w, 16, 8192); Seq.Height = Math.Clamp(h, 16, 8192);
        Seq.FrameRate = rate.FfRate; Seq.PixelsPerFrame = 120.0 / Math.Max(1, rate.Fps);
        RefreshSeqTabs(); ApplyPreviewResolution(); PushToEngine();
    }
}
