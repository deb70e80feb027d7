/*
 * Builds an export form whose controls are read back into one shared ExportSettings object (_e) by
 * Update, which also shows the duration, estimated size and warnings for the current choices.
 * Picking a preset drives the format, size, quality and GPU controls, and a format change rewrites
 * the output file's extension. Start copies the range and path into _e, asks before replacing an
 * existing file, then swaps the settings page for the progress page and awaits Exporter.Run.
 * Progress reports update the bar, the stats line and a live preview bitmap on the UI thread.
 * While a run is active, both the Cancel button and closing the window cancel the token instead of
 * closing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalreRio.Core;
using ZalreRio.Render;

namespace ZalreRio.UI
{
    /// <summary>
    /// Export — an output-settings page plus a progress page: percentage, frames,
    /// fps, elapsed/remaining and a live preview of the frame currently being rendered.
    /// </summary>
    public sealed class ExportDialog : SkyDialog
    {
        private readonly Project _p;
        private readonly Sequence _s;
        /// <summary>
        /// Every handler writes into this one settings object and Start hands it to Exporter.Run,
        /// so Update re-reads every field into it before an estimate or a run.
        /// </summary>
        private readonly ExportSettings _e;

        /// <summary>
        /// _preset starts with nothing selected, so ApplyPreset runs only once the user picks a
        /// preset.
        /// </summary>
        private readonly ComboBox _preset, _format, _size, _range;
        private readonly TextBox _path, _w, _h, _bitrate;
        private readonly Slider _quality;
        private readonly CheckBox _gpu;
        private readonly TextBlock _estimate;
        private readonly StackPanel _settings;

        /// <summary>Delivery presets.</summary>
        private static readonly (string Label, string Format, int W, int H, int Quality, bool Gpu)[] Presets =
        {
            ("Match Sequence  ·  H.264 high quality", "H264", 0, 0, 80, true),
            ("YouTube 1080p  ·  H.264", "H264", 1920, 1080, 80, true),
            ("YouTube 4K  ·  HEVC (H.265)", "HEVC", 3840, 2160, 82, true),
            ("TikTok / Reels / Shorts  ·  1080 × 1920", "H264", 1080, 1920, 80, true),
            ("Instagram square  ·  1080 × 1080", "H264", 1080, 1080, 78, true),
            ("8K master  ·  HEVC", "HEVC", 7680, 4320, 85, true),
            ("Small file  ·  AV1 (RTX 40 / Arc)", "AV1", 0, 0, 70, true),
            ("Editing master  ·  ProRes 422 HQ (.mov)", "ProRes", 0, 0, 95, false),
            ("Audio only  ·  MP3 320 kbps", "MP3", 0, 0, 80, false),
            ("Audio only  ·  WAV", "WAV", 0, 0, 80, false),
            ("Audio only  ·  AAC (.m4a)", "AAC", 0, 0, 80, false),
        };
        /// <summary>
        /// Presets look up their Format here by string in ApplyPreset, so each preset's Format must
        /// match one of these keys.
        /// </summary>
        private static readonly (string Label, string Format)[] Formats =
        {
            ("H.264 (.mp4) — plays everywhere", "H264"),
            ("HEVC / H.265 (.mp4) — half the size, 8K", "HEVC"),
            ("AV1 (.mp4) — smallest", "AV1"),
            ("ProRes 422 (.mov) — editing master", "ProRes"),
            ("MP3 audio", "MP3"),
            ("WAV audio", "WAV"),
            ("AAC audio (.m4a)", "AAC"),
        };

        // progress page
        private readonly StackPanel _progressView;
        private readonly System.Windows.Controls.ProgressBar _bar;
        private readonly TextBlock _stage, _stats;
        private readonly System.Windows.Controls.Image _preview;
        /// <summary>
        /// A new token source is made for each run; _running tells Cancel and Closing whether to
        /// cancel the run or close the dialog.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;
        private bool _running;
        private System.Windows.Controls.Button _exportBtn, _cancelBtn;

        /// <summary>Output path of a completed export.</summary>
        public string Result;

        public ExportDialog(Window owner, Project p, Sequence s, string? projectPath) : base(owner, "Export")
        {
            _p = p;
            _s = s;

            _e = ExportPlan.Shape(_s, new ExportSettings());
            _e.Path = PickOutputName(projectPath, s.Name + _e.Extension);
            SetTitle("Export");
            FooterText = "SkyEditing Master";
            _exportBtn = AddButton("Export", true, Start);
            // While exporting, this only signals cancellation; the dialog closes later, when Start
            // catches OperationCanceledException and sets DialogResult.
            _cancelBtn = AddButton("Cancel", false, () =>
            {
                if (_running) _cts?.Cancel();
                else DialogResult = false;
            });
            // While a run is active, closing the window is refused and the run is cancelled
            // instead; once Start clears _running, the close is allowed.
            Closing += (_, e) =>
            {
                if (_running) { e.Cancel = true; _cts?.Cancel(); }
            };

            _preset = Combo(Presets, v => v.Label);
            _format = Combo(Formats, f => f.Label);
            // Falls back to the first entry (H.264) when _e.Format is not in the list, because
            // FindIndex returns -1.
            _format.SelectedIndex = Math.Max(0, Array.FindIndex(Formats, f => f.Format == _e.Format));
            // A "Match sequence" entry is put first, so combo index i corresponds to SizePresets[i
            // - 1].
            _size = Combo(Dialogs.SizePresets.Prepend((Name: "Match sequence", W: 0, H: 0)).ToArray(), x => x.Name);
            _size.SelectedIndex = 0;
            // SelectedIndex is set above before this handler is attached, so it never fires while
            // _w and _h are still null.
            _size.SelectionChanged += (_, _) =>
            {
                int i = _size.SelectedIndex;
                // Writing _w and _h also fires their TextChanged handlers, so Update runs again
                // for each field.
                if (i == 0) { _w.Text = s.Width.ToString(); _h.Text = s.Height.ToString(); }
                else if (i > 0 && i <= Dialogs.SizePresets.Length) { _w.Text = Dialogs.SizePresets[i - 1].W.ToString(); _h.Text = Dialogs.SizePresets[i - 1].H.ToString(); }
                Update();
            };
            _range = Combo(new[] { "Whole sequence", "In → Out range" });
            // The In → Out range is chosen by default only when both points are set.
            _range.SelectedIndex = s.InPoint is not null && s.OutPoint is not null ? 1 : 0;
            _path = new TextBox { Text = _e.Path, VerticalAlignment = VerticalAlignment.Center };
            // The default five-character limit is enough for any size up to 8192.
            _w = N(_e.Width); _h = N(_e.Height);
            _w.TextChanged += (_, _) => Update();
            _h.TextChanged += (_, _) => Update();

            _quality = new Slider { Minimum = 1, Maximum = 100, Value = _e.Quality, TickFrequency = 25, Width = 230, VerticalAlignment = VerticalAlignment.Center };
            var qlabel = new TextBlock { Foreground = UIx.R<Brush>("Text"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            // Thresholds go from the top down, so a value of 80 shows "High" and 49 shows "Small
            // file".
            void QualityLabel() => qlabel.Text = _quality.Value >= 90 ? "Maximum" : _quality.Value >= 75 ? "High" : _quality.Value >= 50 ? "Medium" : "Small file";
            _quality.ValueChanged += (_, _) =>
            {
                QualityLabel();
                Update();
            };
            QualityLabel();
            // Seven characters with one decimal place, shown in invariant culture so Update's
            // invariant parse reads it back.
            _bitrate = N(_e.BitrateMbps, 7, "F1");
            _bitrate.TextChanged += (_, _) => Update();
            _gpu = new CheckBox { VerticalAlignment = VerticalAlignment.Center, IsChecked = _e.UseGpu };
            _gpu.Click += (_, _) => Update();

            var browse = new Button { Content = new Ico("folder", 16), Style = (Style)Application.Current.Resources["IconBtn"], ToolTip = "Choose output file" };
            browse.Click += (_, _) =>
            {
                // The file filter is built from the current format, and SafeDir returns an empty
                // folder when the current one is missing.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = System.IO.Path.GetFileName(_path.Text),
                    InitialDirectory = SafeDir(_path.Text),
                    DefaultExt = _e.Extension,
                    Filter = $"{_e.Format} (*{_e.Extension})|*{_e.Extension}|All files|*.*",
                };
                if (dlg.ShowDialog(this) == true) _path.Text = dlg.FileName;
            };

            // ApplyPreset sets _format.SelectedIndex, which can fire the format handler below as
            // well.
            _preset.SelectionChanged += (_, _) => ApplyPreset();
            _format.SelectionChanged += (_, _) => { FixExtension(); Update(); };
            _range.SelectionChanged += (_, _) => Update();

            // _estimate is created after all the field handlers are attached; Update's null check
            // relies on this for any handler that fires earlier.
            _estimate = new TextBlock { Foreground = UIx.R<Brush>("Text3"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 4) };

            _settings = new StackPanel { Margin = new Thickness(0, 14, 0, 0), Width = 560 };
            _settings.Children.Add(Caption("Preset"));
            _settings.Children.Add(_preset);
            _settings.Children.Add(Caption("Format"));
            _settings.Children.Add(_format);
            _settings.Children.Add(Caption("File"));
            DockPanel.SetDock(browse, Dock.Right);
            _settings.Children.Add(new DockPanel
            {
                Children =
                {
                    browse,
                    _path,
                },
            });
            var wh = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 10, 0, 4) };
            DockPanel.SetDock(_size, Dock.Left);
            wh.Children.Add(_size);
            DockPanel.SetDock(_w, Dock.Left); _w.Width = 110;
            wh.Children.Add(_w);
            wh.Children.Add(new TextBlock { Text = " × ", Foreground = UIx.R<Brush>("Text3"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(_h, Dock.Left); _h.Width = 110;
            wh.Children.Add(_h);
            _settings.Children.Add(Caption("Size (width × height)"));
            _settings.Children.Add(wh);
            _settings.Children.Add(Caption("Range"));
            _settings.Children.Add(_range);
            _settings.Children.Add(Caption("Quality"));
            var q = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(_quality, Dock.Left);
            q.Children.Add(_quality);
            q.Children.Add(qlabel);
            _settings.Children.Add(q);
            _settings.Children.Add(Caption("Video bitrate (Mb/s)  —  sets the file size"));
            _settings.Children.Add(_bitrate);
            _settings.Children.Add(Caption(" "));
            var gpuRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            gpuRow.Children.Add(_gpu);
            gpuRow.Children.Add(new TextBlock { Text = "   Use VAAPI hardware encoding (Intel / AMD / ARM)", Foreground = UIx.R<Brush>("Text2"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 480 });
            _settings.Children.Add(gpuRow);
            _settings.Children.Add(_estimate);

            // ---- Progress page ----------------------------------------------------------
            _bar = new System.Windows.Controls.ProgressBar { Minimum = 0, Maximum = 1, Height = 8, Margin = new Thickness(0, 8, 0, 6), Foreground = UIx.R<Brush>("Accent") };
            _stage = new TextBlock { Foreground = UIx.R<Brush>("Text2"), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
            _stats = new TextBlock { Foreground = UIx.R<Brush>("Text3"), FontSize = 12, FontFamily = new FontFamily("JetBrains Mono"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            _preview = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 12, 0, 0), MaxWidth = 420, MaxHeight = 236 };
            // Hidden until Start swaps it in for _settings; both pages sit in the same holder.
            _progressView = new StackPanel { Visibility = Visibility.Collapsed, Width = 560, Margin = new Thickness(0, 6, 0, 0) };
            _progressView.Children.Add(_bar);
            _progressView.Children.Add(_stage);
            _progressView.Children.Add(_stats);
            _progressView.Children.Add(_preview);

            var holder = new StackPanel();
            holder.Children.Add(_settings);
            holder.Children.Add(_progressView);
            Hero("export", "Output settings", s.Summary, holder);
            // First run fills the estimate line once every control exists.
            Update();
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with an underscore, so "A/B.mp4"
        /// becomes "A_B.mp4"; it is applied to the file name only, never to the folder.
        /// </summary>
        private static string MakeSafe(string n)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n;
        }

        /// <summary>The default output file: the name made safe, in the project's folder, or in Videos for an unsaved project.</summary>
        private static string PickOutputName(string? projectPath, string fileName)
        {
            // A project path with no folder part gives a null or empty directory, which falls back
            // to the user's Videos folder.
            string? dir = projectPath != null ? Path.GetDirectoryName(projectPath) : null;
            return Path.Combine(string.IsNullOrEmpty(dir) ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) : dir, MakeSafe(fileName));
        }

        /// <summary>A numeric field showing <paramref name="value"/> as invariant-culture text.</summary>
        private static TextBox N(double value, int maxLength = 5, string format = "0")
            => new TextBox { Text = value.ToString(format, System.Globalization.CultureInfo.InvariantCulture), MaxLength = maxLength, VerticalAlignment = VerticalAlignment.Center };

        /// <summary>A drop-down listing label(item) for each item (the item's text without one), nothing selected.</summary>
        private static ComboBox Combo<T>(T[] items, Func<T, string>? label = null)
            => new ComboBox { ItemsSource = items.Select(x => label != null ? label(x) : x?.ToString() ?? "").ToList() };

        /// <summary>
        /// GetDirectoryName can throw on a malformed path; any failure, or a folder that doesn't
        /// exist, gives "" so the save dialog uses its own default folder.
        /// </summary>
        private static string SafeDir(string p)
        {
            try { string d = Path.GetDirectoryName(p); return Directory.Exists(d) ? d : ""; } catch { return ""; }
        }

        // ---------------- settings logic ----------------
        private void ApplyPreset()
        {
            // Math.Max guards against index -1 if this fires with nothing selected.
            var pr = Presets[Math.Max(0, _preset.SelectedIndex)];
            _format.SelectedIndex = Array.FindIndex(Formats, f => f.Format == pr.Format);
            // A width of 0 means the preset keeps the sequence size, which is size combo entry 0.
            if (pr.W == 0) _size.SelectedIndex = 0;
            else
            {
                int i = Array.FindIndex(Dialogs.SizePresets, x => x.W == pr.W && x.H == pr.H);
                // Adds 1 for the prepended "Match sequence" entry; a preset size missing from
                // SizePresets falls back to matching the sequence.
                _size.SelectedIndex = i >= 0 ? i + 1 : 0;
            }
            _quality.Value = pr.Quality;
            // GPU is ticked when the preset asks for it or the format is a video codec, so the
            // ProRes and audio presets leave it unticked.
            _gpu.IsChecked = pr.Gpu || pr.Format is "H264" or "HEVC" or "AV1";
            // Called directly because setting the same format index again raises no
            // SelectionChanged, and the extension and estimate still need refreshing.
            FixExtension();
            Update();
        }

        private void FixExtension()
        {
            // Format is written before the path is rewritten with _e.Extension; a path that
            // ChangeExtension rejects is left unchanged.
            _e.Format = Formats[Math.Max(0, _format.SelectedIndex)].Format;
            try { _path.Text = Path.ChangeExtension(_path.Text, _e.Extension); } catch { }
        }

        /// <summary>
        /// Bounds are in frames; a missing In point means frame 0 and a missing Out point means the
        /// sequence's Duration.
        /// </summary>
        private (long From, long To) Range()
            => _range.SelectedIndex == 1
                ? (_s.InPoint ?? 0, _s.OutPoint ?? _s.Duration)
                : (0, _s.Duration);

        /// <summary>Recompute the estimate. Safe to call from the field handlers
        /// while the window is still being built.</summary>
        private void Update()
        {
            // Handlers can fire during construction before _estimate or _w exist, so Update does
            // nothing until then.
            if (_estimate is null || _w is null) return;
            _e.Format = Formats[Math.Max(0, _format.SelectedIndex)].Format;
            // A failed TryParse stores 0, which the clamp below turns into 16.
            int.TryParse(_w.Text, out _e.Width);
            int.TryParse(_h.Text, out _e.Height);
            // Clamps to 16–8192, then clears the low bit to keep the value even, so 1081 becomes
            // 1080 and "abc" becomes 16; the text boxes themselves are not rewritten.
            _e.Width = Math.Clamp(_e.Width, 16, 8192) & ~1;
            _e.Height = Math.Clamp(_e.Height, 16, 8192) & ~1;
            _e.Quality = (int)_quality.Value;
            // An unparsable bitrate leaves 0 in BitrateMbps.
            double.TryParse(_bitrate.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _e.BitrateMbps);
            _e.UseGpu = _gpu.IsChecked == true;

            var (a, b) = Range();
            // An inverted range is treated as zero length instead of a negative duration.
            double dur = _s.Rate.FrameToSeconds(Math.Max(0, b - a));
            long est = _e.Estimate(dur);
            bool audio = _e.AudioOnly;
            // The warning applies only to video H.264 output with either side above 4096, for
            // example 7680×4320.
            string note = !audio && _e.Format == "H264" && (_e.Width > 4096 || _e.Height > 4096)
                ? "\nH.264 GPU encoders stop at 4096 px — this will encode on the CPU. Pick HEVC for fast 8K." : "";
            // For example, 1080×1920 output on a 1920×1080 sequence compares 0.5625 with 1.778, so
            // the letterbox note is added.
            double inAspect = (double)_e.Width / _e.Height, seqAspect = (double)_s.Width / _s.Height;
            if (Math.Abs(inAspect - seqAspect) > 0.01 && !audio) note += "\nAspect ratio differs from the sequence — the picture is letterboxed to fit.";
            _estimate.Text = $"Duration {Timecode.Format(b - a, _s.Rate)}  ·  estimated size {Human(est)}{(audio ? "" : $"  ·  {_e.Width}×{_e.Height}")}{note}";
            // When any note is present, the line switches to the brighter Text2 brush so the
            // warning stands out.
            _estimate.Foreground = UIx.R<Brush>(note.Length > 0 ? "Text2" : "Text3");
        }

        /// <summary>
        /// Sizes up to 1 GiB show in MB with one decimal (52428800 gives "50 MB"); larger sizes
        /// show in GB with two decimals (2147483648 gives "2.00 GB").
        /// </summary>
        private static string Human(long b) =>
            b <= 1024L * 1024 * 1024 ? $"{b / 1048576.0:0.#} MB" : $"{b / 1073741824.0:0.00} GB";

        // ---------------- export run ----------------
        private async void Start()
        {
            // Blocks a second run while one is already active.
            if (_running) return;
            // Refreshes _e from the fields so the run uses the latest values.
            Update();
            (long from, long to) = Range();
            // An empty or inverted range stops here, before any page switch.
            if (to <= from) { SkyDialog.Alert(this, "Nothing to export", "The sequence is empty — add clips to the timeline first."); return; }
            _e.From = from;
            _e.To = to;
            _e.Path = _path.Text.Trim();
            // A path typed without an extension gets the current format's extension.
            if (string.IsNullOrEmpty(Path.GetExtension(_e.Path))) _e.Path += _e.Extension;

            if (File.Exists(_e.Path) && !SkyDialog.Confirm(this, "Replace file?", $"“{Path.GetFileName(_e.Path)}” already exists. Replace it?", "Replace", "Cancel")) return;

            // From here the dialog is in the running state: Cancel and Closing now cancel the
            // token until one of the catch blocks or completion clears _running.
            _running = true;
            _settings.Visibility = Visibility.Collapsed;
            _progressView.Visibility = Visibility.Visible;
            _exportBtn.Visibility = Visibility.Collapsed;
            _cancelBtn.Content = "Cancel export";
            _cts = new System.Threading.CancellationTokenSource();
            // Reused across reports and recreated only when the preview size changes.
            System.Windows.Media.Imaging.WriteableBitmap live = null;
            // Progress<T> created on the UI thread posts each report back to that thread, so the
            // controls can be updated directly here.
            var prog = new Progress<ExportProgress>(pr =>
            {
                // Fraction from 0 to 1 to match the bar's Maximum; a Total of 0 gives 0 instead of
                // dividing by zero.
                double f = pr.Total > 0 ? pr.Done / (double)pr.Total : 0;
                _bar.Value = f;
                // A rendering stage with work done shows a percentage instead, so 450 of 1800
                // frames gives "Rendering  25%".
                _stage.Text = pr.Done > 0 && pr.Stage.StartsWith("Rendering") ? $"Rendering  {f:P0}" : pr.Stage;
                _stats.Text = $"{pr.Done} / {pr.Total} frames   ·   {pr.Fps:0.0} fps   ·   elapsed {pr.Elapsed:mm\\:ss}   ·   remaining {pr.Remaining:mm\\:ss}   ·   {pr.Encoder}";
                var buf = pr.Preview;
                if (buf != null && pr.PreviewW > 0 && buf.Length >= pr.PreviewW * pr.PreviewH)
                {
                    if (live is null || live.PixelWidth != pr.PreviewW || live.PixelHeight != pr.PreviewH)
                    {
                        live = new System.Windows.Media.Imaging.WriteableBitmap(pr.PreviewW, pr.PreviewH, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
                        _preview.Source = live;
                    }
                    // Bgr32 uses four bytes per pixel, so a row stride is PreviewW * 4.
                    live.WritePixels(new Int32Rect(0, 0, pr.PreviewW, pr.PreviewH), buf, pr.PreviewW * 4, 0);
                }
            });
            // Times the whole run for the completion message.
            var sw = Stopwatch.StartNew();
            try
            {
                await Exporter.Run(_p, _s, _e, prog, _cts.Token);
                // Cleared first so the Close button and window closing behave normally from here
                // on.
                _running = false;
                Result = _e.Path;
                _bar.Value = 1;
                // The size comes from the file on disk, or 0 if no file is there.
                long bytes = File.Exists(_e.Path) ? new FileInfo(_e.Path).Length : 0;
                _stage.Text = $"Export complete  ·  {Human(bytes)}  ·  {sw.Elapsed:mm\\:ss}";
                _cancelBtn.Content = "Close";
                // explorer's /select switch opens the folder with the file highlighted.
                AddButton("Show in folder", false, () => Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_e.Path}\"") { UseShellExecute = true }));
                // Opens the file with its associated application; a failure to launch is ignored.
                AddButton("Play", true, () => { try { Process.Start(new ProcessStartInfo(_e.Path) { UseShellExecute = true }); } catch { } });
            }
            catch (OperationCanceledException)
            {
                // _running must be cleared before setting DialogResult, otherwise the Closing
                // handler would cancel the close.
                _running = false;
                DialogResult = false;
            }
            catch (Exception ex)
            {
                // The error is logged and its message shown on the progress page; the button
                // becomes Close, which now closes since _running is false.
                _running = false;
                App.Log(ex);
                _stage.Text = "Export failed";
                _stats.Text = ex.Message;
                _cancelBtn.Content = "Close";
            }
        }

        /// <summary>
        /// Section label style shared by the settings page; internal so other dialogs can reuse it.
        /// </summary>
        internal static TextBlock Caption(string t) => new TextBlock { Text = t, Foreground = UIx.R<Brush>("Text3"), FontSize = 11.5, Margin = new Thickness(0, 10, 0, 5) };
    }
}
