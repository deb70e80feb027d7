/*
 * Builds the modal WPF dialogs for editing a sequence's name, frame size and frame rate, and a
 * clip's speed and duration, plus a shortcut reference and an About box. Each method fills a
 * StackPanel, sets it as a SkyDialog body, adds buttons whose callbacks check input and set
 * DialogResult, then blocks in ShowDialog. The two editing dialogs share one pattern: a local upd
 * flag marks text written by code, so linked handlers do not undo or echo each other. Results are
 * applied only after the confirm button passes validation: SequenceSettings changes the Sequence
 * in place, and SpeedDuration returns values through out parameters.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalreRio.Core;

namespace ZalreRio.UI;

public static class Dialogs
{
    // Size presets you can type or pick from.
    public static readonly (string Name, int W, int H)[] SizePresets = new[]
    {
        ("HD 1080p  ·  1920 × 1080", 1920, 1080),
        ("4K UHD  ·  3840 × 2160", 3840, 2160),
        ("DCI 4K  ·  4096 × 2160", 4096, 2160),
        ("8K UHD  ·  7680 × 4320", 7680, 4320),
        ("1440p  ·  2560 × 1440", 2560, 1440),
        ("HD 720p  ·  1280 × 720", 1280, 720),
        ("Vertical 1080 × 1920  (TikTok, Reels, Shorts)", 1080, 1920),
        ("Vertical 4K  ·  2160 × 3840", 2160, 3840),
        ("Square  ·  1080 × 1080", 1080, 1080),
        ("Portrait 4:5  ·  1080 × 1350", 1080, 1350),
        ("Cinema 2.39:1  ·  3840 × 1608", 3840, 1608),
    };

    /// <summary>
    /// Shorthand that forwards resource keys such as "Text3" or "Secondary" to UIx.R, limited to
    /// reference types.
    /// </summary>
    static T R<T>(string k) where T : class => UIx.R<T>(k);

    /// <summary>
    /// Muted label with a 10 px top gap, used as the heading above each field in the dialog stacks.
    /// </summary>
    static TextBlock Caption(string t) =>
        new TextBlock { Text = t, Foreground = R<Brush>("Text3"), FontSize = 11.5, Margin = new Thickness(0, 10, 0, 5) };

    /// <summary>
    /// Returns true only when Create or Apply passes validation; on Cancel or window close, s is
    /// left unchanged.
    /// </summary>
    public static bool SequenceSettings(Window owner, Sequence s, bool isNew)
    {
        var d = new SkyDialog(owner, isNew ? "New Sequence" : "Sequence Settings",
            "Frame size, frame rate and name. Any resolution up to 8K, any frame rate.");
        var p = new StackPanel { Width = 440 };

        p.Children.Add(Caption("Name"));
        var name = new TextBox { Text = s.Name };
        p.Children.Add(name);

        p.Children.Add(Caption("Preset"));
        // The list holds every preset name plus a final "Custom" entry whose index equals
        // SizePresets.Length, and that index is what the code below treats as custom.
        var preset = new ComboBox { ItemsSource = SizePresets.Select(x => x.Name).Append("Custom").ToList() };
        p.Children.Add(preset);

        var sizeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var w = new TextBox { Text = s.Width.ToString(), Width = 90 };
        var h = new TextBox { Text = s.Height.ToString(), Width = 90 };
        sizeRow.Children.Add(UIx.Label("Width", 12, "Text2"));
        sizeRow.Children.Add(new Border { Width = 8 }); sizeRow.Children.Add(w);
        sizeRow.Children.Add(new Border { Width = 16 });
        sizeRow.Children.Add(UIx.Label("Height", 12, "Text2"));
        sizeRow.Children.Add(new Border { Width = 8 }); sizeRow.Children.Add(h);
        p.Children.Add(sizeRow);

        // Matches on exact width and height: 1920×1080 selects index 0, while 1000×1000 gets -1
        // and so selects Custom.
        var idx = Array.FindIndex(SizePresets, sp => sp.W == s.Width && sp.H == s.Height);
        preset.SelectedIndex = idx >= 0 ? idx : SizePresets.Length;
        // True only while the preset handler writes the width and height boxes, so their
        // TextChanged handlers can tell a preset fill from typing.
        bool upd = false;
        preset.SelectionChanged += (_, _) =>
        {
            // Choosing Custom or clearing the selection leaves the typed size as it is; this also
            // stops the SelectionChanged that changed() raises from doing anything.
            if (preset.SelectedIndex < 0 || preset.SelectedIndex >= SizePresets.Length) return;
            upd = true;
            w.Text = SizePresets[preset.SelectedIndex].W.ToString();
            h.Text = SizePresets[preset.SelectedIndex].H.ToString();
            upd = false;
        };
        // Typing a size switches the combo to Custom; without the upd check, choosing a preset
        // would flip back to Custom as soon as it wrote w.Text.
        void changed()
        {
            if (!upd) preset.SelectedIndex = SizePresets.Length;
        }
        w.TextChanged += (_, _) => changed();
        h.TextChanged += (_, _) => changed();

        p.Children.Add(Caption("Frame rate"));
        // A separate list, so the sequence's own rate can be added without touching
        // FrameRate.Common.
        var rates = FrameRate.Common.ToList();
        var rate = new ComboBox { ItemsSource = rates.Select(r => r.ToString() + " fps").ToList() };
        var cur = s.Rate;
        // IndexOf gives -1 for an uncommon rate; Math.Max shows the first entry until the next
        // line appends and selects it.
        rate.SelectedIndex = Math.Max(0, rates.IndexOf(cur));
        // Rebuilding ItemsSource after the append keeps the labels aligned by index with rates,
        // which the Apply handler relies on.
        if (!rates.Contains(cur)) { rates.Add(cur); rate.ItemsSource = rates.Select(r => r.ToString() + " fps").ToList(); rate.SelectedIndex = rates.Count - 1; }
        p.Children.Add(rate);

        var note = new TextBlock { Foreground = R<Brush>("Text3"), FontSize = 11.5, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };
        // Thresholds are pixel counts: 8_294_400 is 3840×2160 and 2_073_600 is 1920×1080, and both
        // tests are strict. So 3840×2160 gets the 4K tip, 2560×1440 (3,686,400) also gets it, and
        // 1920×1080 gets none. Text that does not parse leaves the last note in place.
        void updNote()
        {
            if (int.TryParse(w.Text, out int iw) && int.TryParse(h.Text, out int ih))
                note.Text = iw * ih > 8_294_400 ? "8K-class sequence: preview runs at reduced resolution automatically; export renders every pixel."
                    : iw * ih > 2_073_600 ? "4K sequence: tip — set the Program monitor to 1/2 resolution for the smoothest playback."
                    : "";
        }
        w.TextChanged += (_, _) => updNote(); h.TextChanged += (_, _) => updNote();
        // Called once so the starting size already shows its note.
        updNote();
        p.Children.Add(note);

        d.Body = p;
        bool ok = false;
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        d.AddButton(isNew ? "Create" : "Apply", true, () =>
        {
            // Both sides must parse and lie in 16–8192 inclusive; otherwise an alert is shown and
            // the dialog stays open.
            if (!int.TryParse(w.Text, out int iw) || !int.TryParse(h.Text, out int ih) || iw < 16 || ih < 16 || iw > 8192 || ih > 8192)
            { SkyDialog.Alert(d, "Frame size", "Width and height must be between 16 and 8192 pixels."); return; }
            // A blank or whitespace name keeps the old name.
            s.Name = string.IsNullOrWhiteSpace(name.Text) ? s.Name : name.Text.Trim();
            // Clearing the lowest bit rounds odd sizes down to even: 1081 becomes 1080 and 17
            // becomes 16.
            s.Width = iw & ~1; s.Height = ih & ~1;
            // Math.Max guards against -1 when nothing is selected; the stored value is that
            // entry's FfRate.
            s.FrameRate = rates[Math.Max(0, rate.SelectedIndex)].FfRate;
            ok = true; d.DialogResult = true;
        });
        // Selecting the name on load lets typing replace it at once.
        d.Loaded += (_, _) => { name.Focus(); name.SelectAll(); };
        d.ShowDialog();
        return ok;
    }

    /// <summary>
    /// The out values start as the clip's speed and reverse with ripple on, and come back that way
    /// on cancel. Returns true only when OK is accepted, and the clip itself is never changed.
    /// </summary>
    public static bool SpeedDuration(Window owner, Clip c, FrameRate rate, out double speed, out bool reverse, out bool ripple)
    {
        speed = c.Speed; reverse = c.Reverse; ripple = true;
        var d = new SkyDialog(owner, "Clip Speed / Duration", "Change speed, play in reverse, or set an exact duration.");
        var p = new StackPanel { Width = 380 };
        p.Children.Add(Caption("Speed (%)"));
        // Speed is shown as a percentage in invariant culture, matching the invariant parsing
        // below; a speed of 1.5 shows as 150.
        var sb = new TextBox { Text = (c.Speed * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) };
        p.Children.Add(sb);
        p.Children.Add(Caption("Duration (hh:mm:ss:ff)"));
        var db = new TextBox { Text = Timecode.Format(c.Length, rate) };
        p.Children.Add(db);
        bool upd = false;
        // Source seconds stay fixed, so speed and duration are inverse: a 10 s clip at speed 1
        // gives srcLen 10, and typing 200 sets the duration to 5 s of frames.
        double srcLen = rate.FrameToSeconds(c.Length) * c.Speed; // source seconds covered
        sb.TextChanged += (_, _) =>
        {
            if (upd) return;
            if (double.TryParse(sb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
            { upd = true; db.Text = Timecode.Format(Math.Max(1, rate.SecondsToFrame(srcLen / (v / 100.0))), rate); upd = false; }
        };
        db.TextChanged += (_, _) =>
        {
            if (upd) return;
            // Inverse of the speed handler: with srcLen 10, a 20 s duration gives 50. Zero or
            // unparsable timecodes are ignored.
            if (Timecode.TryParse(db.Text, rate, out long l) && l > 0)
            { upd = true; sb.Text = (srcLen / rate.FrameToSeconds(l) * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); upd = false; }
        };
        var presets = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (int pv in new[] { 25, 50, 75, 100, 150, 200, 400, 1000 })
        {
            var b = new Button { Style = R<Style>("Secondary"), Content = pv + "%", Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 6, 6) };
            // Writing the speed box fires its handler, so preset buttons update the duration too.
            b.Click += (_, _) => sb.Text = pv.ToString();
            presets.Children.Add(b);
        }
        p.Children.Add(presets);
        var rev = new CheckBox { Content = "Reverse speed", IsChecked = c.Reverse, Margin = new Thickness(0, 8, 0, 0), Foreground = R<Brush>("Text2") };
        var rip = new CheckBox { Content = "Ripple edit, shifting trailing clips", IsChecked = true, Margin = new Thickness(0, 8, 0, 0), Foreground = R<Brush>("Text2") };
        p.Children.Add(rev); p.Children.Add(rip);

        d.Body = p;
        bool ok = false;
        // Lambdas cannot capture out parameters, so results go to locals and are copied out after
        // the dialog closes.
        double sOut = speed; bool rOut = reverse; bool ripOut = true;
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        d.AddButton("OK", true, () =>
        {
            // Only the speed text is checked, within 1–10000%; the duration reaches the result
            // only through the speed it wrote. The value is stored as a fraction, so 250 becomes
            // 2.5.
            if (!double.TryParse(sb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) || v < 1 || v > 10000)
            { SkyDialog.Alert(d, "Speed", "Speed must be between 1% and 10000%."); return; }
            sOut = v / 100.0; rOut = rev.IsChecked == true; ripOut = rip.IsChecked == true; ok = true; d.DialogResult = true;
        });
        d.ShowDialog();
        speed = sOut; reverse = rOut; ripple = ripOut;
        return ok;
    }

    // Shortcut reference.
    public static readonly (string Keys, string Action)[] Shortcuts = new[]
    {
        ("Space", "Play / stop"),
        ("J  K  L", "Shuttle reverse / stop / forward (tap again for faster)"),
        ("← →", "Step one frame (Shift: 5 frames)"),
        ("↑ ↓", "Previous / next edit point"),
        ("Home / End", "Go to start / end"),
        ("I / O", "Mark in / out"),
        ("X", "Mark clip under playhead"),
        ("Ctrl+Shift+X", "Clear in / out"),
        ("Shift+I / Shift+O", "Go to in / out"),
        ("M", "Add marker"),
        ("Shift+M / Ctrl+Shift+M", "Next / previous marker"),
        ("V", "Selection tool"),
        ("A", "Track select forward tool"),
        ("B", "Ripple edit tool"),
        ("N", "Rolling edit tool"),
        ("R", "Rate stretch tool"),
        ("C", "Razor tool"),
        ("Y", "Slip tool"),
        ("U", "Slide tool"),
        ("H", "Hand tool"),
        ("Z", "Zoom tool"),
        ("T", "Type tool"),
        ("Ctrl+K", "Add edit at playhead (targeted / selected)"),
        ("Ctrl+Shift+K", "Add edit to all tracks"),
        ("Q / W", "Ripple trim previous / next edit to playhead"),
        ("Delete", "Lift (leave gap)"),
        ("Shift+Delete", "Ripple delete"),
        ("; / '", "Lift / extract in–out"),
        (", / .", "Insert / overwrite from Source monitor"),
        ("Ctrl+C / X / V", "Copy / cut / paste at playhead"),
        ("Ctrl+Shift+V", "Paste insert"),
        ("Alt+drag", "Duplicate clip"),
        ("Ctrl+drag", "Insert-drag (ripples)"),
        ("Alt+click", "Select one side of a linked clip"),
        ("Alt+← / →", "Nudge selected clips one frame"),
        ("Shift+E", "Enable / disable clip"),
        ("Ctrl+L", "Link / unlink"),
        ("Ctrl+R", "Speed / duration"),
        ("Ctrl+D", "Apply default video transition"),
        ("Ctrl+Shift+D", "Apply default audio transition"),
        ("Shift+F", "Freeze frame (frame hold)"),
        ("F", "Match frame (open source)"),
        ("S", "Snapping on / off"),
        ("= / -", "Zoom timeline in / out"),
        ("\\", "Zoom to fit"),
        ("Ctrl+Z / Ctrl+Shift+Z", "Undo / redo"),
        ("Ctrl+N / O / S", "New / open / save project"),
        ("Ctrl+I", "Import"),
        ("Ctrl+M", "Export media"),
        ("Ctrl+Shift+E", "Export frame (PNG)"),
        ("`", "Maximize Program monitor"),
        ("Ctrl+A / Ctrl+Shift+A", "Select all / deselect"),
    };

    /// <summary>
    /// Shortcuts fill a two-column UniformGrid left to right, row by row, each showing a key pill
    /// beside its action; the scroll viewer limits the height to 560.
    /// </summary>
    public static void ShowShortcuts(Window owner)
    {
        var d = new SkyDialog(owner, "Keyboard Shortcuts", "Premiere Pro–style keys. Hover tools and buttons for their shortcut.");
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Width = 820 };
        foreach (var (keys, desc) in Shortcuts)
        {
            var cell = new DockPanel { Margin = new Thickness(0, 3, 16, 3) };
            // WPF takes the first installed font in the fallback list; the description trims with
            // an ellipsis so long text does not widen the column.
            var pill = new Border { Background = R<Brush>("Bg3"), CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 2, 7, 2), MinWidth = 120, Child = new TextBlock { Text = keys, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11.5, Foreground = R<Brush>("Text") } };
            cell.Children.Add(pill);
            cell.Children.Add(new TextBlock { Text = desc, Foreground = R<Brush>("Text2"), FontSize = 12, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            grid.Children.Add(cell);
        }
        d.Body = new ScrollViewer { Content = grid, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        d.AddButton("Close", true, () => d.DialogResult = true);
        d.ShowDialog();
    }

    public static void About(Window owner)
    {
        // Shows the assembly version to three parts, or "1.0.0" when the assembly has no version.
        var d = new SkyDialog(owner, "ZalreRio", "Version " + (typeof(Dialogs).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"));
        var body = new StackPanel { Width = 420 };
        body.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
            Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12)
        });
        // Hardware.Summary is queried each time the dialog opens.
        body.Children.Add(new TextBlock
        {
            Text = "A fast, clean, multi-track video editor.\n\n"
                + "GPU encoding: " + ZalreRio.Media.Hardware.Summary() + "\n"
                + "FFmpeg is used for decoding and encoding (see vendor\\FFmpeg-LICENSE.txt).",
            Foreground = R<Brush>("Text2"), TextWrapping = TextWrapping.Wrap, FontSize = 12.5, LineHeight = 19
        });
        d.Body = body;
        d.AddButton("OK", true, () => d.DialogResult = true);
        d.ShowDialog();
    }
}
