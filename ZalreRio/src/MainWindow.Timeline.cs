using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ZalreRio.Core;
using ZalreRio.UI;

namespace ZalreRio;

// The single-timeline workspace: one Timeline panel with the tracks, the playhead and the
// zoom level, and the selection that those (and the two monitors) refer to. Built in code
// rather than XAML.

public partial class MainWindow
{
    // The whole timeline panel (top to bottom):
    //   [ H:MM:SS:FF | sequence tabs | magnet · link · marker · wrench  − zoom + ]
    //   [ divider ]
    //   [ horizontal scrollbar (docked at the bottom) ]
    //   [ the tracks with the playhead layer over them ]
    void BuildTimeline()
    {
        var root = new DockPanel();

        // The bar across the top: the playhead readout, the timebase toolbar on the right
        // and the tabs of open sequences in between (filled in RefreshSeqTabs).
        var outer = new DockPanel { Height = 40, Background = UIx.R<Brush>("Bg1") };

        // Playhead readout (click it to jump to a timecode)
        _seqTime = new TextBlock
        {
            FontSize = 18, FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            Foreground = new SolidColorBrush(Color.FromRgb(91, 160, 255)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0),
            Cursor = Cursors.IBeam, ToolTip = "Click to type a timecode",
        };
        _seqTime.MouseLeftButtonDown += (_, _) =>
        {
            if (Seq == null) return;
            // Relative input needs a leading sign; "+24" moves 24 frames forward from the playhead
            // and "-30" moves back, clamped so it never seeks before frame 0. Anything else is
            // parsed as a timecode at the sequence rate.
            var s = SkyDialog.Prompt(this, "Go to timecode", "Timecode (hh:mm:ss:ff, or +/- frames)",
                Timecode.Format(Playhead, Seq!.Rate));
            // Cancelling the prompt returns null and leaves the playhead where it is.
            if (s == null) return;
            s = s.Trim();
            if ((s.StartsWith("+") || s.StartsWith("-")) && long.TryParse(s, out long rel))
                SeekTo(Math.Max(0, Playhead + rel), scrubbing: false);
            else if (Timecode.TryParse(s, Seq!.Rate, out long f))
                SeekTo(f, scrubbing: false);
        };
        outer.Children.Add(_seqTime);

        // Timebase toolbar: snapping, link-selection, marker, settings; then the zoom level:  − •─| +
        var timebase = new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        DockPanel.SetDock(timebase, Dock.Right);

        _snapBtn = new ToggleButton { Style = UIx.R<Style>("IconBtn"), Content = new Ico("magnet", 16), IsChecked = true, ToolTip = "Snap in timeline (S)" };
        _snapBtn.Click += (_, _) => ToggleSnap();
        _linkBtn = new ToggleButton { Style = UIx.R<Style>("IconBtn"), Content = new Ico("link", 16), IsChecked = true, ToolTip = "Linked selection" };
        _linkBtn.Click += (_, _) => { LinkedSelection = _linkBtn.IsChecked == true; Status(LinkedSelection ? "Linked selection on" : "Linked selection off — video and audio select separately"); };
        var markBtn = new Button { Style = UIx.R<Style>("IconBtn"), Content = new Ico("marker", 16), ToolTip = "Add marker (M)" };
        markBtn.Click += (_, _) => AddMarker();
        var settings = new Button { Style = UIx.R<Style>("IconBtn"), Content = new Ico("wrench", 16), ToolTip = "Timeline display settings" };
        settings.Click += (_, _) => { var m = TimelineSettingsMenu(); m.PlacementTarget = settings; m.IsOpen = true; };
        timebase.Children.Add(_snapBtn);
        timebase.Children.Add(_linkBtn);
        timebase.Children.Add(markBtn);
        timebase.Children.Add(settings);

        timebase.Children.Add(new Ico("minus", 13) { Foreground = UIx.R<Brush>("Text3"), Margin = new Thickness(8, 0, 0, 0) });
        _zoomSlider = new Slider { Width = 120, Minimum = -6, Maximum = 4.3, Value = Math.Log(4),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 4, 0), ToolTip = "Timeline zoom (= / -, \\ to fit)" };
        // The slider holds pixels-per-frame on a log scale. Zooming keeps the playhead where
        // it is on screen when it's in view (that's what you watch); otherwise it anchors at
        // the left edge of the tracks.
        bool zoomUpd = false;
        _zoomSlider.ValueChanged += (_, e) =>
        {
            // zoomUpd is set while _zoomSync writes the slider back, so that echo doesn't zoom a
            // second time.
            if (zoomUpd || Seq == null) return;
            double playheadX = _timeline.X(Playhead);
            // 172 is the left edge of the track area, past the track headers; the scrollbar margin
            // and the clock's scroll check use the same offset.
            double anchor = playheadX > TimelineView.HeaderW && playheadX < _timeline.ActualWidth ? playheadX : TimelineView.HeaderW;
            // The slider value is ln(pixels per frame), so Exp gives the target density and
            // dividing by the current one gives the zoom factor, e.g. from 4 px/frame to slider
            // value ln 8 is a factor of 2.
            _timeline.ZoomAround(Math.Exp(e.NewValue) / Seq.PixelsPerFrame, anchor);
        };
        // Called after any zoom that doesn't come from the slider, such as zoom to fit, so the
        // slider matches Seq.PixelsPerFrame without firing ValueChanged.
        _zoomSync = () => { if (Seq == null) return; zoomUpd = true; _zoomSlider.Value = Math.Log(Seq.PixelsPerFrame); zoomUpd = false; };
        timebase.Children.Add(_zoomSlider);
        timebase.Children.Add(new Ico("plus", 13) { Foreground = UIx.R<Brush>("Text3") });
        outer.Children.Add(timebase);

        // Sequence tabs fill the rest of the bar.
        _seqTabs = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Added last, so the DockPanel gives the tabs whatever width the readout and the toolbar
        // leave.
        outer.Children.Add(_seqTabs);
        DockPanel.SetDock(outer, Dock.Top);
        root.Children.Add(outer);

        // Divider under the toolbar.
        var div = new Border { Height = 1, Background = UIx.R<Brush>("Line") };
        DockPanel.SetDock(div, Dock.Top);
        root.Children.Add(div);

        // Bottom: the timeline's horizontal scroll.
        _hscroll = new ScrollBar { Orientation = Orientation.Horizontal, Height = 12, Margin = new Thickness(TimelineView.HeaderW, 0, 0, 2), Minimum = 0 };
        // Scroll fires only on user interaction; the clock sets Value every tick, and that doesn't
        // come back here.
        _hscroll.Scroll += (_, _) =>
        {
            if (Seq == null) return;
            Seq.Scroll = _hscroll.Value;
            _timeline.InvalidateVisual();
            _playheadLayer.InvalidateVisual();
        };
        DockPanel.SetDock(_hscroll, Dock.Bottom);
        root.Children.Add(_hscroll);

        // Middle: the timeline itself with the shared playhead layer over it.
        var grid = new Grid();
        _timeline = new TimelineView { Host = this };
        _playheadLayer = new PlayheadLayer { Timeline = _timeline };
        grid.Children.Add(_timeline);
        grid.Children.Add(_playheadLayer);
        root.Children.Add(grid);

        TimelineHost.Child = root;
    }

    ContextMenu ResolutionMenu()
    {
        var m = new ContextMenu();
        string[] names = { "Auto", "Full", "1/2", "1/4", "1/8" };
        for (int i = 0; i < names.Length; i++)
        {
            // A copy per iteration, so each menu item's lambda keeps its own index instead of the
            // loop's final value.
            int idx = i;
            m.Items.Add(UIx.Item(names[i] + (i == 0 ? "  (" + AutoDivisorName() + ")" : ""),
                () => { _previewMode = idx; ApplyPreviewResolution(); }, isChecked: _previewMode == i));
        }
        return m;
    }

    // The smallest 1/N factor whose width fits the program monitor's device-pixel width
    // (at least 1920) and whose pixel count stays within 1920×1200; 1/8 otherwise.
    const int _previewFloorW = 1280;
    int AutoDivisor()
    {
        var seq = Seq;
        if (seq == null) return 1;
        // The monitor width is converted to device pixels and never taken below 1280, so a small
        // or not yet laid out monitor still allows a sharp preview.
        double monitorW = Math.Max(_previewFloorW, _progMon.View.ActualWidth * (PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1));
        foreach (int d in new[] { 1, 2, 4, 8 })
            if (seq.Width / d <= Math.Max(1920, monitorW) && (long)seq.Width * seq.Height / (d * d) <= 2304000L)
                return d;
        return 8;
    }

    string AutoDivisorName() { int d = AutoDivisor(); return d == 1 ? "Full" : "1/" + d; }

    void ApplyPreviewResolution()
    {
        // _previewMode 0 is Auto and 1 to 4 map to divisors 1, 2, 4 and 8; it is also the index
        // into the label array below, whose slot 0 is unused.
        int d = _previewMode switch { 1 => 1, 2 => 2, 3 => 4, 4 => 8, _ => AutoDivisor() };
        // The divisor is only set when it actually changes.
        if (_prog.PreviewDivisor != d) _prog.SetPreviewDivisor(d);
        UIx.SetDropText(_resButton, _previewMode == 0 ? "Auto" : new[] { "", "Full", "1/2", "1/4", "1/8" }[_previewMode]);
    }

    ContextMenu TimelineSettingsMenu()
    {
        var m = new ContextMenu();
        foreach (var (label, h) in new[] {
            ("Track height: small", 34.0), ("Track height: medium", 54.0),
            ("Track height: large", 84.0), ("Track height: extra large", 120.0) })
            m.Items.Add(UIx.Item(label, () =>
            {
                foreach (var t in Seq!.Tracks) t.Height = h;
                _timeline.InvalidateVisual();
            }));
        m.Items.Add(new Separator());
        m.Items.Add(UIx.Item("Add video track", () => Do("Add Track", () => { Edit.AddTrack(Seq!, TrackKind.Video); return true; })));
        m.Items.Add(UIx.Item("Add audio track", () => Do("Add Track", () => { Edit.AddTrack(Seq!, TrackKind.Audio); return true; })));
        m.Items.Add(UIx.Item("Delete empty tracks", DeleteEmptyTracks));
        m.Items.Add(new Separator());
        m.Items.Add(UIx.Item("Zoom to fit", () => { _timeline.ZoomToFit(); _zoomSync(); }, "\\"));
        return m;
    }

    void HookWindowButtons()
    {
        MinButton.Click += (_, _) => WindowState = WindowState.Minimized;
        MaxButton.Click += (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        CloseButton.Click += (_, _) => Close();
        ExportButton.Click += (_, _) => ExportMedia();
        StateChanged += (_, _) =>
        {
            MaxIcon.Kind = WindowState == WindowState.Maximized ? "win-restore" : "win-max";
            Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        };
        TitleBar.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) MaxButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };
    }

    // The project and sequence that the playback engine shows right now: deep copies, so
    // the UI thread can keep editing the live ones while frames are composed off it.
    (Project, Sequence) Snapshot()
    {
        // A JSON round trip gives a deep copy that shares no objects with the live sequence, so
        // the engine can compose frames while the UI keeps mutating the original.
        var seq = System.Text.Json.JsonSerializer.Deserialize<Sequence>(System.Text.Json.JsonSerializer.Serialize(Seq!))!;
        // The media list is copied as a new list, and the snapshot project holds only this one
        // sequence, set as the active one.
        var proj = new Project { Name = P.Name, Media = P.Media.ToList(), ActiveSequenceId = seq.Id, Sequences = { seq } };
        return (proj, seq);
    }

    // An edit changed the sequence: hand the engine a fresh copy of it.
    void PushToEngine()
    {
        if (Seq == null) return;
        var (proj, seq) = Snapshot();
        _prog.SetContent(proj, seq, clearCache: false);
    }

    // A parameter tweak while playing or scrubbing: mark the project dirty, redraw the
    // timeline, feed the engine the edit and repaint the program monitor.
    void LiveRefresh()
    {
        SetDirty();
        _timeline.InvalidateVisual();
        PushToEngine();
        _progMon.View.InvalidateVisual();
    }

    // ---------------- cross-cutting services for the panel hosts ----------------

    public void Changed()
    {
        // Drop selected ids that no longer name a clip before anything draws against them.
        if (Seq is { } s) Selection.RemoveWhere(id => s.Find(id) == null);

        LiveRefresh();
        _fxControls.Rebuild();
        _props.Rebuild();
        _markers.Refresh(Seq);
        _history.Refresh(_hist);
        _project.Refresh();
        RefreshSeqTabs();
        // Setting -1 makes the next tick redraw the readouts even if the frame number hasn't
        // changed.
        _lastShownFrame = -1;
    }

    void SetDirty()
    {
        // Only the first change rewrites the title.
        if (_dirty) return;
        _dirty = true;
        UpdateTitle();
    }

    void UpdateTitle()
    {
        string name = ProjectPath != null ? Path.GetFileNameWithoutExtension(ProjectPath) : P.Name;
        TitleText.Text = name + (_dirty ? "  •" : "");
        Title = name + (_dirty ? " *" : "") + " — ZalreRio";
    }

    void RefreshSeqTabs()
    {
        _seqTabs.Children.Clear();
        foreach (var seq in P.Sequences)
        {
            var btn = new ToggleButton
            {
                Style = UIx.R<Style>("PanelTab"),
                IsChecked = seq.Id == P.ActiveSequenceId,
                Height = 38,
                ToolTip = $"{seq.Width}×{seq.Height} · {seq.Rate} fps — double-click for settings",
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Ico("sequence", 14) { Margin = new Thickness(0, 0, 6, 0) });
            row.Children.Add(new TextBlock { Text = seq.Name });
            btn.Content = row;
            btn.Click += (_, _) => { btn.IsChecked = true; ActivateSequence(seq); };
            btn.MouseDoubleClick += (_, _) => SequenceSettings(seq);
            btn.ContextMenu = SequenceMenu(seq);
            _seqTabs.Children.Add(btn);
        }
        _progName.Text = Seq == null ? "" : $"{Seq.Name}  ·  {Seq.Width}×{Seq.Height}  ·  {Seq.Rate} fps";
        _progMon.View.AspectW = Seq?.Width ?? 1920;
        _progMon.View.AspectH = Seq?.Height ?? 1080;
    }

    public void SelectionChanged()
    {
        _timeline.InvalidateVisual();
        _fxControls.Rebuild();
        _props.Rebuild();
        _progMon.View.InvalidateVisual();
        // Selecting a clip while the effect controls are hidden and no source clip is
        // loaded brings the Effects tab forward.
        if (Selection.Count > 0 && !_fxControls.IsVisible && _srcMedia == null)
            _selectLeftTab(1);
    }

    public void TracksChanged()
    {
        SetDirty();
        PushToEngine();
        _timeline.InvalidateVisual();
    }

    public void Status(string text)
    {
        _status = text ?? "";
        StatusText.Text = _status;
    }

    // ---------------- the clock ----------------

    void OnTick(object? sender, EventArgs e)
    {
        var seq = Seq;
        if (seq == null) return;

        if (_prog.NewFrame)
        {
            var (px, w, h) = _prog.TakeFrame();
            _progMon.View.UpdateFrame(px, w, h);
            (_lastProgPx, _lastProgW, _lastProgH) = (px, w, h);
        }
        if (_src.NewFrame)
        {
            var (px, w, h) = _src.TakeFrame();
            _srcMon.View.UpdateFrame(px, w, h);
        }

        // While playing, the engine clock drives the sequence playhead; when stopped, the sequence
        // playhead is the source of truth.
        long pf = _prog.Playing ? _prog.Frame : seq.Playhead;
        if (_prog.Playing)
        {
            seq.Playhead = pf;
            double x = _timeline.X(pf);
            if (x > _timeline.ActualWidth - 20 || x < TimelineView.HeaderW)
            {
                // When the playhead leaves the visible tracks, the view is scrolled so the
                // playhead sits 10 pixels in from the left edge of the tracks.
                seq.Scroll = Math.Max(0, pf - 10 / seq.PixelsPerFrame);
                _timeline.InvalidateVisual();
            }
        }

        bool moved = pf != _lastShownFrame;
        if (moved)
        {
            _lastShownFrame = pf;
            _playheadLayer.Frame = pf;
            _playheadLayer.InvalidateVisual();
            _seqTime.Text = Timecode.Format(pf, seq.Rate);
            _progMon.Time.Text = Timecode.Format(pf, seq.Rate);
            _progMon.Dur.Text = Timecode.Format(seq.Duration, seq.Rate);
            _progMon.Bar.Duration = Math.Max(1, seq.Duration);
            _progMon.Bar.Frame = pf;
            _progMon.Bar.In = seq.InPoint;  _progMon.Bar.Out = seq.OutPoint;
            _progMon.Bar.Markers = seq.Markers.Select(m => m.Frame).ToList();
            _progMon.Bar.InvalidateVisual();
            // While playing, the panels' values refresh only now and then rather than on every
            // frame, so typing into a box while time runs keeps working.
            if (!_prog.Playing || Environment.TickCount64 % 6 == 0) { _fxControls.RefreshValues(); _props.RefreshValues(); }
            if (_prog.Playing) _progMon.View.InvalidateVisual();
        }
        // Scrolling or zooming the timeline moves the playhead line as well.
        if (_timeline.X(pf) is var phx && phx != _playheadX) { _playheadX = phx; _playheadLayer.InvalidateVisual(); }

        if (_srcMedia != null)
        {
            long sf = _src.Frame;
            if (sf != _lastSrcShown)
            {
                _lastSrcShown = sf;
                var srcSeq = _src.Content.Item2;
                if (srcSeq != null)
                {
                    _srcMon.Time.Text = Timecode.Format(sf, srcSeq.Rate);
                    _srcMon.Bar.Frame = sf; _srcMon.Bar.InvalidateVisual();
                }
            }
        }

        // Scroll range follows the composition length.
        double viewFrames = Math.Max(1, (_timeline.ActualWidth - TimelineView.HeaderW) / seq.PixelsPerFrame);
        // The range reaches half a view past the later of the end and the playhead, so there is
        // always room to scroll past the last clip.
        double max = Math.Max(0, Math.Max(seq.Duration, seq.Playhead) + viewFrames * 0.5 - viewFrames);
        // Small differences are ignored, so the scrollbar isn't reassigned every tick.
        if (Math.Abs(_hscroll.Maximum - max) > 0.5) _hscroll.Maximum = max;
        if (Math.Abs(_hscroll.ViewportSize - viewFrames) > 0.5) _hscroll.ViewportSize = viewFrames;
        _hscroll.LargeChange = viewFrames * 0.8;
        _hscroll.SmallChange = viewFrames * 0.05;
        if (Math.Abs(_hscroll.Value - seq.Scroll) > 0.01) _hscroll.Value = seq.Scroll;

        // Level meter: the program while it plays, else the source, else silence.
        if (_prog.Playing) _meters.Update(_prog.Mixer.PeakL, _prog.Mixer.PeakR);
        else if (_src.Playing) _meters.Update(_src.Mixer.PeakL, _src.Mixer.PeakR);
        else _meters.Update(0, 0);

        // Status line: preview size, render time, selection count and the engine's status.
        long now = Environment.TickCount64;
        // The status text is rebuilt at most twice a second.
        if (now - _lastPerf > 500)
        {
            _lastPerf = now;
            PerfText.Text = $"Preview {_prog.W}×{_prog.H}  ·  render {_prog.RenderMs:0.0} ms  ·  " +
                            $"{(Selection.Count > 0 ? Selection.Count + " selected  ·  " : "")}" +
                            $"{(_prog.Status.Length > 0 ? _prog.Status : "")}";
        }
    }

    public void SeekTo(long frame, bool scrubbing = false)
    {
        var seq = Seq;
        if (seq == null) return;
        frame = Math.Max(0, frame);
        seq.Playhead = frame;
        // Scrubbing pauses playback; a typed seek keeps playing from the new frame.
        if (_prog.Playing && scrubbing) _prog.Pause();
        _prog.Seek(frame);
        _lastShownFrame = -1;
        _timeline.ScrollToFrame(frame);
    }

    // ---------------- live edits (drags that rebuild the sequence on every step) ----------------

    public void BeginLive(string name)
    {
        _liveName = name;
        _liveBefore = ProjectIO.Serialize(P);
        _liveBase = System.Text.Json.JsonSerializer.Serialize(Seq!);
        _liveChanged = false;
    }

    public void UpdateLive(Func<Sequence, bool> apply)
    {
        if (_liveBase == null) return;
        // Every step re-applies the edit to a fresh copy of the sequence as it was when the drag
        // began, so steps never accumulate. If apply throws or returns false, the previous step's
        // result stays in place.
        var seq = System.Text.Json.JsonSerializer.Deserialize<Sequence>(_liveBase)!;
        bool ok;
        try { ok = apply(seq); } catch (Exception ex) { App.Log(ex); ok = false; }
        if (!ok) return;

        // Keep the view where it is while dragging.
        var live = Seq!;
        seq.Scroll = live.Scroll;
        seq.PixelsPerFrame = live.PixelsPerFrame;
        seq.Playhead = live.Playhead;
        for (int i = 0; i < seq.Tracks.Count && i < live.Tracks.Count; i++)
            seq.Tracks[i].Height = live.Tracks[i].Height;

        // The copy replaces the live object in the project, so Seq refers to it after this step.
        P.Sequences[P.Sequences.IndexOf(live)] = seq;
        _liveChanged = true;
        LiveRefresh();
    }

    public void EndLive(bool commit = true)
    {
        if (_liveBase == null) return;
        // A drag that never applied a step leaves no history entry. Cancelling restores the
        // project state taken in BeginLive.
        if (_liveChanged)
        {
            if (commit) _hist.Push(_liveName, _liveBefore!);
            else Restore(_liveBefore!);
        }
        _liveBase = null;
        Changed();
    }

    // ---------------- one-shot project edits (undoable) ----------------

    public void Do(string name, Func<bool> action)
    {
        if (Seq == null) return;
        string before = ProjectIO.Serialize(P);
        bool ok;
        // action returns false for a no-op; nothing is pushed to history and nothing is refreshed.
        try { ok = action(); }
        catch (Exception ex)
        {
            App.Log(ex);
            Restore(before);     // an edit that throws part-way mustn't leave the project half-changed
            Status("Couldn't " + name.ToLowerInvariant() + ": " + ex.Message);
            return;
        }
        if (!ok) return;

        // The history entry stores the whole project as it was before the edit, so undo restores
        // it as a single step.
        _hist.Push(name, before);
        Changed();
        Status(name);
    }

    // ---- drag editing of effect parameters and properties panel controls ----
    // Continuous controls stream one step per change without touching the history; the
    // single history entry is the whole drag.

    public void BeginPropEdit() { _propBefore ??= ProjectIO.Serialize(P); }
    /// <summary>
    /// Only the first BeginPropEdit of a drag captures the snapshot; repeated calls keep the
    /// original before-state.
    /// </summary>
    public void PropLive() => LiveRefresh();

    public void EndPropEdit(string name)
    {
        // An EndPropEdit without a matching begin does nothing.
        if (_propBefore == null) return;
        _hist.Push(name, _propBefore);
        _propBefore = null;
        Changed();
    }
}
