using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalreRio.Core;
using ZalreRio.Media;
using ZalreRio.Render;
using ZalreRio.UI;

namespace ZalreRio;

public partial class MainWindow : Window, ITimelineHost
{
    // ═══ Edit operations ══════════════════════════════════════════════════════════════════
    #region Commands

    /// <summary>Replace the project with an earlier/later state while keeping scroll/zoom of each sequence.</summary>
    private void Restore(string json)
    {
        // Media that kept its Id keeps its old object, with name, path and bin copied from the
        // restored state. Only new Ids go through Prepare.
        var fresh = ProjectIO.Deserialize(json);
        // If a media item survived the round-trip with the same identity, keep the old object so any
        // references held elsewhere stay coherent; otherwise prepare the new one.
        var byId = P.Media.ToDictionary(m => m.Id);
        for (int i = 0; i < fresh.Media.Count; i++)
            if (byId.TryGetValue(fresh.Media[i].Id, out var old))
            {
                old.Name = fresh.Media[i].Name; old.Path = fresh.Media[i].Path; old.Bin = fresh.Media[i].Bin;
                fresh.Media[i] = old;
            }
            else Prepare(fresh.Media[i]);
        // Carry each surviving sequence's scroll, zoom and playhead over.
        foreach (var s in fresh.Sequences)
        {
            // View state is not part of the undo history, so each sequence that still exists keeps
            // its scroll, zoom and playhead.
            var old = P.Sequences.FirstOrDefault(x => x.Id == s.Id);
            if (old != null) { s.Scroll = old.Scroll; s.PixelsPerFrame = old.PixelsPerFrame; s.Playhead = old.Playhead; }
        }
        P = fresh;
        _project.Refresh();
    }

    public void Undo()
    {
        if (!_hist.CanUndo) { Status("Nothing to undo"); return; }
        // The current state goes into the history along with the request, so Redo can return to
        // it.
        var s = _hist.Undo(ProjectIO.Serialize(P), out var why);
        Restore(s); Changed(); Status("Undo " + why);
    }

    public void Redo()
    {
        if (!_hist.CanRedo) { Status("Nothing to redo"); return; }
        var s = _hist.Redo(ProjectIO.Serialize(P), out var why);
        Restore(s); Changed(); Status("Redo " + why);
    }

    /// <summary>Walk back <paramref name="steps"/> changes at once.</summary>
    public void UndoSteps(int steps)
    {
        if (steps <= 0) return;
        // Each Undo step receives the state it replaces, and the loop stops early once the history
        // runs out.
        var cur = ProjectIO.Serialize(P);
        string last = null;
        for (int i = 0; i < steps && _hist.CanUndo; i++)
        {
            last = _hist.Undo(cur, out _);
            cur = last;
        }
        // Nothing was undone, so nothing is restored and no status is shown.
        if (last == null) return;
        Restore(last); Changed();
        Status($"Went back {steps} step{(steps == 1 ? "" : "s")}");
    }
    #endregion

    // ═══ Input ════════════════════════════════════════════════════════════════════════════
    #region Keyboard

    /// <summary>
    /// Window-level transport so shuttle/markers/nudge work regardless of which panel has focus.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keys typed into text fields and editable combo boxes stay with those fields.
        if (Keyboard.FocusedElement is TextBox) return;
        if (Keyboard.FocusedElement is ComboBox cb && cb.IsEditable) return;

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey. Alt+Left and
        // Alt+Right depend on this.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        bool ctrl = mods.HasFlag(ModifierKeys.Control);
        bool shift = mods.HasFlag(ModifierKeys.Shift);
        bool alt = mods.HasFlag(ModifierKeys.Alt);
        bool overSrc = _srcMon.IsMouseOver && _srcMedia != null;
        bool handled = true;

        switch (key)
        {
            // Transport
            case Key.Space: if (overSrc) SourceToggle(); else TogglePlay(); break;
            case Key.L:        if (!ctrl) { if (overSrc) _src.Play(1); else Shuttle(1); } else ToggleLink(); break;
            case Key.J:        if (!ctrl) { if (overSrc) _src.Pause(); else Shuttle(-1); } else handled = false; break;
            // Cases are tested in order, so each guarded case must come before the less specific
            // one for the same key.
            case Key.K when ctrl && shift: AddEdit(true);  break;
            case Key.K when ctrl:          AddEdit(false); break;
            // Resets the shuttle, so the next J or L starts again at ±1×.
            case Key.K:        _prog.Pause(); _src.Pause(); _shuttle = 0; break;
            case Key.Left  when alt: Nudge(-1); break;
            case Key.Left:  if (overSrc) SourceSeek(_src.Frame - (shift ? 5 : 1)); else Step(shift ? -5 : -1); break;
            case Key.Right when alt: Nudge(+1); break;
            case Key.Right: if (overSrc) SourceSeek(_src.Frame + (shift ? 5 : 1)); else Step(shift ? 5 : 1); break;

            case Key.Up:
            {
                var next = Edit.NextEdit(Seq, Playhead, forward: false);
                if (next is long v1) SeekTo(v1);
                break;
            }
            case Key.Down:
            {
                var next = Edit.NextEdit(Seq, Playhead, forward: true);
                if (next is long v2) SeekTo(v2);
                break;
            }
            case Key.Home: SeekTo(0); break;
            case Key.End:  SeekTo(Seq.Duration); break;

            // Marking
            case Key.I: if (ctrl) ImportDialog(); else if (shift) { if (Seq.InPoint is long vi) SeekTo(vi); } else if (overSrc) SourceMark(true) ; else MarkIn(); break;
            case Key.O: if (ctrl) OpenDialog(); else if (shift) { if (Seq.OutPoint is long vo) SeekTo(vo); } else if (overSrc) SourceMark(false); else MarkOut(); break;
            case Key.X when ctrl && shift: Do("Clear In/Out", () => { Seq.InPoint = Seq.OutPoint = null; return true; }); break;
            case Key.X when ctrl: Cut(); break;
            case Key.X: MarkClip(); break;

            // Markers
            case Key.M when ctrl && shift: JumpMarker(forward: false); break;
            case Key.M when ctrl: ExportMedia(); break;
            case Key.M when shift: JumpMarker(forward: true); break;
            case Key.M: AddMarker(); break;

            // Tools
            case Key.V when ctrl && shift: Paste(true); break;
            case Key.V when ctrl: Paste(insert: false); break;
            case Key.V: SetTool(EditTool.Select); break;
            case Key.C when ctrl: Copy(); break;
            case Key.C: SetTool(EditTool.Razor); break;
            case Key.A when ctrl && shift: Selection.Clear(); SelectionChanged(); break;
            case Key.A when ctrl: foreach (var c in Seq.AllClips) Selection.Add(c.Id); SelectionChanged(); break;
            case Key.A: SetTool(EditTool.TrackSelect); break;
            case Key.B: SetTool(EditTool.Ripple); break;
            case Key.N when ctrl: NewProjectCommand(); break;
            case Key.N: SetTool(EditTool.Roll); break;
            case Key.R when ctrl: SpeedDialog(); break;
            case Key.R: SetTool(EditTool.RateStretch); break;
            case Key.Y: SetTool(EditTool.Slip); break;
            case Key.U: SetTool(EditTool.Slide); break;
            case Key.H: SetTool(EditTool.Hand); break;
            case Key.Z when ctrl && shift: Redo(); break;
            case Key.Z when ctrl: Undo(); break;
            case Key.Z: SetTool(EditTool.Zoom); break;
            case Key.T: SetTool(EditTool.Type); break;

            // Misc
            case Key.S when ctrl && shift: SaveAs(); break;
            case Key.S when ctrl: Save(); break;
            case Key.S: ToggleSnap(); break;
            case Key.E when ctrl && shift: ExportFrame(); break;
            case Key.E when shift: ToggleEnable(); break;
            case Key.D when ctrl && shift: ApplyTransitionToSelection(DefaultAudioTransition, true); break;
            case Key.D when ctrl: ApplyTransitionToSelection(DefaultVideoTransition, false); break;
            case Key.F when shift: FrameHold(); break;
            case Key.F: MatchFrame(); break;
            // Ripple-trim to playhead
            case Key.Q: RippleTrimToPlayhead(head: true);   break;
            case Key.W: RippleTrimToPlayhead(head: false);  break;
            case Key.Delete:
            case Key.Back: DeleteSelection(shift); break;

            // Lift / extract / source edits
            case Key.OemSemicolon: LiftExtract(false); break; // lift
            case Key.OemQuotes:    LiftExtract(true);  break; // extract
            case Key.OemComma:  SourceEdit(false); break;
            case Key.OemPeriod: SourceEdit(true);  break;

            // Timeline zoom: = in, - out, \ fit
            case Key.OemMinus:
            // The zoom anchor is the playhead, kept within the visible track area. A playhead off
            // screen zooms around the nearer edge. The factors 1.5 and 1/1.5 undo each other.
            case Key.Subtract: _timeline.ZoomAround(1 / 1.5, Math.Clamp(_timeline.X(Playhead), TimelineView.HeaderW, _timeline.ActualWidth)); _zoomSync(); break;
            case Key.OemPlus: case Key.Add: _timeline.ZoomAround(1.5, Math.Clamp(_timeline.X(Playhead), TimelineView.HeaderW, _timeline.ActualWidth)); _zoomSync(); break;
            case Key.OemPipe: _timeline.ZoomToFit(); _zoomSync(); break;

            // Maximise the monitors.
            case Key.OemTilde: ToggleMaximizeMonitor(); break;

            // While a colour pick is armed, Esc only cancels the pick and leaves the selection
            // alone.
            case Key.Escape when _pickColor != null: _pickColor = null; Status("Color pick cancelled"); break;
            case Key.Escape: Selection.Clear(); SelectionChanged(); break;
            case Key.F1: Dialogs.ShowShortcuts(this); break;
            default: handled = false; break;
        }
        // Keys not consumed stay unhandled, so other handlers can still see them.
        if (handled) e.Handled = true;
    }

    private void ToggleSnap()
    {
        Snapping = !Snapping;
        _snapBtn.IsChecked = Snapping;
        Status(Snapping ? "Snapping on" : "Snapping off");
    }

    private void ToggleMaximizeMonitor()
    {
        _maximized = !_maximized;
        if (_maximized)
        {
            // Sizes are saved before zeroing and put back on restore. They are only valid after a
            // maximise.
            _saveTop = TopRow.Height; _saveBottom = BottomRow.Height;
            _saveLeft = LeftCol.Width; _saveRight = RightCol.Width;
            // Release the minimums too — otherwise the rows and columns stay pinned at their floors
            // while maximised.
            BottomRow.MinHeight = 0; LeftCol.MinWidth = 0; RightCol.MinWidth = 0;
            BottomRow.Height = new GridLength(0); MidRow.Height = new GridLength(0);
            LeftCol.Width = new GridLength(0); RightCol.Width = new GridLength(0);
            LeftSplitCol.Width = new GridLength(0); RightSplitCol.Width = new GridLength(0);
            BottomGrid.Visibility = Visibility.Collapsed;
            LeftHost.Visibility = Visibility.Collapsed;
            RightHost.Visibility = Visibility.Collapsed;
        }
        else
        {
            BottomGrid.Visibility = Visibility.Visible;
            LeftHost.Visibility = Visibility.Visible;
            RightHost.Visibility = Visibility.Visible;
            TopRow.Height = _saveTop; BottomRow.Height = _saveBottom;
            MidRow.Height = new GridLength(6);
            LeftCol.Width = _saveLeft; RightCol.Width = _saveRight;
            LeftSplitCol.Width = new GridLength(6); RightSplitCol.Width = new GridLength(6);
            // Minimums go back on last, after the saved sizes are restored.
            BottomRow.MinHeight = 160; LeftCol.MinWidth = 240; RightCol.MinWidth = 220;
        }
    }
    #endregion

    // ═══ Transport & marking ══════════════════════════════════════════════════════════════
    #region Playback

    public void TogglePlay()
    {
        _src.Pause();
        if (_prog.Playing) { _prog.Pause(); }
        else
        {
            _shuttle = 0;
            // Playback starts from the cursor, not from wherever the clock last stopped.
            _prog.Seek(Playhead);
            _prog.Play(1);
        }
    }

    private void Shuttle(int dir)
    {
        _src.Pause();
        // Shuttle steps 1, 2, 4, 8 and stays at 8. Pressing the other direction restarts at ±1. At
        // −4, L gives 1.
        if (dir > 0) _shuttle = _shuttle <= 0 ? 1 : Math.Min(8, _shuttle * 2);
        else         _shuttle = _shuttle >= 0 ? -1 : Math.Max(-8, _shuttle * 2);
        _prog.Seek(Playhead);
        _prog.Play(_shuttle);
        // The sign always shows, for example "Shuttle +4×" or "Shuttle -2×".
        Status(_shuttle == 1 ? "Play" : $"Shuttle {_shuttle:+0;-0}×");
    }

    private void Step(int frames)
    {
        _prog.Pause();
        SeekTo(Math.Max(0, Playhead + frames));
    }

    private void MarkIn() => Do("Mark In", () =>
    {
        Seq.InPoint = Playhead;
        // Clearing the Out point keeps In strictly before Out, so the marked range is never empty
        // or inverted.
        if (Seq.OutPoint is long o && o <= Seq.InPoint) Seq.OutPoint = null;
        return true;
    });

    private void MarkOut() => Do("Mark Out", () =>
    {
        Seq.OutPoint = Playhead;
        if (Seq.InPoint is long i && i >= Seq.OutPoint) Seq.InPoint = null;
        return true;
    });

    /// <summary>X — mark the clip that starts at or spans the playhead.</summary>
    private void MarkClip()
    {
        // Targeted, visible tracks win. Any clip spanning the playhead is the fallback.
        var c = Seq.Tracks.Where(t => t.Targeted && !t.Hidden).Select(t => t.At(Playhead)).FirstOrDefault(x => x != null)
             ?? Seq.AllClips.FirstOrDefault(x => x.Start <= Playhead && Playhead < x.End);
        // When no clip is under the playhead, Do is never called.
        if (c == null) return;
        Do("Mark Clip", () => { Seq.InPoint = c.Start; Seq.OutPoint = c.End; return true; });
    }
    #endregion

    // ═══ Markers, snapping, programme monitor, audio ═════════════════════════════════════
    #region Markers, snap, programme

    /// <summary>M — marks the frame the user can see, not the next frame the clock will draw.</summary>
    public void AddMarker()
    {
        // While playing, the clock has already rolled ahead of what the cursor points at.
        var at = _prog.Playing ? _prog.Frame : Playhead;
        Do("Add Marker", () =>
        {
            // Only one marker is allowed per frame.
            if (Seq.Markers.Any(m => m.Frame == at)) return false;
            Seq.Markers.Add(new Marker { Frame = at, Name = $"Marker {Seq.Markers.Count + 1}" });
            // Markers stay sorted by frame.
            Seq.Markers.Sort((a, b) => a.Frame.CompareTo(b.Frame));
            return true;
        });
    }

    private void JumpMarker(bool forward)
    {
        var m = forward
            ? Seq.Markers.Where(x => x.Frame > Playhead).OrderBy(x => x.Frame).FirstOrDefault()
            : Seq.Markers.Where(x => x.Frame < Playhead).OrderByDescending(x => x.Frame).FirstOrDefault();
        // Strict comparisons make repeated presses move on past a marker sitting exactly on the
        // playhead.
        if (m != null) SeekTo(m.Frame);
    }

    // ═══ Monitor gestures — pick a colour, drag the transform handles ═══════════════════

    /// <summary>
    /// Corners of the selected video clip on the Program monitor at the playhead, rotation
    /// included, or null when it isn't there. Only while the projection is stopped: while
    /// transport is running the picture on screen belongs to the clock, not to this clip.
    /// </summary>
    private System.Windows.Point[] ProgramHandles()
    {
        var c = PrimarySelected;
        var seq = Seq;
        if (c == null || !c.IsVisual || c.Kind == ClipKind.Adjustment || seq == null) return null;
        long g = Playhead;
        // Clip range is half-open: End itself is outside the clip.
        if (g < c.Start || g >= c.End || _prog.Playing) return null;
        // Any failure computing the corners just hides the handles.
        try { return Compositor.Corners(P, seq, c, g, seq.Width, seq.Height); }
        catch { return null; }
    }

    // The drag's own edit: one undo entry for the whole gesture.
    private void BeginMonitorTransform(Grab g)
    {
        var c = PrimarySelected;
        if (c == null) return;
        BeginPropEdit();
        // These values are captured at gesture start. Each drag update applies its total delta to
        // them, not to the previous update.
        long l = Playhead - c.Start;
        _tPosX = ClipParams.Get(c, "posx", l); _tPosY = ClipParams.Get(c, "posy", l);
        _tScale = ClipParams.Get(c, "scale", l);
        _tRot = ClipParams.Get(c, "rot", l);
        _tScaleY = ClipParams.Get(c, "scaley", l);
    }

    private void MonitorTransform(Grab g, System.Windows.Vector d, double scale, double rot)
    {
        var c = PrimarySelected;
        if (c == null) return;
        // Write at the playhead — and through ClipParams, so a clip that is reading a key sends
        // the drop to that key at this frame instead of to a constant that nothing reads any more.
        long l = Math.Clamp(Playhead - c.Start, 0, c.Length - 1);
        switch (g)
        {
            case Grab.Move:
                ClipParams.Set(c, "posx", Math.Round(_tPosX + d.X, 1), l);
                ClipParams.Set(c, "posy", Math.Round(_tPosY + d.Y, 1), l);
                break;
            case Grab.Scale:
                // Floor of 0.5, rounded to one decimal. A start of 100 with scale 1.25 gives
                // 125.0.
                ClipParams.Set(c, "scale", Math.Round(Math.Max(0.5, _tScale * scale), 1), l);
                if (!c.UniformScale) ClipParams.Set(c, "scaley", Math.Round(Math.Max(0.5, _tScaleY * scale), 1), l);
                break;
            case Grab.Rotate:
                ClipParams.Set(c, "rot", Math.Round(_tRot + rot, 1), l);
                break;
        }
        LiveRefresh();
        // The panel sliders show the same numbers — without this they sit at the pre-drag values
        // until something else forces a refresh.
        _fxControls.RefreshValues();
        _props.RefreshValues();
    }

    /// <summary>Ask for one click in the Program monitor and hand its R,G,B to the caller.</summary>
    public void PickColor(Action<string> done)
    {
        _pickColor = done;
        Status("Click the Program monitor to pick a color (Esc cancels)");
    }

    /// <summary>Resolve the armed colour pick against the pixel the monitor last projected.</summary>
    private void PickedAt(double nx, double ny)
    {
        var done = _pickColor;
        // Disarmed before any check, so one click always ends the pick even when no frame has been
        // projected yet.
        _pickColor = null;
        if (done == null || _lastProgPx == null) return;
        // Normalised coordinates map to pixel indices clamped to the frame. nx = 1.0 maps to W −
        // 1.
        int px = Math.Clamp((int)(nx * _lastProgW), 0, _lastProgW - 1);
        int py = Math.Clamp((int)(ny * _lastProgH), 0, _lastProgH - 1);
        // Average a 5×5 neighbourhood rather than reading one pixel — a single frame carries noise
        // and chroma aliasing, and the colour a clip is made of is the area around the click.
        long r = 0, gg = 0, b = 0; int n = 0;
        // The window shrinks at edges, and n counts only real pixels. A corner click averages 3×3
        // = 9.
        for (int iy = Math.Max(0, py - 2); iy <= Math.Min(_lastProgH - 1, py + 2); iy++)
            for (int ix = Math.Max(0, px - 2); ix <= Math.Min(_lastProgW - 1, px + 2); ix++)
            {
                // Row-major pixels with R in bits 16–23, G in 8–15 and B in 0–7.
                uint v = _lastProgPx[iy * _lastProgW + ix];
                r += (v >> 16) & 255; gg += (v >> 8) & 255; b += v & 255; n++;
            }
        // Alpha is always written as FF, giving #AARRGGBB.
        done($"#FF{r / n:X2}{gg / n:X2}{b / n:X2}");
    }

    /// <summary>Bring up the Effect Controls tab.</summary>
    public void ShowEffectControls() => _selectLeftTab(1);
    #endregion

    public async void MaxVolume(IList<Clip> clips)
    {
        // The source range is put in order at measurement, since SourceOut is not assumed to be
        // above SourceIn.
        var targets = clips.Where(c => c.Kind == ClipKind.Audio)
                           .Select(c => (c.Id, m: P.MediaById(c.MediaId), c.SourceIn, t: c.SourceOut(Seq.Rate)))
                           .ToList();
        if (targets.Count == 0) return;
        // Every clip needs its conformed file before any measuring starts.
        if (targets.Any(q => q.m?.Rt.ConformPath == null))
        { Status("Audio is still being prepared — try again in a moment"); return; }

        Status("Measuring loudest peak…");
        // Measuring runs off the UI thread.
        var peaks = await System.Threading.Tasks.Task.Run(() => targets.Select(q =>
            Assets.PeakLevel(q.m.Rt.ConformPath, Math.Min(q.SourceIn, q.t), Math.Max(q.SourceIn, q.t))).ToList());

        double gainDb = 0;
        Do("Max Volume", () =>
        {
            bool any = false;
            for (int i = 0; i < targets.Count; i++)
            {
                // Clips are found again by Id, since the sequence may have changed during the
                // await.
                var c = Seq.Find(targets[i].Id); if (c == null) continue;
                double peak = peaks[i];
                // A near-silent clip is skipped. Its log would demand an enormous gain.
                if (peak <= 0.0001) continue;
                // 0.966 is about −0.3 dBFS. A peak of 0.5 gives 20·log10(1.932) ≈ +5.7 dB, clamped
                // to −60…+24.
                double g = Math.Clamp(20 * Math.Log10(0.966 / peak), -60, 24);
                if (c.IsKeyed("volume"))
                {
                    // Keyframed levels: shift the whole envelope the same amount so the shape of a
                    // fade/duck the operator drew survives intact.
                    double hi = c.Keys["volume"].Max(k => k.Value);
                    foreach (var k in c.Keys["volume"])
                        k.Value = Math.Clamp(k.Value + (g - hi), -60, 24);
                }
                else c.Volume = Math.Round(g, 1);
                c.Mute = false;                                  // a muted clip would make this a no-op
                // With several clips, the status shows only the last gain applied.
                gainDb = g; any = true;
            }
            return any;
        });
        Status(peaks.All(p => p <= 0.0001) ? "That clip is silent" : $"Max volume: {gainDb:+0.0;-0.0} dB — peaks now hit −0.3 dB");
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // A cancelled close keeps everything running.
        if (!ConfirmDiscard()) { e.Cancel = true; return; }
        // The tick handler is detached before the players it drives are disposed.
        CompositionTarget.Rendering -= OnTick;
        _prog.Dispose(); _src.Dispose();
        AudioMixer.ReleaseAll();
    }
}
