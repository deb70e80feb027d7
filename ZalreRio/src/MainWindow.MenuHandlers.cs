/*
 * Menu and command handlers for the main window. Most handlers forward straight to editing,
 * playback or dialog methods on the window. Menu_Project hooks three submenus so they rebuild
 * their contents each time they open. Timeline changes go through Do with a name and a lambda that
 * reports whether it changed anything. ExportFrame renders the playhead frame off the UI thread
 * and then encodes it on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZalreRio.Core;
using ZalreRio.Render;
using ZalreRio.UI;
using ZalreRio.Media;

namespace ZalreRio
{
    public partial class MainWindow : System.Windows.Window, ZalreRio.UI.ITimelineHost
    {
        /// <summary>
        /// Lookup sets ignore case, so ".MP4" and ".mp4" both match.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> VideoExt = new(System.StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".m4v", ".mts", ".m2ts", ".mxf", ".wmv", ".flv", ".mpg", ".mpeg", ".3gp", ".ts", ".vob", ".ogv" };
        static readonly System.Collections.Generic.HashSet<string> AudioExt = new(System.StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wma", ".aif", ".aiff", ".ac3" };
        static readonly System.Collections.Generic.HashSet<string> ImageExt = new(System.StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".avif" };
        /// <summary>
        /// Allows at most three concurrent holders.
        /// </summary>
        static readonly SemaphoreSlim PrepareGate = new(3);

        /// <summary>
        /// Converts a frame index between rates by going through seconds: FrameToSeconds on the old
        /// rate, then SecondsToFrame on the new rate.
        /// </summary>
        static long Rescale(long f, FrameRate oldRate, FrameRate newRate)
        {
            return newRate.SecondsToFrame(oldRate.FrameToSeconds(f));
        }

        /// <summary>
        /// Appends a line stamped with the local time, to the millisecond, to a list the caller
        /// owns.
        /// </summary>
        static void Slog(string s, System.Collections.Generic.List<string> log)
        {
            log.Add($"[{System.DateTime.Now:HH:mm:ss.fff}] {s}");
        }

        void WinMax_Click(object s, RoutedEventArgs e) => this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>
        /// Creates a top-level menu item, appends it to MainMenu and returns it so the caller can
        /// add children.
        /// </summary>
        MenuItem Menu(string h)
        {
            var m = new MenuItem { Header = h };
            MainMenu.Items.Add(m);
            return m;
        }

        void Menu_Project(MenuItem recent, MenuItem edit, MenuItem res)
        {
            // The recent list is rebuilt on every open, and each item captures its own path. When
            // nothing is listed, a single disabled placeholder is shown instead.
            recent.SubmenuOpened += (a, b) => { recent.Items.Clear(); foreach (var r in Recent()) { var path = r; recent.Items.Add(UIx.Item(System.IO.Path.GetFileName(path), () => OpenProject(path))); } if (recent.Items.Count == 0) recent.Items.Add(new MenuItem { Header = "No recent projects", IsEnabled = false }); };
            // Assumes the first two entries of the edit submenu are Undo and Redo, and appends the
            // pending action's name when one is available.
            edit.SubmenuOpened += (a, b) => { ((MenuItem)edit.Items[0]).Header = _hist.CanUndo ? "Undo " + _hist.UndoName : "Undo"; ((MenuItem)edit.Items[1]).Header = _hist.CanRedo ? "Redo " + _hist.RedoName : "Redo"; };
            // The items are moved out of the context menu that ResolutionMenu returns. Each one is
            // detached from its parent before being added, because a WPF element can have only one
            // logical parent. ToList snapshots the collection so removing items does not break the
            // enumeration.
            res.SubmenuOpened += (a, b) => { res.Items.Clear(); foreach (MenuItem m in ResolutionMenu().Items.OfType<MenuItem>().ToList()) { ((ContextMenu)m.Parent)?.Items.Remove(m); res.Items.Add(m); } };
        }

        /// <summary>
        /// The dirty flag is reset and the home view shown only after ConfirmDiscard agrees.
        /// </summary>
        void MenuNew_Click(object s, RoutedEventArgs e) { if (ConfirmDiscard()) { _dirty = false; ShowHome(); } }
        void MenuSave_Click(object s, RoutedEventArgs e) => Save();
        void MenuSaveAs_Click(object s, RoutedEventArgs e) => SaveAs();
        void MenuClean_Click(object s, RoutedEventArgs e)
        {
            // The size is shown in whole megabytes. For example, 5,242,880 bytes gives 5,242,880 /
            // 1,048,576 = 5 MB.
            long bytes = MediaCache.SizeBytes();
            if (!SkyDialog.Confirm(this, "Clean media cache", $"The cache holds conformed audio, waveforms and thumbnails ({bytes / (1024.0 * 1024):0} MB). It rebuilds automatically when needed. Delete it now?", "Delete", "Cancel")) return;
            // The mixer is released before the cache is cleared. Then each media item loses its
            // ConformPath and is passed to Prepare again.
            AudioMixer.ReleaseAll();
            MediaCache.Clear();
            foreach (var m in P.Media) { m.Rt.ConformPath = null; Prepare(m); }
        }

        void MenuPaste_Click(object s, RoutedEventArgs e) => Paste(false);
        void MenuPasteP_Click(object s, RoutedEventArgs e) => Paste(true);
        void MenuDelete_Click(object s, RoutedEventArgs e) => DeleteSelection(false);
        void MenuRipple_Click(object s, RoutedEventArgs e) => DeleteSelection(true);

        void MenuSelAll_Click(object s, RoutedEventArgs e)
        {
            // Adds the Id of every clip in the sequence, then raises a single SelectionChanged
            // after the loop.
            foreach (var c in Seq.AllClips) Selection.Add(c.Id);
            SelectionChanged();
        }
        void MenuDesel_Click(object s, RoutedEventArgs e) { Selection.Clear(); SelectionChanged(); }

        void MenuSafe_Click(object s, RoutedEventArgs e) { _progMon.View.SafeMargins = !_progMon.View.SafeMargins; _progMon.View.InvalidateVisual(); }
        void MenuLoop_Click(object s, RoutedEventArgs e) { _prog.LoopPlayback = !_prog.LoopPlayback; Status(_prog.LoopPlayback ? "Loop on" : "Loop off"); }
        /// <summary>
        /// Zoom in and zoom out use reciprocal factors with the same anchor value, so one step of
        /// each restores the previous scale.
        /// </summary>
        void MenuZoomIn_Click(object s, RoutedEventArgs e) { _timeline.ZoomAround(1.5, 272); _zoomSync(); }
        void MenuZoomOut_Click(object s, RoutedEventArgs e) { _timeline.ZoomAround(1 / 1.5, 272); _zoomSync(); }
        void MenuFit_Click(object s, RoutedEventArgs e) { _timeline.ZoomToFit(); _zoomSync(); }

        /// <summary>
        /// Keeps the current speed and flips only the Reverse flag.
        /// </summary>
        void MenuReverse_Click(object s, RoutedEventArgs e) { var c = PrimarySelected; if (c != null) SetSpeed(c.Speed, !c.Reverse, true); }
        void MenuFitClip_Click(object s, RoutedEventArgs e) => FitClip(false);
        void MenuFill_Click(object s, RoutedEventArgs e) => FitClip(true);
        void MenuFadeIn_Click(object s, RoutedEventArgs e) => AudioFade(true);
        void MenuFadeOut_Click(object s, RoutedEventArgs e) => AudioFade(false);
        void MenuNudgeL_Click(object s, RoutedEventArgs e) => Nudge(-1);
        void MenuNudgeR_Click(object s, RoutedEventArgs e) => Nudge(1);
        void MenuSettings_Click(object s, RoutedEventArgs e) => SequenceSettings(Seq);

        void MenuEdit_Click(object s, RoutedEventArgs e) => AddEdit(false);
        void MenuEditAll_Click(object s, RoutedEventArgs e) => AddEdit(true);
        void MenuRippleL_Click(object s, RoutedEventArgs e) => RippleTrimToPlayhead(true);
        void MenuRippleR_Click(object s, RoutedEventArgs e) => RippleTrimToPlayhead(false);
        void MenuTransV_Click(object s, RoutedEventArgs e) => ApplyTransitionToSelection(DefaultVideoTransition, false);
        void MenuTransA_Click(object s, RoutedEventArgs e) => ApplyTransitionToSelection(DefaultAudioTransition, true);
        void MenuLift_Click(object s, RoutedEventArgs e) => LiftExtract(false);
        void MenuExt_Click(object s, RoutedEventArgs e) => LiftExtract(true);
        void MenuAddV_Click(object s, RoutedEventArgs e) => Do("Add Track", () => { Edit.AddTrack(Seq, TrackKind.Video); return true; });
        void MenuAddA_Click(object s, RoutedEventArgs e) => Do("Add Track", () => { Edit.AddTrack(Seq, TrackKind.Audio); return true; });
        /// <summary>
        /// Seeks only when an In point is set. MenuGoOut does the same for the Out point.
        /// </summary>
        void MenuGoIn_Click(object s, RoutedEventArgs e) { if (Seq.InPoint is long i) SeekTo(i); }
        void MenuGoOut_Click(object s, RoutedEventArgs e) { if (Seq.OutPoint is long o) SeekTo(o); }
        /// <summary>
        /// The chained assignment clears both points in one step.
        /// </summary>
        void MenuClrIO_Click(object s, RoutedEventArgs e) => Do("Clear In/Out", () => { Seq.OutPoint = Seq.InPoint = null; return true; });
        void MenuNextMk_Click(object s, RoutedEventArgs e) => JumpMarker(true);
        void MenuPrevMk_Click(object s, RoutedEventArgs e) => JumpMarker(false);
        /// <summary>
        /// Returns false when there are no markers, which tells Do that nothing changed.
        /// </summary>
        void MenuClrMk_Click(object s, RoutedEventArgs e) => Do("Clear Markers", () => { if (Seq.Markers.Count == 0) return false; Seq.Markers.Clear(); return true; });
        void MenuShortcuts_Click(object s, RoutedEventArgs e) => Dialogs.ShowShortcuts(this);
        void MenuAbout_Click(object s, RoutedEventArgs e) => Dialogs.About(this);

        /// <summary>
        /// Renames the project's item with the same Id rather than the passed instance. Returns
        /// false when no item matches. The name is trimmed, and a name that is empty after trimming
        /// is still accepted.
        /// </summary>
        bool RenameMedia(MediaItem m, string n)
        {
            var item = P.MediaById(m.Id);
            if (item == null) return false;
            item.Name = n.Trim();
            return true;
        }

        /// <summary>
        /// Same lookup-by-Id pattern as RenameMedia, but over the project's sequences.
        /// </summary>
        bool RenameSequence(Sequence s, string n)
        {
            var seq = P.Sequences.FirstOrDefault(q => q.Id == s.Id);
            if (seq == null) return false;
            seq.Name = n.Trim();
            return true;
        }

        /// <summary>
        /// Because this method is async void, the catch block below is the only handler for render
        /// and save failures.
        /// </summary>
        async void ExportFrame()
        {
            {
                if (Seq == null) return;
                // The project, the sequence and the playhead are captured together before the
                // dialog opens, so the render uses the state at the moment of the request.
                var snap = Snapshot();
                var p = snap.Item1; var s = snap.Item2; long f = Playhead;
                // Defaults to the project's folder, or to My Pictures when the project has never
                // been saved.
                string dir = ProjectPath != null ? Path.GetDirectoryName(ProjectPath) : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                // Colons in the timecode are replaced with hyphens because Windows file names
                // cannot contain colons.
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PNG image|*.png|JPEG image|*.jpg", FileName = s.Name + " " + Timecode.Format(f, s.Rate).Replace(':', '-') + ".png", InitialDirectory = dir };
                if (dlg.ShowDialog(this) != true) return;
                Status("Rendering frame…");
                try
                {
                    // Rendering runs on the thread pool at the sequence's full resolution.
                    // Everything after the await continues on the UI thread.
                    var px = await Task.Run(() => _prog.RenderStill(p, s, f, s.Width, s.Height));
                    var bmp = Assets.ToBitmap(px, s.Width, s.Height);
                    // Only a ".jpg" ending selects JPEG at quality 95. Any other name, including
                    // ".jpeg", is saved as PNG.
                    BitmapEncoder enc = dlg.FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? new JpegBitmapEncoder { QualityLevel = 95 } : new PngBitmapEncoder();
                    // The image is converted to Bgr32 before encoding, which drops any alpha
                    // channel.
                    enc.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Bgr32, null, 0)));
                    using (var fs = File.Create(dlg.FileName)) enc.Save(fs);
                    Status($"Saved frame {System.IO.Path.GetFileName(dlg.FileName)} ({s.Width}×{s.Height})");
                }
                catch (Exception ex) { App.Log(ex); SkyDialog.Alert(this, "Export frame", ex.Message); }
            }
        }
    }
}
