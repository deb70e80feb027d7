/*
 * Sets up the main editor window. The constructor lays out panels and menus, connects the two
 * playback engines, keyboard input, file drops, closing and a 90-second autosave timer. On Loaded
 * it starts a fresh project, then opens a project file, imports the startup files or shows the
 * home screen. The active sequence is looked up again on every access through Seq, so menu
 * commands act on whatever sequence the project marks active. The Edit menu reads the shared
 * Selection set, clipboard and undo history each time it opens, to enable its items and name the
 * pending undo and redo steps.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalreRio.Core;
using ZalreRio.Render;
using ZalreRio.UI;
using static ZalreRio.UI.UIx;
using DP = System.Windows.DependencyProperty;

namespace ZalreRio;

public partial class MainWindow : Window, UI.ITimelineHost
{
    public EditTool Tool { get; private set; }
    /// <summary>
    /// Falls back to the first sequence when ActiveSequenceId matches none, and yields null only
    /// when the project has no sequences.
    /// </summary>
    public Sequence Seq => P.Sequences.FirstOrDefault(s => s.Id == P.ActiveSequenceId) ?? P.Sequences.FirstOrDefault();

    // UI.ITimelineHost
    Project UI.ITimelineHost.Project => P;
    /// <summary>
    /// With no sequence the playhead reads as frame 0.
    /// </summary>
    public long Playhead => Seq?.Playhead ?? 0;
    /// <summary>
    /// Ids in Selection that belong to no clip of the active sequence are ignored; null when
    /// nothing is selected or there is no sequence.
    /// </summary>
    public Clip PrimarySelected
    {
        get
        {
            var seq = Seq;
            if (seq == null || Selection.Count == 0) return null;
            var sel = seq.AllClips.Where(c => Selection.Contains(c.Id)).ToList();
            // A visual clip wins over any other, so a selected linked video and audio pair
            // resolves to the video. Failing that, the first selected clip in AllClips order is
            // returned.
            return sel.FirstOrDefault(c => c.IsVisual) ?? sel.FirstOrDefault();
        }
    }
    /// <summary>
    /// Each entry keeps the clip together with the index and kind of the track it was copied from;
    /// the Edit menu enables Paste and Paste Insert only while this list has entries.
    /// </summary>
    List<(Clip c, int originTrack, TrackKind kind)> _clipboard = [];
    /// <summary>
    /// The key is a string; the marks hold an optional in and out, plus a third value named playhead.
    /// </summary>
    readonly Dictionary<string, (long? i, long? o, long playhead)> _srcMarks = [];

    /// <summary>
    /// Replaced wholesale through the private setter, so code should read P and Seq fresh rather
    /// than holding on to old references.
    /// </summary>
    public Project P { get; private set; } = new();
    readonly History _hist = new();
    /// <summary>
    /// Holds clip ids, not clips; Select All and Deselect All change it and then call
    /// SelectionChanged so the views follow.
    /// </summary>
    public HashSet<string> Selection { get; } = new();
    public bool Snapping { get; private set; } = true;
    public bool LinkedSelection { get; private set; } = true;
    public string DefaultVideoTransition = "CrossDissolve", DefaultAudioTransition = "ConstantPower";

    /// <summary>
    /// _prog drives the program monitor and its frame is copied into the sequence playhead when
    /// playback stops; _src only drives the source monitor's play state here.
    /// </summary>
    readonly PlaybackEngine _prog = new(), _src = new();

    readonly Dictionary<EditTool, ToggleButton> _toolButtons = [];
    /// <summary>
    /// Started in the constructor, so autosave runs every 90 seconds for the window's whole
    /// lifetime.
    /// </summary>
    readonly DispatcherTimer _autosave = new() { Interval = TimeSpan.FromSeconds(90) };

    long _lastShownFrame = -1, _lastSrcShown = -1;
    string _status = "";

    public MainWindow()
    {
        InitializeComponent();
        BuildPanels();
        BuildMenu();
        HookWindowButtons();

        // The handler queues its work on the dispatcher with BeginInvoke, so the monitor and
        // sequence are only touched on the UI thread, whichever thread raises the event.
        _prog.PlayingChanged += p => Dispatcher.BeginInvoke(new Action(() =>
        {
            _progMon.SetPlaying(p);
            // When playback stops, the sequence playhead takes the engine's frame so editing
            // resumes where playback halted, and shuttle speed resets to 0. A stop queued by a
            // speed change finds the engine playing again and leaves both alone.
            if (!p && !_prog.Playing)
            {
                Seq.Playhead = _prog.Frame;
                _shuttle = 0;
            }
        }));
        _src.PlayingChanged += p => Dispatcher.BeginInvoke(new Action(() => _srcMon.SetPlaying(p)));
        // OnTick runs once per WPF render pass.
        CompositionTarget.Rendering += OnTick;
        PreviewKeyDown += OnKey;

        // Only file-list drops are handled; the import task is started and discarded, so the drop
        // handler returns at once.
        Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] f) _ = Import(f); };
        Closing += OnClosing;
        _autosave.Tick += (_, _) => Autosave();
        _autosave.Start();

        // NewProject runs first, so a project and sequence exist before any file is opened or
        // imported. Example: with startup files a.mp4 and b plus the project extension, b is
        // opened and a.mp4 is not imported, because a project file takes precedence over the
        // remaining arguments.
        Loaded += async (_, _) =>
        {
            NewProject(silent: true);
            var args = App.StartupFiles;
            var project = args.FirstOrDefault(f => f.EndsWith(ProjectIO.Ext, StringComparison.OrdinalIgnoreCase));
            if (project != null) OpenProject(project);
            else if (args.Length > 0) _ = Import(args);
            else ShowHome();
            // Probes the best GPU for h264 and then hevc on a thread pool thread; any exception is
            // swallowed, and the self test waits until the probe ends.
            await Task.Run(() =>
            {
                try { Media.Hardware.BestGpu("h264").Wait(); Media.Hardware.BestGpu("hevc").Wait(); }
                catch { }
            });
            if (App.SelfTest) await SelfTestRun();
            // Selects the first video clip with everything linked to it, switches the left panel
            // to tab index 1 and seeks 20 frames past that clip's start.
            if (Environment.GetCommandLineArgs().Contains("--demo-select"))
            {
                var v1 = Seq.AllClips.FirstOrDefault(c => c.Kind == Core.ClipKind.Video);
                if (v1 != null)
                {
                    foreach (var l in Seq.Linked(v1)) Selection.Add(l.Id);
                    SelectionChanged();
                    _selectLeftTab(1);
                    SeekTo(v1.Start + 20, false);
                }
            }
        };
    }

    /// Exercise each major step; write log for review.
    async Task SelfTestRun()
    {
        // Lines are collected in memory and written out once at the end, whether the run passed or
        // failed.
        var log = new List<string>();
        void line(string s) { log.Add(s); }
        try
        {
            // Looks for Samples five directories above the executable's folder first, then under
            // the current directory; only files passing Supported are imported.
            string dir = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "Samples");
            if (!Directory.Exists(dir)) dir = Path.Combine(Environment.CurrentDirectory, "Samples");
            var samples = Directory.GetFiles(dir).Where(Supported).ToList();
            line($"samples: {samples.Count}");
            var media = await Import(samples);
            line($"imported {media.Count}");
            while (P.Media.Any(m => !m.Rt.Ready && !m.Missing && !m.Rt.Status.StartsWith("Couldn't"))) await Task.Delay(200);
            line("prepared");
            // First throws when no imported video has audio; the catch below records that as FAIL.
            var video = P.Media.First(m => m.Kind == Core.MediaKind.Video && m.HasAudio);
            InsertAtPlayhead(video);
            line($"inserted: clips={Seq.AllClips.Count()} dur={Seq.Duration}");
            // Razors at the midpoint: a 300-frame sequence is cut at frame 150, which the clip
            // count logged next should reflect.
            SeekTo(Seq.Duration / 2, false);
            AddEdit();
            line($"razor: clips={Seq.AllClips.Count()}");
            ApplyTransitionToSelection(DefaultVideoTransition, false);
            AddGenerator("Title", null, Playhead);
            line($"title: clips={Seq.AllClips.Count()}");
            Undo(); Redo();
            line($"undo/redo ok: clips={Seq.AllClips.Count()}");
            SeekTo(0, false); TogglePlay();
            // Ten samples 250 ms apart log about 2.5 seconds of playback state and render time.
            for (int i = 0; i < 10; i++) { await Task.Delay(250); line($"  playing={_prog.Playing} frame={_prog.Frame} render={_prog.RenderMs:0.0}ms status='{_prog.Status}'"); }
            line($"played to frame {_prog.Frame} render {_prog.RenderMs:0.0}ms");
            _prog.Pause();
            string outPath = Path.Combine(Path.GetTempPath(), "SkyEditSelfTest.mp4");
            // Export works from a Snapshot of the project and sequence rather than from the live
            // objects.
            var (proj, seq) = Snapshot();
            await Exporter.Run(proj, seq, new ExportSettings { Path = outPath, Width = seq.Width, Height = seq.Height });
            line($"exported {new FileInfo(outPath).Length / 1024} KB");
            // Points ProjectPath at a temp file before Save, so the test never writes over a
            // user's project.
            ProjectPath = Path.Combine(Path.GetTempPath(), "SkyEditSelfTest.skyedit"); Save();
            line("saved; PASS");
        }
        catch (Exception e) { line("FAIL " + e); }
        Directory.CreateDirectory(App.LogDir);
        File.WriteAllLines(Path.Combine(App.LogDir, "selftest.txt"), log);
        // Marks the project as saved before Close, so closing after the test does not treat the
        // project as unsaved.
        _dirty = false;
        Close();
    }

    /// <summary>
    /// Top menus appear in MainMenu in the order they are created here; the shortcut strings are
    /// passed to Item alongside each command.
    /// </summary>
    void BuildMenu()
    {
        var file = TopMenu("File");
        file.Items.Add(Item("New Project", NewProjectCommand, "Ctrl+N", "new"));
        file.Items.Add(Item("Open Project…", OpenDialog, "Ctrl+O", "folder"));
        var recent = new MenuItem { Header = "Open Recent" };
        file.Items.Add(recent);
        // Open Recent is rebuilt every time File opens. SubmenuOpened is a routed event that also
        // bubbles up from nested submenus, hence the Source check. Each path is copied to a local
        // so every item's lambda captures its own path.
        file.SubmenuOpened += (_, e) => { if (e.Source == file) { recent.Items.Clear(); foreach (var r in Recent()) { var path = r; recent.Items.Add(Item(Path.GetFileName(path), () => OpenProject(path))); } if (recent.Items.Count == 0) recent.Items.Add(new MenuItem { Header = "No recent projects", IsEnabled = false }); } };
        file.Items.Add(Item("Home", () => ShowHome(), null, "home"));
        file.Items.Add(new Separator());
        file.Items.Add(Item("Save", () => Save(), "Ctrl+S", "save"));
        file.Items.Add(Item("Save As…", () => SaveAs(), "Ctrl+Shift+S"));
        file.Items.Add(new Separator());
        file.Items.Add(Item("Import…", ImportDialog, "Ctrl+I", "plus"));
        file.Items.Add(Item("Export Media…", ExportMedia, "Ctrl+M", "export"));
        file.Items.Add(Item("Export Frame…", ExportFrame, "Ctrl+Shift+E", "camera"));
        file.Items.Add(new Separator());
        file.Items.Add(Item("Open Autosave Folder", () =>
        {
            Directory.CreateDirectory(AutosaveDir);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AutosaveDir + "\"") { UseShellExecute = true });
        }));
        file.Items.Add(Item("Clean Media Cache…", () => MenuClean_Click(null, null)));
        file.Items.Add(new Separator());
        file.Items.Add(Item("Exit", Close));

        var edit = TopMenu("Edit");
        edit.Items.Add(Item("Undo", Undo, "Ctrl+Z", "undo"));
        edit.Items.Add(Item("Redo", Redo, "Ctrl+Shift+Z", "redo"));
        edit.SubmenuOpened += (_, e) =>
        {
            if (e.Source != edit) return;
            // Items are matched by header text: Paste needs clipboard entries, Cut, Copy and Clear
            // need a selection, and every other item, Ripple Delete included, is enabled.
            foreach (var mi in edit.Items.OfType<MenuItem>()) mi.IsEnabled = (mi.Header as string) switch { "Paste" or "Paste Insert" => _clipboard.Count > 0, "Cut" or "Copy" or "Clear" => Selection.Count > 0, _ => true };
            // Relies on Undo and Redo being the first two items added to this menu; inserting
            // anything before them would rename the wrong entries.
            if (edit.Items[0] is MenuItem u) u.Header = _hist.UndoName == null ? "Undo" : "Undo " + _hist.UndoName;
            if (edit.Items[1] is MenuItem r) r.Header = _hist.RedoName == null ? "Redo" : "Redo " + _hist.RedoName;
        };
        edit.Items.Add(new Separator());
        edit.Items.Add(Item("Cut", Cut, "Ctrl+X"));
        edit.Items.Add(Item("Copy", Copy, "Ctrl+C", "duplicate"));
        edit.Items.Add(Item("Paste", () => Paste(false), "Ctrl+V", "paste"));
        edit.Items.Add(Item("Paste Insert", () => Paste(true), "Ctrl+Shift+V"));
        edit.Items.Add(Item("Clear", () => DeleteSelection(false), "Delete", "trash"));
        edit.Items.Add(Item("Ripple Delete", () => DeleteSelection(true), "Shift+Delete"));
        edit.Items.Add(new Separator());
        edit.Items.Add(Item("Select All", () => { foreach (var c in Seq.AllClips) Selection.Add(c.Id); SelectionChanged(); }, "Ctrl+A", "selectall"));
        edit.Items.Add(Item("Deselect All", () => { Selection.Clear(); SelectionChanged(); }, "Ctrl+Shift+A", "deselect"));
        edit.Items.Add(new Separator());
        edit.Items.Add(Item("Keyboard Shortcuts", () => Dialogs.ShowShortcuts(this), "F1", "keyboard"));

        var clip = TopMenu("Clip");
        clip.Items.Add(Item("Speed / Duration…", SpeedDialog, "Ctrl+R", "speed"));
        // Flips direction while keeping the clip's current speed; does nothing without a primary
        // selection.
        clip.Items.Add(Item("Reverse", () => { var c = PrimarySelected; if (c != null) SetSpeed(c.Speed, !c.Reverse, true); }));
        clip.Items.Add(Item("Add Frame Hold", FrameHold, "Shift+F"));
        clip.Items.Add(Item("Enable", ToggleEnable, "Shift+E"));
        clip.Items.Add(Item("Link / Unlink", ToggleLink, "Ctrl+L", "link"));
        clip.Items.Add(new Separator());
        clip.Items.Add(Item("Scale to Frame Size", () => FitClip(false), null, "fit"));
        clip.Items.Add(Item("Fill Frame", () => FitClip(true)));
        clip.Items.Add(Item("Audio Fade In", () => AudioFade(true)));
        clip.Items.Add(Item("Audio Fade Out", () => AudioFade(false)));
        clip.Items.Add(new Separator());
        clip.Items.Add(Item("Nudge Left", () => Nudge(-1), "Alt+Left"));
        clip.Items.Add(Item("Nudge Right", () => Nudge(1), "Alt+Right"));
        clip.Items.Add(Item("Match Frame", MatchFrame, "F"));

        var sq = TopMenu("Sequence");
        sq.Items.Add(Item("Sequence Settings…", () => SequenceSettings(Seq), null, "sliders"));
        sq.Items.Add(Item("New Sequence…", NewSequence, null, "sequence"));
        sq.Items.Add(new Separator());
        sq.Items.Add(Item("Add Edit", () => AddEdit(), "Ctrl+K", "razor"));
        sq.Items.Add(Item("Add Edit to All Tracks", () => AddEdit(true), "Ctrl+Shift+K"));
        sq.Items.Add(Item("Ripple Trim Previous Edit to Playhead", () => RippleTrimToPlayhead(true), "Q"));
        sq.Items.Add(Item("Ripple Trim Next Edit to Playhead", () => RippleTrimToPlayhead(false), "W"));
        sq.Items.Add(Item("Apply Default Video Transition", () => ApplyTransitionToSelection(DefaultVideoTransition, false), "Ctrl+D", "transition"));
        sq.Items.Add(Item("Apply Default Audio Transition", () => ApplyTransitionToSelection(DefaultAudioTransition, true), "Ctrl+Shift+D"));
        sq.Items.Add(new Separator());
        sq.Items.Add(Item("Lift", () => LiftExtract(false), ";", "lift"));
        sq.Items.Add(Item("Extract", () => LiftExtract(true), "'", "extract"));
        sq.Items.Add(Item("Close All Gaps", CloseAllGaps));
        sq.Items.Add(new Separator());
        sq.Items.Add(Item("Snap in Timeline", ToggleSnap, "S", "magnet"));
        // The lambda passed to Do returns whether anything changed; adding a track always reports
        // true.
        sq.Items.Add(Item("Add Video Track", () => Do("Add Video Track", () => { Edit.AddTrack(Seq, TrackKind.Video); return true; })));
        sq.Items.Add(Item("Add Audio Track", () => Do("Add Audio Track", () => { Edit.AddTrack(Seq, TrackKind.Audio); return true; })));
        sq.Items.Add(Item("Delete Empty Tracks", DeleteEmptyTracks));

        var markers = TopMenu("Markers");
        markers.Items.Add(Item("Mark In", MarkIn, "I", "markin"));
        markers.Items.Add(Item("Mark Out", MarkOut, "O", "markout"));
        markers.Items.Add(Item("Mark Clip", MarkClip, "X"));
        markers.Items.Add(Item("Go to In", () => { if (Seq.InPoint is long i) SeekTo(i); }, "Shift+I", "gotoin"));
        markers.Items.Add(Item("Go to Out", () => { if (Seq.OutPoint is long o) SeekTo(o); }, "Shift+O", "gotoout"));
        // Clears both points in one step named "Clear In/Out".
        markers.Items.Add(Item("Clear In and Out", () => Do("Clear In/Out", () => { Seq.OutPoint = Seq.InPoint = null; return true; }), "Ctrl+Shift+X"));
        markers.Items.Add(new Separator());
        markers.Items.Add(Item("Add Marker", AddMarker, "M", "marker"));
        markers.Items.Add(Item("Go to Next Marker", () => JumpMarker(true), "Shift+M"));
        markers.Items.Add(Item("Go to Previous Marker", () => JumpMarker(false), "Ctrl+Shift+M"));
        // Reports false when there are no markers to clear.
        markers.Items.Add(Item("Clear All Markers", () => Do("Clear Markers", () => { if (Seq.Markers.Count == 0) return false; Seq.Markers.Clear(); return true; })));

        var view = TopMenu("View");
        var res = new MenuItem { Header = "Playback Resolution" };
        view.Items.Add(res);
        // The resolution items are built on a ContextMenu. Each is detached from it before being
        // added here, because a WPF element can have only one logical parent. The submenu is
        // refilled on every open.
        view.SubmenuOpened += (_, e) => { if (e.Source == view) { res.Items.Clear(); foreach (MenuItem m in ResolutionMenu().Items.OfType<MenuItem>().ToList()) { ((ContextMenu)m.Parent)?.Items.Remove(m); res.Items.Add(m); } } };
        view.Items.Add(Item("Safe Margins", () => _progMon.View.SafeMargins = !_progMon.View.SafeMargins, null, "safe"));
        view.Items.Add(Item("Loop Playback", () => _prog.LoopPlayback = !_prog.LoopPlayback, null, "loop"));
        view.Items.Add(Item("Maximize Program Monitor", ToggleMaximizeMonitor, "`", "fullscreen"));
        view.Items.Add(new Separator());
        // Zooms by 1.4 around the playhead's x position, clamped between the track header width
        // and the timeline's right edge, so a playhead scrolled off screen anchors at the nearest
        // visible edge; _zoomSync follows every zoom change.
        view.Items.Add(Item("Zoom In", () => { _timeline.ZoomAround(1.4, Math.Clamp(_timeline.X(Playhead), TimelineView.HeaderW, _timeline.ActualWidth)); _zoomSync(); }, "="));
        // Zooming out uses the inverse factor, about 0.714, around the same clamped anchor.
        view.Items.Add(Item("Zoom Out", () => { _timeline.ZoomAround(1 / 1.4, Math.Clamp(_timeline.X(Playhead), TimelineView.HeaderW, _timeline.ActualWidth)); _zoomSync(); }, "-"));
        view.Items.Add(Item("Zoom to Fit", () => { _timeline.ZoomToFit(); _zoomSync(); }, "\\"));

        var help = TopMenu("Help");
        help.Items.Add(Item("Keyboard Shortcuts", () => Dialogs.ShowShortcuts(this), "F1", "keyboard"));
        help.Items.Add(Item("Open Log Folder", () =>
        {
            Directory.CreateDirectory(App.LogDir);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + App.LogDir + "\"") { UseShellExecute = true });
        }));
        help.Items.Add(Item("About ZalreRio", () => Dialogs.About(this), null, "info"));

        // Appends the new top-level item to MainMenu immediately, which is what fixes the menu
        // order.
        MenuItem TopMenu(string text)
        {
            var top = new MenuItem { Header = text };
            MainMenu.Items.Add(top);
            return top;
        }
    }
}
