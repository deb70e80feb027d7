/*
 * Handles the sequence bin's context menus, the creation, duplication, deletion and re-timing of
 * sequences, and the source monitor. Sequence changes run inside Do with a label, and a switch of
 * the active sequence then goes through AfterSequenceSwitch, which resets the UI and seeks to the
 * new sequence's stored playhead. The source monitor builds a private Project holding only the
 * opened media and a one-sequence "Source" timeline, and gives it to the _src player. In, out and
 * playhead frames are kept per media Id in _srcMarks, so they come back when the clip is reopened.
 * SourceRange turns those marks into media seconds for SourceEdit and SourceDrag.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZalreRio.Core;
using ZalreRio.Render;
using ZalreRio.UI;

namespace ZalreRio;

public partial class MainWindow
{
    // ─────────────────────────────── Sequences (bin) ───────────────────

    public ContextMenu SequenceMenu(Sequence s)
    {
        var menu = new ContextMenu
        {
            Items =
            {
                UIx.Item("Open in Timeline", () => ActivateSequence(s)),
                UIx.Item("Sequence Settings…", () => SequenceSettings(s), icon: "sliders"),
                UIx.Item("Rename…", () => RenameBinItem(s)),
                UIx.Item("Duplicate", () =>
                {
                    Do("Duplicate Sequence", () =>
                    {
                        // A JSON round-trip gives a deep copy that shares no clip or track objects
                        // with s.
                        var copy = JsonSerializer.Deserialize<Sequence>(JsonSerializer.Serialize(s))!;
                        // The sequence and every clip get fresh Ids so that none of them matches
                        // an Id in the original.
                        copy.Id = Guid.NewGuid().ToString("N"); copy.Name = s.Name + " copy";
                        foreach (var c in copy.AllClips) c.Id = Guid.NewGuid().ToString("N");
                        P.Sequences.Add(copy);
                        return true;
                    });
                }, icon: "duplicate")
            }
        };
        // Delete is offered only when another sequence remains, so P.Sequences[0] on the fallback
        // line below still exists after the removal.
        if (P.Sequences.Count > 1)
            menu.Items.Add(UIx.Item("Delete Sequence", () =>
            {
                if (!SkyDialog.Confirm(this, "Delete sequence?", $"Delete “{s.Name}”? You can undo this.",
                        "Delete", "Cancel")) return;
                // This is read before Do runs because the mutation reassigns ActiveSequenceId, and
                // the value then decides between a full switch and a plain panel refresh.
                bool active = P.ActiveSequenceId == s.Id;
                Do("Delete Sequence", () =>
                {
                    P.Sequences.RemoveAll(x => x.Id == s.Id);
                    if (P.ActiveSequenceId == s.Id) P.ActiveSequenceId = P.Sequences[0].Id;
                    return true;
                });
                if (active) AfterSequenceSwitch(); else _project.Refresh();
            }, icon: "trash"));
        return menu;
    }

    public ContextMenu NewItemMenu() => new()
    {
        Items =
        {
            UIx.Item("Sequence…", NewSequence, icon: "sequence"),
            new Separator(),
            UIx.Item("Title (at playhead)", () => AddGenerator("Title", null, Playhead), icon: "title"),
            UIx.Item("Color Matte (at playhead)", () => AddGenerator("Color", null, Playhead), icon: "colormatte"),
            UIx.Item("Adjustment Layer (at playhead)", () => AddGenerator("Adjustment", null, Playhead), icon: "adjustment"),
            UIx.Item("Black Video (at playhead)", () => AddGenerator("Black", null, Playhead), icon: "film"),
            new Separator(),
            UIx.Item("Import Media…", () => ImportDialog(), "Ctrl+I", "plus")
        }
    };

    private void NewSequence()
    {
        // The name uses a two-digit count, so a project holding 2 sequences gets "Sequence 03".
        // Size and rate come from the current sequence, or 1920×1080 at 30/1 when there is none.
        var s = Sequence.Create($"Sequence {P.Sequences.Count + 1:00}",
            Seq?.Width ?? 1920, Seq?.Height ?? 1080, Seq?.FrameRate ?? "30/1", 3, 3);
        // The dialog edits s before it is added, so Cancel leaves the project untouched.
        if (!Dialogs.SequenceSettings(this, s, true)) return;
        Do("New Sequence", () => { P.Sequences.Add(s); P.ActiveSequenceId = s.Id; return true; });
        AfterSequenceSwitch();
    }

    private void NewSequenceFromClip(MediaItem m)
    {
        var rate = m.Kind == MediaKind.Video ? m.Rate : Seq.Rate;
        // Odd sizes are rounded down to even (1921 becomes 1920) by clearing the low bit. Sizes
        // below 16 fall back to 1920×1080, and the next line caps each side at 8192.
        int w = m.Width >= 16 ? m.Width & ~1 : 1920, h = m.Height >= 16 ? m.Height & ~1 : 1080;
        var s = Sequence.Create(Path.GetFileNameWithoutExtension(m.Name), Math.Min(8192, w), Math.Min(8192, h), rate.FfRate, 3, 3);
        Do("New Sequence from Clip", () =>
        {
            P.Sequences.Add(s); P.ActiveSequenceId = s.Id;
            // This runs after the new sequence becomes active, so the target tracks and the
            // placement apply to the new sequence at frame 0.
            var (vt, at) = TargetTracks();
            PlaceMedia(m, 0, 0, -1, false, vt, at);
            return true;
        });
        AfterSequenceSwitch();
    }

    private void SequenceSettings(Sequence s)
    {
        // Settings are edited on a detached copy that holds only name, size and rate, so a
        // cancelled dialog changes nothing.
        var copy = new Sequence { Name = s.Name, Width = s.Width, Height = s.Height, FrameRate = s.FrameRate };
        if (!Dialogs.SequenceSettings(this, copy, false)) return;
        bool rateChanged = copy.FrameRate != s.FrameRate;
        // Confirmation is asked only when the rate changes on a sequence that has clips.
        if (rateChanged && s.AllClips.Any() && !SkyDialog.Confirm(this, "Change frame rate?",
                "Clips keep their timing in seconds; edit points are re-quantized to the new frame rate.",
                "Change", "Cancel")) return;
        Do("Sequence Settings", () =>
        {
            var dst = P.Sequences.First(q => q.Id == s.Id);
            var oldRate = dst.Rate;
            dst.Name = copy.Name; dst.Width = copy.Width; dst.Height = copy.Height;
            if (rateChanged)
            {
                var to = FrameRate.Parse(copy.FrameRate);
                // Each frame goes to seconds at the old rate and back to frames at the new rate,
                // rounded. Frame 90 at 30 fps is 3 s, which becomes 72 at 24 fps, and frame 25
                // becomes 20.
                long Convert(long f) => (long)Math.Round((f / oldRate.Fps) * to.Fps);
                foreach (var c in dst.AllClips)
                {
                    // The end is converted on its own rather than the length, so both edit points
                    // land on new-rate frames. Start 10 and End 25 at 30 fps become 8 and 20 at 24
                    // fps, a length of 12 that is floored at Edit.MinLength.
                    var end = Convert(c.End);
                    c.Start = Convert(c.Start); c.Length = Math.Max(Edit.MinLength, end - c.Start);
                    foreach (var list in c.Keys.Values) foreach (var k in list) k.Frame = Convert(k.Frame);
                    // In and Out frame counts are kept at 1 or more after rounding.
                    if (c.In != null) c.In.Frames = Math.Max(1, Convert(c.In.Frames));
                    if (c.Out != null) c.Out.Frames = Math.Max(1, Convert(c.Out.Frames));
                }
                foreach (var mk in dst.Markers) mk.Frame = Convert(mk.Frame);
                if (dst.InPoint is { } a) dst.InPoint = Convert(a);
                if (dst.OutPoint is { } b) dst.OutPoint = Convert(b);
                dst.Playhead = Convert(dst.Playhead);
                dst.FrameRate = copy.FrameRate;
                // Clip positions have moved, so each track is sorted again.
                foreach (var tr in dst.Tracks) tr.Sort();
            }
            return true;
        });
        AfterSequenceSwitch();
    }

    public void ActivateSequence(Sequence s)
    {
        // Activating the sequence that is already active does nothing: no pause and no dirty flag.
        if (s.Id == P.ActiveSequenceId) return;
        _prog.Pause();
        P.ActiveSequenceId = s.Id; SetDirty();
        AfterSequenceSwitch();
    }

    private void AfterSequenceSwitch()
    {
        // The selection is cleared first because it refers to the old sequence's clips. The final
        // SeekTo reads the new sequence's playhead.
        Selection.Clear(); RefreshSeqTabs(); ApplyPreviewResolution(); Changed();
        _project.Refresh(); _zoomSync?.Invoke();
        SeekTo(Seq.Playhead, false);
    }

    // ─────────────────────────────── Source monitor ────────────────────

    public void OpenInSource(MediaItem m, double atSeconds = -1)
    {
        // The previous clip's marks are stored before _srcMedia is replaced.
        SaveSourceMarks();
        _src.Pause();
        _srcMedia = m;
        var frameRate = m.Kind == MediaKind.Video ? m.Rate : (Seq?.Rate ?? new FrameRate(30, 1));
        // Media that is not video, or is below 16 pixels, uses 1280×720.
        int w = m.Width >= 16 ? m.Width & ~1 : 1280, h = m.Height >= 16 ? m.Height & ~1 : 720;
        var proj = new Project { Media = { m } };
        var seq = Sequence.Create("Source", w, h, frameRate.FfRate, 1, 1);
        foreach (var c in Edit.ClipsFor(m, frameRate, 0, 0, -1))
            Edit.Overwrite(c.Kind == ClipKind.Audio ? seq.Tracks[1] : seq.Tracks[0], c, frameRate);
        proj.Sequences.Add(seq); proj.ActiveSequenceId = seq.Id;
        // Restores the saved in, out and playhead frames for this media Id.
        if (_srcMarks.TryGetValue(m.Id, out var marks))
        {
            seq.InPoint = marks.Item1; seq.OutPoint = marks.Item2; seq.Playhead = marks.Item3;
        }
        // An explicit time overrides the restored playhead and is clamped to the last frame, or to
        // 0 when the duration is 0.
        if (atSeconds >= 0)
            seq.Playhead = Math.Clamp(frameRate.SecondsToFrame(atSeconds), 0, Math.Max(0, seq.Duration - 1));
        _srcSeq = seq;
        // Source monitor is a quick scrub/preview: cap the preview at 1920 wide and about 2.3 MP.
        int div = 1;
        while (w / div > 1920 || (long)w * h / (div * div) > 2_304_000) div *= 2;
        _src.SetPreviewDivisor(div);
        _src.SetContent(proj, seq, true);
        _src.Seek(seq.Playhead);
        _srcMon.View.AspectW = w; _srcMon.View.AspectH = h;
        _srcMon.View.Message = m.Kind == MediaKind.Audio ? $"♪  {m.Name}\n{m.Info}" : null;
        _srcMon.View.ClearFrame();
        _srcMon.Dur.Text = Timecode.Format(seq.Duration, frameRate);
        _srcMon.Bar.Duration = Math.Max(1, seq.Duration);
        UpdateSourceBar();
        _lastSrcShown = -1;
        _selectLeftTab(0);
        Status("Source: " + m.Name + " — I / O to mark, then , (insert) or . (overwrite), or drag the picture to the timeline");
    }

    private void CloseSource()
    {
        SaveSourceMarks();
        _src.Pause();
        // After the marks are saved, clearing these makes the other source methods return early.
        _srcMedia = null; _srcSeq = null;
        _srcMon?.View.ClearFrame();
        if (_srcMon != null) _srcMon.View.Message = "Double-click a clip in the Project panel to open it here.\nMark in (I) and out (O), then Insert (,) or Overwrite (.)";
    }

    private void SaveSourceMarks()
    {
        // The player's current frame is stored, not seq.Playhead, so the position where the user
        // left off is what comes back.
        if (_srcMedia != null && _srcSeq != null)
            _srcMarks[_srcMedia.Id] = (_srcSeq.InPoint, _srcSeq.OutPoint, _src.Frame);
    }

    private void UpdateSourceBar()
    {
        if (_srcSeq == null) return;
        _srcMon.Bar.In = _srcSeq.InPoint; _srcMon.Bar.Out = _srcSeq.OutPoint;
        _srcMon.Bar.InvalidateVisual();
        // A missing In counts as 0 and a missing Out as the full duration. In 30 and Out 90 show a
        // span of 60 frames with the "In–out " prefix.
        long inP = _srcSeq.InPoint ?? 0, outP = _srcSeq.OutPoint ?? _srcSeq.Duration;
        _srcMon.Dur.Text = (_srcSeq.InPoint != null || _srcSeq.OutPoint != null ? "In–out " : "") +
                           Timecode.Format(Math.Max(0, outP - inP), _srcSeq.Rate);
    }

    private void SourceSeek(long f)
    {
        if (_srcSeq == null) return;
        // Clamped to the last frame and never below 0.
        f = Math.Clamp(f, 0, Math.Max(0, _srcSeq.Duration - 1));
        _src.Pause();
        _src.Seek(f);
    }

    private void SourceToggle()
    {
        if (_srcSeq == null) return;
        // The program player is paused so that both monitors don't play at once.
        _prog.Pause();
        // When it is stopped on the last frame, playback restarts from In, or from 0 when no In is
        // set.
        if (!_src.Playing && _src.Frame >= _srcSeq.Duration - 1)
            _src.Seek(_srcSeq.InPoint ?? 0);
        _src.Toggle();
    }

    private void SourceMark(bool isIn)
    {
        if (_srcSeq == null) return;
        long f = _src.Frame;
        if (isIn)
        {
            _srcSeq.InPoint = f;
            // Setting In at or after Out clears Out.
            if (_srcSeq.OutPoint is { } o && o <= f) _srcSeq.OutPoint = null;
        }
        else
        {
            // Out is at least frame 1. If In is now at or after Out, for example In 50 and Out
            // marked at 40, In is cleared.
            _srcSeq.OutPoint = Math.Max(f, 1);
            if (_srcSeq.InPoint is { } i && _srcSeq.OutPoint is { } oo && i >= oo) _srcSeq.InPoint = null;
        }
        UpdateSourceBar();
    }

    /// <summary>Source monitor's marked range in media seconds (image sources: full image, length only).</summary>
    private (double Start, double Len) SourceRange()
    {
        var rate = _srcSeq.Rate;
        long inP = _srcSeq.InPoint ?? 0, outP = _srcSeq.OutPoint ?? _srcSeq.Duration;
        // For images the start is 0 and the length is the marked span, at least one frame.
        if (_srcMedia.Kind == MediaKind.Image) return (0, rate.FrameToSeconds(Math.Max(1, outP - inP)));
        return (rate.FrameToSeconds(inP), Math.Min(_srcMedia.Duration, rate.FrameToSeconds(outP)));
    }

    private void SourceEdit(bool overwrite)
    {
        if (_srcMedia == null) { Status("Open a clip in the Source monitor first (double-click it in the Project panel)"); return; }
        // A false result from MatchSequenceIfEmpty stops the edit.
        if (!MatchSequenceIfEmpty(_srcMedia)) return;
        var (start, len) = SourceRange();
        var (vt, at) = TargetTracks();
        // The edit lands at the timeline's In point, or at the playhead when no In is set.
        long at0 = Seq.InPoint ?? Playhead;
        long used = 0;
        var media = _srcMedia;
        Do(overwrite ? "Overwrite" : "Insert", () =>
        {
            var made = PlaceMedia(media, at0, start, len, !overwrite, vt, at);
            // The longest placed clip gives the distance the playhead moves after the edit. When
            // nothing is placed, Do gets false and no seek happens.
            used = made.Count > 0 ? made.Max(x => x.Length) : 0;
            return made.Count > 0;
        });
        if (used > 0) SeekTo(at0 + used, false);
    }

    private void SourceDrag(bool video, bool audio)
    {
        if (_srcMedia == null) return;
        var (start, len) = SourceRange();
        // The range stays available only while the drag runs. WPF's DoDragDrop blocks until the
        // drop ends, and the finally clears the range even if the drag throws.
        _pendingSourceRange = (start, len, video, audio);
        var d = new DataObject(TimelineView.MediaFormat, _srcMedia.Id);
        // This extra data entry marks the drop as coming from the source monitor rather than the
        // Project panel.
        d.SetData("SkySourceRange", "1");
        try { DragDrop.DoDragDrop(_srcMon, d, DragDropEffects.Copy); }
        finally { _pendingSourceRange = null; }
    }

    private void ExportMedia()
    {
        // Export is refused when there is no sequence or it has no clips.
        if (Seq == null || !Seq.AllClips.Any())
        { SkyDialog.Alert(this, "Nothing to export", "Add clips to the timeline first."); return; }
        // Both players are paused before the project snapshot is taken.
        _prog.Pause(); _src.Pause();
        var (snap, seq) = Snapshot();
        var d = new ExportDialog(this, snap, seq, ProjectPath);
        d.ShowDialog();
        // A non-null result is the written file, and only its file name is shown.
        if (d.Result != null) Status("Exported " + Path.GetFileName(d.Result));
    }
}
