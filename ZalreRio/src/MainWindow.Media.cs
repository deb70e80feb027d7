/*
 * Builds the start screen, brings media files into the project, prepares their thumbnails,
 * waveforms and filmstrips, and provides the media bin's actions. Import probes files with at most
 * six running at once, adds the new items to the project's media list and starts Prepare on each
 * without awaiting it. Prepare runs on background tasks and reports progress through each item's
 * Rt fields, then calls QueueMediaRefresh, which merges many requests into one redraw on the UI
 * dispatcher. Bin actions that change the project (remove, rename, relink) wrap their edits in Do
 * and then refresh the project panel.
 */
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalreRio.Core;
using ZalreRio.Media;
using ZalreRio.UI;

namespace ZalreRio;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the overlay on every call: existing children are cleared first, so calling it again
    /// replaces the content instead of stacking a second copy.
    /// </summary>
    void ShowHome()
    {
        Button Big(string text, string icon, bool primary, System.Action a)
        {
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The icon is white on the primary style and uses the theme's Text brush otherwise, so
            // it stays readable on both button backgrounds.
            sp.Children.Add(new Ico(icon, 17) { Foreground = primary ? Brushes.White : UIx.R<Brush>("Text"), Margin = new Thickness(0, 0, 10, 0) });
            sp.Children.Add(new TextBlock { Text = text, FontSize = 14 });
            var b = new Button { Style = UIx.R<Style>(primary ? "Primary" : "Secondary"), Content = sp, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = 
            System.Windows.HorizontalAlignment.Stretch, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(18, 12, 18, 12) };
            b.Click += (_, _) => a(); return b;
        }
        // Column 0 is a fixed 340 units wide for the actions and column 1 takes the rest for the
        // recent list; the grid is capped at 980 wide.
        var p = HomeOverlay; p.Children.Clear();
        var grid = new Grid { MaxWidth = 980, Margin = new Thickness(40), VerticalAlignment = System.Windows.VerticalAlignment.Top };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(340) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel { Margin = new Thickness(0, 0, 40, 0) };
        left.Children.Add(new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")), Width = 76, Height = 76, HorizontalAlignment = 
        System.Windows.HorizontalAlignment.Left });
        left.Children.Add(new TextBlock { Text = "ZalreRio", Style = UIx.R<Style>("H1"), Margin = new Thickness(0, 18, 0, 6) });
        left.Children.Add(new TextBlock { Text = "Cut, color, title and export — 4K and 8K, GPU encoded.", Foreground = UIx.R<Brush>("Text2"), FontSize = 14, TextWrapping = TextWrapping.Wrap });
        left.Children.Add(new Border { Height = 24 });
        left.Children.Add(Big("New Project", "new", true, NewProjectCommand));
        left.Children.Add(Big("Open Project…", "folder", false, () => OpenDialog()));
        left.Children.Add(Big("Import Media…", "plus", false, () => { HideHome(); ImportDialog(); }));
        grid.Children.Add(left);
        var right = new StackPanel();
        right.Children.Add(new TextBlock { Text = "RECENT", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = UIx.R<Brush>("Text3"), Margin = new Thickness(4, 4, 0, 10) });
        var recent = Recent();
        // With no recent projects, a hint is shown in place of the list.
        if (recent.Count == 0)
            right.Children.Add(new TextBlock { Text = "Your recent projects appear here.\nTip: drag video files anywhere on this window to start editing right away.", Foreground = UIx.R<Brush>("Text3"), FontSize = 13, Margin = new Thickness(4, 0, 0, 0), LineHeight = 21 });
        foreach (var r0 in recent)
        {
            // Each row's click handler captures its own path, so it opens the project that row
            // shows.
            var path = r0;
            var row = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 0, 2) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = Path.GetFileNameWithoutExtension(r0), FontSize = 14, Foreground = UIx.R<Brush>("Text") });
            // The second line shows the folder and the file's last write time in the short "g"
            // format; long folders are cut with an ellipsis.
            sp.Children.Add(new TextBlock { Text = Path.GetDirectoryName(r0) + "  ·  " + File.GetLastWriteTime(r0).ToString("g"), FontSize = 11.5, Foreground = UIx.R<Brush>("Text3"), TextTrimming = TextTrimming.CharacterEllipsis });
            row.Child = sp;
            row.MouseEnter += (_, _) => row.Background = UIx.R<Brush>("Bg2");
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            row.MouseLeftButtonUp += (_, _) => OpenProject(path);
            right.Children.Add(row);
        }
        Grid.SetColumn(right, 1);
        grid.Children.Add(new Border()); grid.Children.Add(right);
        p.Children.Add(grid);
        var ver = (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        var hw = Hardware.Summary();
        var footer = new TextBlock { Text = "v" + ver + "   ·   " + hw, Foreground = UIx.R<Brush>("Text3"), FontSize = 11.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, 
        VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 16) };
        p.Children.Add(footer);
        p.Visibility = Visibility.Visible;
    }
    void HideHome() => HomeOverlay.Visibility = Visibility.Collapsed;

    public void ImportDialog()
    {
        var d = new OpenFileDialog { Filter = ImportFilter, Multiselect = true, Title = "Import media" };
        if (d.ShowDialog(this) == true) Import(d.FileNames);
    }

    /// <summary>Expands folders (recursively), filters out unsupported files, and probes/prepares
    /// each one so it shows up in the Bin.
    ///
    /// <paramref name="placeAt"/> places the imported media on the timeline — on <paramref name="track"/>, or
    /// overwriting at the playhead — once import finishes.</summary>
    public async Task<List<MediaItem>> Import(IEnumerable<string> paths, long? placeAt = null, Track track = null)
    {
        HideHome();
        var files = new List<string>();
        foreach (var p in paths)
        {
            // Folders are searched recursively, only files passing Supported are kept, and the
            // results are sorted by path. Files passed directly are not checked by Supported here;
            // the probe decides if they are readable.
            if (Directory.Exists(p))
                files.AddRange(Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories).Where(Supported).OrderBy(f => f));
            else if (File.Exists(p))
            {
                // A project file opens that project and ends the import at once, returning an
                // empty list; any other paths in the same call are dropped.
                if (p.EndsWith(ProjectIO.Ext, StringComparison.OrdinalIgnoreCase)) { OpenProject(p, false); return []; }
                files.Add(p);
            }
        }
        var imported = new List<MediaItem>();
        if (files.Count == 0)
        {
            return imported;
        }
        Status($"Importing {files.Count} file{(files.Count == 1 ? "" : "s")}…");
        // At most six probes run at the same time; items already in the project never wait on the
        // gate.
        var gate = new SemaphoreSlim(6);
        var failed = new List<string>();
        // Task.WhenAll returns results in the order of files, so imported items keep the sorted
        // folder order; failed probes come back as null.
        var probed = await Task.WhenAll(files.Select(async f =>
        {
            // A file that's already in the project returns the existing item instead of a duplicate.
            if (P.Media.FirstOrDefault(m => string.Equals(m.Path, f, StringComparison.OrdinalIgnoreCase)) is { } existing)
                return existing;
            await gate.WaitAsync();
            try
            {
                var m = await Probe.Analyze(f);
                if (!m.HasVideo && !m.HasAudio && m.Kind != MediaKind.Image)
                {
                    // Probes run concurrently, so the shared failure list is only written under a
                    // lock.
                    lock (failed) failed.Add(Path.GetFileName(f) + " (no video or audio)");
                    return null;
                }
                return m;
            }
            catch (Exception ex)
            {
                lock (failed) failed.Add(Path.GetFileName(f) + " — " + ex.Message);
                return null;
            }
            finally { gate.Release(); }
        }));
        // The project is serialized before any media is added, so the history entry can restore
        // the state from before the import.
        var before = ProjectIO.Serialize(P);
        var added = false;
        foreach (var m in probed)
        {
            if (m == null) continue;
            // Existing items found by path are returned again but not added, so they appear in the
            // result without creating a duplicate or a history entry.
            if (!P.Media.Contains(m))
            {
                P.Media.Add(m);
                added = true;
                // Prepare is started and not awaited; the import returns while thumbnails and
                // audio are still being built.
                _ = Prepare(m);
            }
            imported.Add(m);
        }
        if (added)
        {
            _hist.Push("Import", before);
            SetDirty(); _history.Refresh(_hist);
        }
        _project.Refresh();
        // Example: 3 imported with 1 failure gives "Imported 3; couldn't read 1"; one success with
        // no failures gives "Imported 1 item".
        Status($"Imported {imported.Count}{(failed.Count > 0 ? $"; couldn't read {failed.Count}" : $" item{(imported.Count == 1 ? "" : "s")}")}");
        // Only the first 12 failures are listed so the alert stays a readable size.
        if (failed.Count > 0) SkyDialog.Alert(this, "Some files couldn't be imported",
            string.Join("\n", failed.Take(12)));

        if (placeAt is { } at)
        {
            if (imported.Count > 0)
            {
                // With a target track the items are dropped onto it at the given time; without
                // one, the playhead moves there and each item is overwritten at the playhead in
                // turn.
                if (track != null) DropMedia(imported, track, at);
                else
                {
                    SeekTo(at);
                    foreach (var m in imported) InsertAtPlayhead(m, true);
                }
            }
        }
        else if (imported.Count > 0 && Seq != null && !Seq.AllClips.Any() && P.Media.Count == imported.Count)
        {
            // First import into an empty project — put it in the source monitor so you can play it.
            OpenInSource(imported.FirstOrDefault(m => m.Kind == MediaKind.Video) ?? imported[0]);
        }
        return imported;
    }

    /// <summary>Decode thumbnail + waveform + filmstrip each on a worker thread.</summary>
    public async Task Prepare(MediaItem m)
    {
        // Missing files are marked Offline and never reach Ready; Relink starts Prepare again once
        // they are found.
        if (m.Missing) { m.Rt.Status = "Offline"; QueueMediaRefresh(); return; }
        // PrepareGate limits how many items prepare at once; it is released in the finally block
        // on every path.
        await PrepareGate.WaitAsync(); try
        {
            if (m.Kind == MediaKind.Image)
            {
                m.Rt.Status = "Loading image…";
                var (px, w, h) = await Assets.LoadImage(m.Path);
                m.Rt.ImageW = w; m.Rt.ImageH = h; m.Rt.ImagePixels = px;
                // The image's own size is only used when the item has no size yet.
                if (m.Width <= 0) { m.Width = w; m.Height = h; }
                m.Rt.Thumb = await Task.Run(() => Thumb(px, w, h));
                QueueMediaRefresh();
            }
            else
            {
                if (m.HasVideo)
                {
                    m.Rt.Status = "Making thumbnail…";
                    // Thumbnail height is 108 and width keeps the aspect ratio, rounded to an even
                    // number with a minimum of 2. Example: 1920×1080 gives 192; 1080×1920 gives
                    // 60.75, rounded to 61, then made even as 60.
                    var th = 108; int tw = Math.Max(2, (int)Math.Round(th * m.Width / (double)Math.Max(1, m.Height)) & ~1);
                    try
                    {
                        // The frame is taken at 10% of the duration but no later than 2, so a
                        // duration of 10 grabs at 1 and a duration of 60 grabs at 2.
                        var px = await Assets.GrabFrame(m, Math.Min(m.Duration * 0.1, 2), tw, th);
                        if (px != null) m.Rt.Thumb = Assets.ToBitmap(px, tw, th);
                    }
                    catch (Exception ex) { App.Log(ex); }
                    QueueMediaRefresh();
                }
                // Audio analysis and the filmstrip start before either is awaited, so they run at
                // the same time.
                var audio = m.HasAudio ? Task.Run(async () =>
                {
                    m.Rt.Status = "Analyzing audio…";
                    var conform = await Assets.ConformAudio(m);
                    m.Rt.ConformPath = conform;
                    QueueMediaRefresh();
                    try
                    {
                        // A peak-loading failure is caught here and only logged; a conform failure
                        // is not caught inside the task and surfaces at the await below.
                        m.Rt.Peaks = Assets.LoadPeaks(m, conform);
                    }
                    catch (Exception ex) { App.Log(ex); }
                }) : Task.CompletedTask;
                var strip = m.HasVideo ? Task.Run(async () => m.Rt.Strip = await Assets.MakeFilmstrip(m)) : Task.CompletedTask;
                // An audio failure marks the item "Audio unreadable", but it still reaches Ready.
                // This Status text is kept when the others are cleared further down.
                try { await audio; }
                catch (Exception ex) { App.Log(ex); m.Rt.Status = "Audio unreadable"; }
                QueueMediaRefresh();
                try { await strip; }
                catch (Exception ex) { App.Log(ex); }
            }
            // Clearing Status and setting Ready only happens if no exception reached the outer
            // catch; that catch leaves the item not Ready with a "Couldn't read" message.
            if (m.Rt.Status != "Audio unreadable") m.Rt.Status = "";
            m.Rt.Ready = true;
        }
        catch (Exception ex) { App.Log(ex); m.Rt.Status = "Couldn't read: " + ex.Message; }
        finally { PrepareGate.Release(); QueueMediaRefresh(); }
    }

    /// <summary>
    /// Builds a Bgra32 bitmap from the pixel array at 4 bytes per pixel and scales it down to at
    /// most 216 high. Example: a 2160-high image scales by 0.1; images 216 high or less keep their
    /// size.
    /// </summary>
    static System.Windows.Media.Imaging.BitmapSource Thumb(uint[] px, int w, int h)
    {
        // Downscale before freezing.
        var src = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, w * 4);
        var scale = Math.Min(1.0, 216.0 / Math.Max(1, h));
        var bmp = new System.Windows.Media.Imaging.WriteableBitmap(
            scale < 1 ? new System.Windows.Media.Imaging.TransformedBitmap(src, new System.Windows.Media.ScaleTransform(scale, scale)) : src);
        // Freezing makes the bitmap usable on the UI thread even though this runs inside Task.Run.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Coalesces media refresh requests into one refresh per dispatcher pump.
    /// </summary>
    void QueueMediaRefresh()
    {
        // While a refresh is already queued, further calls do nothing, so a burst of progress
        // updates costs one refresh.
        if (_refreshQueued) return;
        _refreshQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (System.Action)(() =>
        {
            // The flag is cleared before refreshing, so a request made during the refresh queues
            // another one.
            _refreshQueued = false;
            _project.Refresh();
                    _timeline.InvalidateVisual();
            // The engine is only updated while playback is stopped.
            if (!_prog.Playing) PushToEngine();
        }));
    }

    // ------------------------------------------------------------------ bin ops

    public void RemoveMedia(IList<MediaItem> items)
    {
        var ids = items.Select(m => m.Id).ToHashSet();
        // Counts clips in every sequence that use any of the items; clips without a MediaId are
        // never counted or removed.
        var used = P.Sequences.Sum(s => s.AllClips.Count(c => c.MediaId != null && ids.Contains(c.MediaId)));
        // The confirmation is only asked when clips use the media. Example: 2 items used by 3
        // clips reads "2 items are used by 3 clips".
        if (used > 0 && !SkyDialog.Confirm(this, "Remove media?", $"{items.Count} item{(items.Count == 1 ? "" : "s")} {(items.Count == 1 ? "is" : "are")} used by {used} clip{(used == 1 ? "" : "s")} in your sequences. Remove the media and those clips?", "Remove", "Cancel"))
            return;
        // The source monitor is closed before the media it shows is removed.
        if (_srcMedia != null && ids.Contains(_srcMedia.Id)) CloseSource();
        Do("Remove Media", () =>
        {
            P.Media.RemoveAll(m => ids.Contains(m.Id));
            foreach (var s in P.Sequences) foreach (var t in s.Tracks) t.Clips.RemoveAll(c => c.MediaId != null && ids.Contains(c.MediaId));
            return true;
        });
        _project.Refresh();
    }

    public void RenameBinItem(object item)
    {
        if (item is MediaItem m)
        {
            var n = SkyDialog.Prompt(this, "Rename", "Name", m.Name);
            // Cancelling or entering only whitespace leaves the name unchanged.
            if (string.IsNullOrWhiteSpace(n)) return;
            // The item is looked up again by Id inside the edit, rather than renaming the instance
            // that was passed in.
            Do("Rename Media", () => { P.MediaById(m.Id).Name = n; return true; });
        }
        else if (item is Sequence s)
        {
            var n = SkyDialog.Prompt(this, "Rename Sequence", "Name", s.Name);
            if (string.IsNullOrWhiteSpace(n)) return;
            Do("Rename Sequence", () => { s.Name = n; return true; });
        }
        _project.Refresh();
    }

    void Relink(MediaItem m)
    {
        var d = new OpenFileDialog { Filter = ImportFilter, Title = "Locate “" + m.Name + "”", FileName = Path.GetFileName(m.Path) };
        if (d.ShowDialog(this) != true) return;
        // The chosen file's folder is also searched for other missing items with the same file
        // name, so one relink can bring back a whole moved folder.
        var dir = Path.GetDirectoryName(d.FileName)!;
        Do("Relink Media", () =>
        {
            P.MediaById(m.Id).Path = d.FileName;
            // relink siblings in the same folder too
            foreach (var other in P.Media.Where(x => x.Missing))
            {
                var c = Path.Combine(dir, Path.GetFileName(other.Path));
                if (File.Exists(c)) other.Path = c;
            }
            return true;
        });
        // refresh media that was offline
        foreach (var m2 in P.Media.Where(x => !x.Missing && !x.Rt.Ready)) _ = Prepare(m2);
        _project.Refresh();
    }

    public ContextMenu MediaMenu(List<MediaItem> items)
    {
        var cm = new ContextMenu();
        // Needs at least one item; actions on a single item use the first one, while insert,
        // overwrite and remove apply to all.
        var first = items[0];
        cm.Items.Add(UIx.Item("Open in Source Monitor", () => OpenInSource(first), "Enter"));
        cm.Items.Add(UIx.Item("Insert at Playhead", () => { foreach (var m in items) InsertAtPlayhead(m); }, ","));
        cm.Items.Add(UIx.Item("Overwrite at Playhead", () => { foreach (var m in items) InsertAtPlayhead(m, true); }, "."));
        cm.Items.Add(UIx.Item("New Sequence from Clip", () => NewSequenceFromClip(first), icon: "sequence"));
        cm.Items.Add(new Separator());
        cm.Items.Add(UIx.Item("Rename…", () => RenameBinItem(first), "F2"));
        // Relink is only offered when some item is missing, and it targets the first missing one.
        if (items.Any(x => x.Missing)) cm.Items.Add(UIx.Item("Relink Media…", () => Relink(items.First(x => x.Missing)), icon: "link"));
        // Explorer opens with the file selected; the path is quoted so spaces work, and any launch
        // failure is ignored.
        cm.Items.Add(UIx.Item("Reveal in Explorer", () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + first.Path + "\"") { UseShellExecute = true }); } catch { } }, icon: "folder"));
        // Sample rate shows in kHz (48000 gives "48 kHz") and size in MB over 1048576 bytes
        // (5242880 gives "5.0 MB"); rate and channels are left out when zero.
        cm.Items.Add(UIx.Item("Properties", () => SkyDialog.Alert(this, first.Name, first.Path + "\n\n" + first.Kind + "  ·  " + first.Info + "\nVideo: " + first.VideoCodec + 
        " " + first.ColorSpace + "\nAudio: " + first.AudioCodec + " " + (first.SampleRate > 0 ? (first.SampleRate / 1000.0).ToString() + " kHz" : "") + 
        " " + (first.AudioChannels > 0 ? (first.AudioChannels.ToString() + " ch") : "") + "\nSize: " + (first.FileSize / 1048576.0).ToString("0.0") + " MB"), icon: "info"));

        cm.Items.Add(new Separator());
        cm.Items.Add(UIx.Item("Remove from Project", () => RemoveMedia(items), "Delete", icon: "trash"));
        return cm;
    }
}
