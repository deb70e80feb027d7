/*
 * Builds and keeps current a side panel that shows and edits the selected clip's transform, crop,
 * motion blur, title text and audio values. Rebuild clears the panel and recreates only the
 * sections that suit the clip's kind. Each control it creates registers a closure in _refresh, and
 * RefreshValues replays those closures to pull values at the playhead without recreating any
 * control. No closure holds the clip itself: each one finds it again by _clipId through C and
 * resolves the frame with LocalOf. An edit runs either as one named W.Do call, or as
 * BeginPropEdit, then any number of PropLive calls, then EndPropEdit, opened before and closed
 * after the live changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalreRio.Core;
using Brushes = System.Windows.Media.Brushes;

namespace ZalreRio.UI;

// The panel on the right of the workspace: one section per thing about the clip, each value
// with a keyframe diamond.
public sealed class PropertiesPanel : DockPanel
{
    /// <summary>
    /// Section keys whose bodies are folded. The set is static, so it is shared by every panel
    /// instance and outlives Rebuild: a section folded on one clip stays folded for the next clip
    /// that shows it.
    /// </summary>
    static readonly HashSet<string> Collapsed = new();
    readonly MainWindow W;
    readonly StackPanel _body;
    readonly DockPanel _header;
    readonly Border _footer;
    /// <summary>
    /// Value-pulling closures added by the section builders during Rebuild. They are cleared at the
    /// start of each Rebuild, so they only ever point at the controls currently on screen.
    /// </summary>
    readonly List<Action> _refresh = new();
    /// <summary>
    /// The id of the clip shown, or null when nothing is selected. The panel looks the clip up
    /// again by this id on every use instead of keeping the object.
    /// </summary>
    string _clipId;

    const double LabelW = 104, ValueW = 78;

    public PropertiesPanel(MainWindow w)
    {
        W = w;
        _body = new StackPanel { Margin = new Thickness(12, 4, 12, 12) };
        _header = new DockPanel { Margin = new Thickness(14, 12, 10, 8) };
        // The footer is docked before the scroll viewer is added, so the scroll viewer, as the
        // DockPanel's last child, takes whatever height is left between header and footer.
        _footer = new Border { Padding = new Thickness(12, 8, 12, 10), BorderBrush = UIx.R<Brush>("Line"), BorderThickness = new Thickness(0, 1, 0, 0) };
        DockPanel.SetDock(_header, Dock.Top);
        Children.Add(_header);
        DockPanel.SetDock(_footer, Dock.Bottom);
        Children.Add(_footer);
        Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Builds the first view at once, from whatever W.PrimarySelected holds at construction.
        Rebuild();
    }

    /// <summary>
    /// Resolves the clip fresh on each access, so a clip removed from the sequence shows up here as
    /// null. RefreshValues relies on that to rebuild.
    /// </summary>
    Clip C => _clipId == null ? null : W.Seq?.Find(_clipId);
    // The property value at the playhead, in the clip's own time.
    long LocalOf(Clip c) => c == null ? 0 : Math.Clamp(W.Playhead - c.Start, 0, Math.Max(0, c.Length - 1));
    long Local => LocalOf(C);

    // Volume/mute edit the clip's audio and whatever it is wired to: trim a video clip and its
    // sound follows, so they ride along. A bare audio clip answers on its own.
    List<Clip> AudioTargets()
    {
        var c = C;
        // The list is built again on each call, so every handler that uses it sees the current
        // links rather than those present at Rebuild.
        return c == null ? new() : W.Seq.Linked(c).Where(x => x.Kind == ClipKind.Audio).ToList();
    }

    public void Rebuild()
    {
        // Clears the old refresh closures first so that none of them keeps writing into controls
        // that are about to be discarded.
        _refresh.Clear();
        _body.Children.Clear();
        _header.Children.Clear();
        var c = W.PrimarySelected;
        // The id is stored before the sections are built because every builder and closure reads
        // the clip back through C.
        _clipId = c?.Id;
        if (c == null)
        {
            _header.Children.Add(new TextBlock { Text = "Properties", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = UIx.R<Brush>("Text") });
            _body.Children.Add(new TextBlock { Text = "Select a clip to see and change its position, scale, crop, motion blur, volume and speed.", Foreground = UIx.R<Brush>("Text3"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0) });
            _footer.Visibility = Visibility.Collapsed;
            return;
        }
        // The media item may be null, for example for titles or mattes; BuildTransform and the
        // name fallback both allow for that.
        var m = W.P.MediaById(c.MediaId);
        // Header: what is selected (icon + name).
        var glyph = c.Kind == ClipKind.Audio ? "music" : c.Kind == ClipKind.Title ? "title" : c.Kind == ClipKind.Image ? "image"
                  : c.Kind == ClipKind.Color ? "colormatte" : c.Kind == ClipKind.Adjustment ? "adjustment" : "film";
        // The options button goes in first so the DockPanel docks it right before the caption
        // takes the rest of the row.
        var more = new Button { Style = UIx.R<Style>("IconBtn"), Content = new Ico("more", 16), Width = 28, Height = 28, ToolTip = "More" };
        more.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // One named step resets transform, crop and blur together. It returns false when the
            // clip has gone, so W.Do gets nothing to record.
            menu.Items.Add(UIx.Item("Reset all properties", () => W.Do("Reset Properties", () =>
            {
                if (C is not Clip x) return false;
                ResetTransform(x); ResetCrop(x); ResetBlur(x);
                return true;
            }), icon: "reset"));
            menu.Items.Add(UIx.Item("Open in Effect Controls", () => W.ShowEffectControls(), icon: "sliders"));
            menu.IsOpen = true;
        };
        DockPanel.SetDock(more, Dock.Right);
        _header.Children.Add(more);

        var head = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(new Ico(glyph, 16) { Foreground = UIx.R<Brush>("Accent"), Margin = new Thickness(0, 0, 8, 0) });
        // A multi-line title shows on one line by turning each newline into a space. An empty
        // title text falls back to "Title". Other kinds use the media name, or the clip's own name
        // when no media item is found.
        var name = c.Kind == ClipKind.Title ? (c.Title?.Text ?? "Title").Replace('\n', ' ')
                 : c.Kind == ClipKind.Color ? "Color Matte" : c.Kind == ClipKind.Adjustment ? "Adjustment Layer" : m?.Name ?? c.Name;
        head.Children.Add(new TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = UIx.R<Brush>("Text"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260 });
        _header.Children.Add(head);

        // ---- Video transform (a title or graphic is laid out on the frame too) ----
        if (c.IsVisual && c.Kind != ClipKind.Adjustment) BuildTransform(c, m);
        // ---- Crop (frame sources) ----
        if (c.Kind is ClipKind.Video or ClipKind.Image or ClipKind.Title) BuildCrop();
        // ---- Motion blur ----
        if (c.IsVisual && c.Kind != ClipKind.Adjustment) BuildMotionBlur(c, m);
        // ---- Title (rebuilds the picture in place) ----
        if (c.Kind == ClipKind.Title) BuildText(c);
        // ---- Audio (its own, or a video clip's linked audio track) ----
        if (AudioTargets().Count > 0) BuildAudio();

        // ---- Footer ----
        _footer.Visibility = c.HasSource ? Visibility.Visible : Visibility.Collapsed;
        var footStack = new StackPanel { Orientation = Orientation.Horizontal };
        var speedBtn = new Button { Style = UIx.R<Style>("Secondary"), Padding = new Thickness(10, 5, 12, 5) };
        var speedText = new StackPanel { Orientation = Orientation.Horizontal };
        speedText.Children.Add(new Ico("speed", 15) { Margin = new Thickness(0, 0, 7, 0) });
        speedText.Children.Add(new TextBlock { Text = "Adjust speed…" });
        speedBtn.Content = speedText;
        speedBtn.Click += (_, _) => W.SpeedDialog();
        footStack.Children.Add(speedBtn);
        var speedInfo = new TextBlock { Foreground = UIx.R<Brush>("Text3"), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        footStack.Children.Add(speedInfo);
        _footer.Child = footStack;
        // Example: Speed 1.5 with Reverse set reads "Reverse  ·  150%  ·  " followed by the clip
        // length formatted at the sequence rate. A Speed of 0.333 shows as 33.3%.
        _refresh.Add(() =>
        {
            var x = C;
            if (x != null) speedInfo.Text = $"{(x.Reverse ? "Reverse  ·  " : "")}{x.Speed * 100:0.#}%  ·  {Timecode.Format(x.Length, W.Seq.Rate)}";
        });
        // The rows are created empty. This first pass of every refresh closure fills them with the
        // values at the current playhead.
        RefreshValues();
    }

    // The playhead is moving; patch the numbers and the diamonds without rebuilding the rows.
    // If the clip is gone, rebuild.
    public void RefreshValues() { if (C == null) { if (_clipId != null) Rebuild(); return; } foreach (var f in _refresh) f(); }

    /* ---------------------------------------------------------------- sections */

    void BuildTransform(Clip c, MediaItem? m)
    {
        var s = Section("Transform", "transform", () => W.Do("Reset Transform", () => { if (C is not Clip x) return false; ResetTransform(x); return true; }));
        var seq = W.Seq;
        // The natural size used for the default anchor point starts as the sequence frame size. A
        // video or image with a known width uses its media size instead, and a title uses the size
        // of its render at scale 1.
        double natW = seq.Width, natH = seq.Height;
        if (m != null && m.Width > 0 && (c.Kind is ClipKind.Video or ClipKind.Image)) { natW = m.Width; natH = m.Height; }
        else if (c.Kind == ClipKind.Title && c.Title is TitleStyle t) { var (_, tw, th) = ZalreRio.Render.TitleRenderer.Render(t, 1); natW = tw; natH = th; }

        // Fill / Fit above the first row, packed narrow where AE keeps them.
        if (c.Kind is ClipKind.Video or ClipKind.Image)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 8) };
            row.Children.Add(IconText("fullscreen", "Fill", "Scale up to fill the frame (crops edges)", () => W.FitClip(fill: true)));
            row.Children.Add(IconText("fit", "Fit", "Fit the whole picture inside the frame", () => W.FitClip(fill: false)));
            s.Children.Add(row);
        }
        // Position is stored relative to frame centre and shown in frame pixels. With a 1920×1080
        // sequence the offset is 960, 540: a stored posx of 0 shows as 960, and typing 1000 stores
        // 40.
        PairRow(s, "Position", "posx", "posy", seq.Width / 2.0, seq.Height / 2.0, -50000, 50000, 1, 0);
        // The anchor point is shown relative to the source's own centre. For 1280×720 media the
        // offset is 640, 360, so a stored 0 reads as the middle of the picture.
        PairRow(s, "Anchor point", "ancx", "ancy", natW / 2.0, natH / 2.0, -50000, 50000, 1, 0);
        ScaleRow(s);
        // A range of ±36000 degrees lets rotation animate through many full turns rather than wrap
        // at 360.
        SingleRow(s, "Rotation", "rot", -36000, 36000, 0.5, 1, "°");
        SingleRow(s, "Opacity", "opacity", 0, 100, 0.5, 0, "%");
    }

    void BuildCrop()
    {
        var s = Section("Crop", "crop", () => W.Do("Reset Crop", () => { if (C is not Clip x) return false; ResetCrop(x); return true; }));
        // All four crop edges share one pattern: 0 to 100 percent in 0.2 steps, shown to one
        // decimal, each with its own diamond.
        SingleRow(s, "Left", "cropl", 0, 100, 0.2, 1, "%");
        SingleRow(s, "Top", "cropt", 0, 100, 0.2, 1, "%");
        SingleRow(s, "Right", "cropr", 0, 100, 0.2, 1, "%");
        SingleRow(s, "Bottom", "cropb", 0, 100, 0.2, 1, "%");
    }

    void BuildMotionBlur(Clip c, MediaItem? m)
    {
        var s = Section("Motion Blur", "blur", () => W.Do("Reset Motion Blur", () => { if (C is not Clip x) return false; ResetBlur(x); return true; }));
        var on = new CheckBox { Content = "Real motion blur", IsChecked = c.MotionBlur, Foreground = UIx.R<Brush>("Text"), Margin = new Thickness(0, 2, 0, 8), ToolTip = "Blur moving things the way a real camera shutter does" };
        // A checkbox click runs as one named edit. The sub-panel's enabled state and opacity are
        // not updated here; they follow the next Rebuild.
        on.Click += (_, _) => BlurEdit("Motion Blur", x => x.MotionBlur = on.IsChecked == true);
        s.Children.Add(on);

        // The controls below start disabled and dimmed when blur is off, using the value read at
        // build time.
        var sub = new StackPanel { IsEnabled = c.MotionBlur, Opacity = c.MotionBlur ? 1 : 0.45 };
        // Amount as a slider with a live readout: 100% = the whole frame interval, where two
        // consecutive real frames touch — below that, motion steps instead of streaking.
        var amount = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        amount.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelW) });
        amount.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        amount.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        amount.Children.Add(Label("Amount"));
        var slider = new Slider { Minimum = 0, Maximum = 100, Value = c.MotionBlurAmount, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), ToolTip = "How much blur: 50% = film look (180° shutter), 100% = maximum (360°)" };
        Grid.SetColumn(slider, 1);
        amount.Children.Add(slider);
        var value = new TextBlock { Foreground = UIx.R<Brush>("Accent"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(value, 2);
        amount.Children.Add(value);
        // Example: 50 shows "50%  (180°)" and 100 shows "100%  (360°)", since each percent maps to
        // 3.6 degrees of shutter.
        void ShowAmount(double v) => value.Text = $"{v:0}%  ({v * 3.6:0}°)";
        ShowAmount(c.MotionBlurAmount);
        bool dragging = false;
        // Any mouse press on the slider, whether on the thumb or the track, opens an edit session
        // first, so the ValueChanged events that follow are treated as live changes.
        slider.PreviewMouseLeftButtonDown += (_, _) => { dragging = true; W.BeginPropEdit(); };
        slider.ValueChanged += (_, e) =>
        {
            ShowAmount(e.NewValue);
            // While the mouse is held, each change is written directly and previewed through
            // PropLive. Changes with no press active, such as from the keyboard, each become their
            // own named edit. Values are rounded to whole percent either way.
            if (C is Clip x) { if (dragging) { x.MotionBlurAmount = Math.Round(e.NewValue); W.PropLive(); } else W.Do("Motion Blur Amount", () => { x.MotionBlurAmount = Math.Round(e.NewValue); return true; }); }
        };
        // Closes the session only when this slider opened it, so a release that began elsewhere
        // does not end an edit it never started.
        slider.PreviewMouseLeftButtonUp += (_, _) => { if (dragging) { dragging = false; W.EndPropEdit("Motion Blur Amount"); } };
        sub.Children.Add(amount);
        // Quality: the cost/smoothness levels shutter angle needs (more samples average more of the interval).
        var quals = UIx.SegGroup(new[] { ((object)"Fast", "6 samples — quickest preview"), ("Good", "12 samples"), ("Best", "24 samples — smoothest, for export") },
            c.MotionBlurQuality, i => BlurEdit("Motion Blur Quality", x => x.MotionBlurQuality = i));
        quals.Margin = new Thickness(0);
        sub.Children.Add(Row("Quality", quals));
        // Optical flow: synthesize in-between frames so ordinary 30/60fps sources blur too.
        if (c.Kind == ClipKind.Video)
        {
            var flow = new CheckBox { Content = "Optical flow for normal-fps footage", IsChecked = c.OpticalFlow, Foreground = UIx.R<Brush>("Text2"), Margin = new Thickness(LabelW, 4, 0, 4), ToolTip = "Synthesizes in-between frames so ordinary 30/60 fps footage gets real blur. Slower: shown when paused and in export." };
            flow.Click += (_, _) => BlurEdit("Optical Flow", x => x.OpticalFlow = flow.IsChecked == true);
            sub.Children.Add(flow);
        }
        var info = new TextBlock { Foreground = UIx.R<Brush>("Text3"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2), LineHeight = 17 };
        sub.Children.Add(info);
        s.Children.Add(sub);
        // The description is rebuilt on every refresh because it depends on the clip, its media
        // and the sequence rate, and any of these can change without a Rebuild.
        _refresh.Add(() => { if (C is Clip x) info.Text = ZalreRio.Media.BlurSpec.Describe(x, W.P.MediaById(x.MediaId), W.Seq.Rate); });
    }

    void BuildText(Clip c)
    {
        // Passing null for the reset action leaves this section without a reset button.
        var s = Section("Text", "ptext", null);
        // A missing title style falls back to a new default only for the initial values shown. The
        // edit handlers below skip the write when x.Title is null.
        var t = c.Title ?? new TitleStyle();
        // Text: edits the title in place (style survives) with a single undo step for the
        // whole editing session — commits when focus leaves, not per keystroke.
        var txt = new TextBox { Text = t.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54, FontSize = 13, Margin = new Thickness(0, 2, 0, 6), VerticalContentAlignment = VerticalAlignment.Top };
        bool editing = false;
        // Opening the session on focus means the initial Text assignment, made before any handler
        // was attached, and any change made before focus never writes to the clip.
        txt.GotKeyboardFocus += (_, _) => { W.BeginPropEdit(); editing = true; };
        txt.TextChanged += (_, _) =>
        {
            // Each keystroke replaces the whole title text and previews it. Only the session
            // closed on focus loss names the step.
            if (editing && C is Clip x && x.Title != null) { x.Title.Text = txt.Text; W.PropLive(); }
        };
        txt.LostKeyboardFocus += (_, _) => { if (editing) { editing = false; W.EndPropEdit("Edit Text"); } };
        s.Children.Add(txt);
        var size = Scrub(4, 1000, 0.5, 0);
        size.Value = t.Size;
        size.Begin += () => W.BeginPropEdit();
        // A drag on the size value goes through the session events, Begin, Changed and End.
        // Committed handles a value entered in one step as its own named edit.
        size.Changed += v => { if (C is Clip x && x.Title != null) { x.Title.Size = v; W.PropLive(); } };
        size.End += () => W.EndPropEdit("Font Size");
        size.Committed += v => W.Do("Font Size", () => { if (C is not Clip x || x.Title == null) return false; x.Title.Size = v; return true; });
        s.Children.Add(Row("Size", WithUnit(size, "px")));
        var color = new ColorSwatch(t.Color);
        bool began = false;
        color.ColorChanged += hex =>
        {
            // The colour control has no separate begin event, so the first change opens the
            // session and the began flag keeps later changes from opening another one.
            if (!began) { W.BeginPropEdit(); began = true; }
            if (C is Clip x && x.Title != null) { x.Title.Color = hex; W.PropLive(); }
        };
        color.ColorCommitted += _ => { if (began) { began = false; W.EndPropEdit("Text Color"); } };
        s.Children.Add(Row("Fill", color));
    }

    void BuildAudio()
    {
        var s = Section("Audio", "audio", () => W.Do("Reset Audio", () =>
        {
            // Reset clears volume keyframes and sets the volume to 0 and unmuted on every linked
            // audio clip, not only the first.
            foreach (var x in AudioTargets()) { x.Keys.Remove("volume"); x.Volume = 0; x.Mute = false; }
            return true;
        }));
        var vol = new Grid();
        vol.Margin = new Thickness(0, 2, 0, 2);
        vol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        vol.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        vol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        vol.Children.Add(Label("Volume"));
        var val = Scrub(-60, 24, 0.1, 1);
        var vw = WithUnit(val, "dB");
        Grid.SetColumn(vw, 1);
        vol.Children.Add(vw);
        // The volume diamond and the refresh closure read only the first audio target. The edit
        // handlers below write to every target.
        Clip? volClip() => AudioTargets().FirstOrDefault();
        var volDiamond = Diamond(volClip, "volume");
        Grid.SetColumn(volDiamond, 2);
        vol.Children.Add(volDiamond);
        s.Children.Add(vol);
        Slider slider;
        s.Children.Add(slider = new Slider { Minimum = -60, Maximum = 24, Margin = new Thickness(0, 2, 30, 8), ToolTip = "Clip volume (dB). Double-click to reset to 0 dB." });
        // One edit session per gesture: a drag is one undo step, not one per sample.
        bool sliding = false;
        // Writes a volume rounded to 0.1 dB at each target's own local frame, since linked clips
        // may start at different times, then previews.
        void Apply(double v) { foreach (var x in AudioTargets()) ClipParams.Set(x, "volume", Math.Round(v, 1), LocalOf(x)); W.PropLive(); }
        slider.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // A double-click resets volume to 0 dB as one edit and marks the event handled, so no
            // drag session is opened for that click.
            if (e.ClickCount == 2) { W.Do("Reset Volume", () => { foreach (var x in AudioTargets()) ClipParams.Set(x, "volume", 0, LocalOf(x)); return true; }); e.Handled = true; return; }
            sliding = true; W.BeginPropEdit();
        };
        // Set while the slider is moved by code, so the ValueChanged handler does not treat that
        // move as a user edit and write it back a second time.
        bool updating = false;
        slider.ValueChanged += (_, e) =>
        {
            if (updating) return;
            val.Value = e.NewValue;
            // Mirrors the slider into the numeric value first. A drag writes live, and a change
            // with no drag active, such as from the keyboard, becomes a single named edit.
            if (sliding) Apply(e.NewValue); else W.Do("Volume", () => { foreach (var x in AudioTargets()) ClipParams.Set(x, "volume", Math.Round(e.NewValue, 1), LocalOf(x)); return true; });
        };
        slider.PreviewMouseLeftButtonUp += (_, _) => { if (sliding) { sliding = false; W.EndPropEdit("Volume"); } };
        val.Begin += () => W.BeginPropEdit();
        // Moves the slider to the typed or scrubbed value with the updating guard set, so only
        // Apply writes the volume here.
        val.Changed += v => { updating = true; slider.Value = v; updating = false; Apply(v); };
        val.End += () => W.EndPropEdit("Volume");
        val.Committed += v => W.Do("Volume", () => { foreach (var x in AudioTargets()) ClipParams.Set(x, "volume", v, LocalOf(x)); return true; });
        var audioRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        var mute = new CheckBox { Content = "Mute", Foreground = UIx.R<Brush>("Text"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0), ToolTip = "Silence this clip without deleting it" };
        // The checkbox state is read before the call, and the same mute value is applied to every
        // linked audio target in one edit.
        mute.Click += (_, _) => { bool v = mute.IsChecked == true; W.Do(v ? "Mute" : "Unmute", () => { foreach (var x in AudioTargets()) x.Mute = v; return true; }); };
        audioRow.Children.Add(mute);
        var maxBtn = new Button { Style = UIx.R<Style>("Secondary"), Padding = new Thickness(10, 4, 12, 4), ToolTip = "Make this clip as loud as possible without clipping (peak −0.3 dB)" };
        var mxp = new StackPanel { Orientation = Orientation.Horizontal };
        mxp.Children.Add(new Ico("volume", 15) { Margin = new Thickness(0, 0, 6, 0) });
        mxp.Children.Add(new TextBlock { Text = "Max volume" });
        maxBtn.Content = mxp;
        maxBtn.Click += (_, _) => W.MaxVolume(AudioTargets());
        audioRow.Children.Add(maxBtn);
        s.Children.Add(audioRow);
        _refresh.Add(() =>
        {
            var x = AudioTargets().FirstOrDefault();
            if (x == null) return;
            // The number shows the stored value as is. The slider is clamped to its −60…24 dB
            // range, so 30 dB reads 30 but leaves the slider at 24. Skipping the slider during a
            // drag keeps the thumb from jumping under the mouse.
            double v = ClipParams.Get(x, "volume", LocalOf(x));
            val.Value = v;
            if (!sliding)
            {
                updating = true;
                slider.Value = Math.Clamp(v, slider.Minimum, slider.Maximum);
                updating = false;
            }
            mute.IsChecked = x.Mute;
        });
    }

    /* ---------------------------------------------------------------- controls */

    // One labeled number with a keyframe diamond — 28px rows like After Effects.
    void SingleRow(StackPanel into, string label, string param, double min, double max, double step, int dec, string unit)
    {
        // The value goes in column 1 and the diamond in column 3, leaving column 2 empty for
        // single values.
        var g = RowGrid();
        g.Children.Add(Label(label));
        var v = Scrub(min, max, step, dec);
        HookScrub(v, label, param);
        var wv = WithUnit(v, unit);
        Grid.SetColumn(wv, 1);
        g.Children.Add(wv);
        var d = Diamond(() => C, param);
        Grid.SetColumn(d, 3);
        g.Children.Add(d);
        into.Children.Add(g);
        // Reads through Local, the selected clip's frame at the playhead, so the shown value
        // follows the playhead on every RefreshValues.
        _refresh.Add(() => { if (C is Clip x) v.Value = ClipParams.Get(x, param, Local); });
    }

    void PairRow(StackPanel into, string label, string px, string py, double ox, double oy, double min, double max, double step, int dec)
    {
        var g = RowGrid();
        g.Children.Add(Label(label));
        var vx = Scrub(min, max, step, dec);
        var vy = Scrub(min, max, step, dec);
        // Both axes are stored under the same undo label, each with its own display offset from
        // the PairRow arguments.
        HookScrub(vx, label, px, null, ox);
        HookScrub(vy, label, py, null, oy);
        var wx = WithUnit(vx, "X");
        Grid.SetColumn(wx, 1);
        g.Children.Add(wx);
        var wy = WithUnit(vy, "Y");
        Grid.SetColumn(wy, 2);
        g.Children.Add(wy);
        // One diamond covers both axes, so keying or unkeying always treats X and Y together.
        var d = Diamond(() => C, px, py);
        Grid.SetColumn(d, 3);
        g.Children.Add(d);
        into.Children.Add(g);
        // Adds the offset back for display; HookScrub subtracts it on write, so the round trip
        // gives back the stored value.
        _refresh.Add(() => { if (C is Clip x) { vx.Value = ClipParams.Get(x, px, Local) + ox; vy.Value = ClipParams.Get(x, py, Local) + oy; } });
    }

    void ScaleRow(StackPanel into)
    {
        var g = RowGrid();
        g.Children.Add(Label("Scale"));
        var sw = Scrub(0, 10000, 0.5, 0);
        var sh = Scrub(0, 10000, 0.5, 0);
        // While uniform scale is on, a width edit is written to scaley as well, so both stay
        // equal. The check runs on each edit, so it follows the toggle without a Rebuild.
        HookScrub(sw, "Scale", "scale", () => C is Clip x && x.UniformScale ? "scaley" : null);
        HookScrub(sh, "Scale Height", "scaley");
        var wsw = WithUnit(sw, "%");
        var link = new System.Windows.Controls.Primitives.ToggleButton { Style = UIx.R<Style>("IconBtn"), Width = 22, Height = 22, Content = new Ico("link", 13), ToolTip = "Uniform scale (keep the aspect ratio)" };
        link.Click += (_, _) =>
        {
            bool uniform = link.IsChecked == true;
            W.Do(uniform ? "Uniform Scale" : "Non-uniform Scale", () =>
            {
                if (C is not Clip x) return false;
                x.UniformScale = uniform;
                // Going uniform copies the current base scale into ScaleY and drops its keys,
                // since a uniform clip keeps no separate height animation.
                if (uniform) { x.ScaleY = x.Scale; x.Keys.Remove("scaley"); }
                else
                {
                    // Going non-uniform starts the height from the width at the playhead. Width
                    // keyframes are copied as new Keyframe objects, so later edits to one list do
                    // not change the other.
                    x.ScaleY = ClipParams.Get(x, "scale", Local);
                    if (x.IsKeyed("scale")) x.Keys["scaley"] = x.Keys["scale"].Select(k => new Keyframe { Frame = k.Frame, Value = k.Value, Ease = k.Ease }).ToList();
                }
                return true;
            });
        };
        var lead = new StackPanel { Orientation = Orientation.Horizontal };
        lead.Children.Add(wsw);
        lead.Children.Add(link);
        Grid.SetColumn(lead, 1);
        g.Children.Add(lead);
        var wsh = WithUnit(sh, "%");
        Grid.SetColumn(wsh, 2);
        g.Children.Add(wsh);
        var d = Diamond(() => C, "scale");
        Grid.SetColumn(d, 3);
        g.Children.Add(d);
        into.Children.Add(g);
        // While uniform, the height field mirrors the width and is dimmed to 0.4 and disabled. The
        // toggle's checked state is also taken from the clip on each refresh.
        _refresh.Add(() => { if (C is Clip x) { sw.Value = ClipParams.Get(x, "scale", Local); sh.Value = x.UniformScale ? sw.Value : ClipParams.Get(x, "scaley", Local); link.IsChecked = x.UniformScale; wsh.Opacity = x.UniformScale ? 0.4 : 1; wsh.IsEnabled = !x.UniformScale; } });
    }

    // Live edit during the drag, one undo step at the end (`offset` is subtracted from the
    // shown value before it is stored).
    void HookScrub(ScrubValue v, string label, string param, Func<string?>? alsoParam = null, double offset = 0)
    {
        void Set(Clip x, double shown)
        {
            // Example: with an offset of 960, a shown value of 1000 is stored as 40. When an extra
            // parameter is named, it receives the same stored value at the same local frame.
            double real = shown - offset;
            ClipParams.Set(x, param, real, LocalOf(x));
            var also = alsoParam?.Invoke();
            if (also != null) ClipParams.Set(x, also, real, LocalOf(x));
        }
        v.Begin += () => W.BeginPropEdit();
        // Writes happen only while a clip is resolved. A drag started on a clip that has since
        // gone simply stops writing and still ends its session.
        v.Changed += shown => { if (C is Clip x) { Set(x, shown); W.PropLive(); } };
        v.End += () => W.EndPropEdit(label);
        // Committed is a one-shot edit with its own W.Do, not part of the Begin/End session.
        v.Committed += shown => W.Do(label, () => { if (C is not Clip x) return false; Set(x, shown); return true; });
    }

    // The keyframe diamond: accent outline = animating, filled = key at the playhead.
    // Click to toggle every given parameter together.
    Button Diamond(Func<Clip?> target, params string[] parms)
    {
        var ico = new Ico("keyframe", 13);
        var b = new Button { Style = UIx.R<Style>("IconBtn"), Width = 26, Height = 24, Content = ico, ToolTip = "Add / remove a keyframe at the playhead (starts animation). Right-click: stop animating.", HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        b.Click += (_, _) => W.Do("Keyframe", () =>
        {
            if (target() is not Clip x) return false;
            long l = LocalOf(x);
            // The decision covers all parameters at once. Only when every one has a key at this
            // frame are they all removed; otherwise each gets a key at its current interpolated
            // value. A pair keyed on X only therefore gains a Y key instead of losing the X key.
            bool all = parms.All(p => ClipParams.HasKeyAt(x, p, l));
            foreach (var p in parms)
            {
                // All keyed here: remove them; otherwise key every one.
                if (all) ClipParams.RemoveKeyAt(x, p, l);
                else ClipParams.AddKey(x, p, l, ClipParams.Get(x, p, l));
            }
            // A uniform scale keeps no separate height keys.
            if (parms.Contains("scale") && x.UniformScale) x.Keys.Remove("scaley");
            return true;
        });
        var menu = new ContextMenu();
        menu.Items.Add(UIx.Item("Stop animating (keep current value)", () => W.Do("Remove Keyframes", () =>
        {
            if (target() is not Clip x) return false;
            // Only parameters that are keyed are toggled, so an unanimated parameter in the list
            // is left alone.
            foreach (var p in parms) if (x.IsKeyed(p)) ClipParams.ToggleAnimation(x, p, LocalOf(x));
            return true;
        }), icon: "stopwatch"));
        // Navigation follows only the first parameter's keys. The local frame found is turned back
        // into a timeline frame by adding the clip start before seeking.
        menu.Items.Add(UIx.Item("Previous keyframe", () => { if (target() is Clip x && ClipParams.NeighbourKey(x, parms[0], LocalOf(x), false) is long f) W.SeekTo(x.Start + f, false); }, icon: "prevkey"));
        menu.Items.Add(UIx.Item("Next keyframe", () => { if (target() is Clip x && ClipParams.NeighbourKey(x, parms[0], LocalOf(x), true) is long f) W.SeekTo(x.Start + f, false); }, icon: "nextkey"));
        foreach (var (name, e) in new[] { ("Easing: linear", Interp.Linear), ("Easing: ease in / out", Interp.Smooth), ("Easing: hold", Interp.Hold) })
            menu.Items.Add(UIx.Item(name, () => W.Do("Keyframe Easing", () =>
            {
                if (target() is not Clip x) return false;
                // The chosen easing is applied to every existing key of each parameter, not just
                // the key at the playhead.
                foreach (var p in parms) if (x.Keys.TryGetValue(p, out var ks)) foreach (var k in ks) k.Ease = e;
                return true;
            })));
        b.ContextMenu = menu;
        var accent = UIx.R<Brush>("Accent");
        _refresh.Add(() =>
        {
            if (target() is not Clip x) return;
            long l = LocalOf(x);
            // The outline shows accent when any parameter is animated, and the fill shows when any
            // parameter has a key at the playhead. So a half-keyed pair looks filled even though a
            // click would add keys rather than remove them.
            bool animated = parms.Any(x.IsKeyed);
            ico.Foreground = animated ? accent : UIx.R<Brush>("Text3");
            ico.Fill = parms.Any(p => ClipParams.HasKeyAt(x, p, l)) ? accent : null;
        });
        return b;
    }

    // A collapsible property group: the After Effects block title with its own reset arrow.
    StackPanel Section(string title, string key, Action reset)
    {
        // The folded state is read from the static set, so a rebuilt section opens in whatever
        // state it was left.
        bool collapsed = Collapsed.Contains(key);
        var head = new DockPanel { Margin = new Thickness(0, 10, 0, 6), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Height = 26 };
        var chev = new Ico(collapsed ? "chev-right" : "chev-down", 13) { Foreground = UIx.R<Brush>("Text2"), Margin = new Thickness(0, 0, 8, 0) };
        head.Children.Add(chev);
        if (reset != null)
        {
            var rb = new Button { Style = UIx.R<Style>("IconBtn"), Content = new Ico("reset", 14), Width = 26, Height = 24, ToolTip = "Reset " + title };
            // The click is marked handled so the reset does not also reach the header's own
            // handlers.
            rb.Click += (_, e) => { reset(); e.Handled = true; };
            DockPanel.SetDock(rb, Dock.Right);
            head.Children.Add(rb);
        }
        head.Children.Add(new TextBlock { Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = UIx.R<Brush>("Text"), VerticalAlignment = VerticalAlignment.Center });
        var body = new StackPanel { Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible, Margin = new Thickness(21, 0, 0, 0) };
        head.MouseLeftButtonDown += (_, e) =>
        {
            // Clicks that land inside the reset button are ignored here, so resetting does not
            // also fold or unfold the section.
            if (e.OriginalSource is DependencyObject d && IsInButton(d)) return;
            bool hide = body.Visibility == Visibility.Visible;
            body.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
            chev.Kind = hide ? "chev-right" : "chev-down";
            // Records the new state by key so the next Rebuild, on any clip, restores it.
            if (hide) Collapsed.Add(key); else Collapsed.Remove(key);
        };
        // A divider goes before every section except the first one added after the body was
        // cleared.
        if (_body.Children.Count > 0) _body.Children.Add(new Border { Height = 1, Background = UIx.R<Brush>("Line"), Margin = new Thickness(0, 6, 0, 0) });
        _body.Children.Add(head);
        _body.Children.Add(body);
        return body;
    }

    static bool IsInButton(DependencyObject d)
    {
        while (d != null)
        {
            if (d is System.Windows.Controls.Primitives.ButtonBase) return true;
            // Walks visual parents, and falls back to logical parents for non-visual elements such
            // as text runs, which have no visual parent.
            d = d is Visual ? System.Windows.Media.VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /* ---------------------------------------------------------------- widgets */

    // Every 28px property row in the panel is this grid: label | value | second value | diamond.
    static Grid RowGrid()
    {
        // Column widths 104, 104, star and 30: label, first value, second value and diamond.
        // SingleRow leaves column 2 empty; PairRow and ScaleRow fill it.
        var g = new Grid { MinHeight = 28, Margin = new Thickness(0, 1, 0, 1) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelW) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelW) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        return g;
    }

    // A single-purpose row (motion blur, effects): the label, then one control where the
    // property value sits in the grid rows above.
    static Grid Row(string label, FrameworkElement value)
    {
        var g = new Grid { MinHeight = 28, Margin = new Thickness(0, 1, 0, 1) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelW) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(Label(label));
        // The control is left-aligned and centred vertically so it sits where the numbers sit in
        // the four-column rows.
        value.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(value, 1);
        g.Children.Add(value);
        return g;
    }
    // A label the way AE names properties: sentence case, 12.5, secondary text.
    static TextBlock Label(string t) => new() { Text = t, FontSize = 12.5, Foreground = UIx.R<Brush>("Text2"), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The suffix defaults to empty; units are added next to the value by WithUnit instead.
    /// </summary>
    static ScrubValue Scrub(double min, double max, double step, int dec, string suffix = "") => new() { Min = min, Max = max, Step = step, Decimals = dec, Suffix = suffix, VerticalAlignment = VerticalAlignment.Center };
    static StackPanel WithUnit(ScrubValue v, string unit)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(v);
        // An empty unit adds no text, so the value stands alone.
        if (!string.IsNullOrEmpty(unit)) p.Children.Add(new TextBlock { Text = " " + unit, FontSize = 12, Foreground = UIx.R<Brush>("Text2"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0) });
        return p;
    }

    // The compact icon + word the way the After Effects panel menu reads.
    static Button IconText(string icon, string text, string tip, Action click)
    {
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(new Ico(icon, 15) { Margin = new Thickness(0, 0, 6, 0) });
        body.Children.Add(new TextBlock { Text = text, FontSize = 12.5 });
        var b = new Button { Style = UIx.R<Style>("Ghost"), Content = body, Padding = new Thickness(8, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), ToolTip = tip };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Every blur setting change is one named edit, and it returns false so nothing is recorded
    /// when the clip has gone.
    /// </summary>
    void BlurEdit(string name, Action<Clip> set) => W.Do(name, () => { if (C is not Clip x) return false; set(x); return true; });
    static void ResetTransform(Clip x)
    {
        // Every transform parameter, scaley included, goes back through ClipParams.Reset, and
        // scale is made uniform again so the height follows the width.
        foreach (var p in new[] { "posx", "posy", "ancx", "ancy", "scale", "scaley", "rot", "opacity" }) ClipParams.Reset(x, p);
        x.UniformScale = true;
    }
    static void ResetCrop(Clip x) { foreach (var p in new[] { "cropl", "cropt", "cropr", "cropb" }) ClipParams.Reset(x, p); }
    /// <summary>
    /// These are the defaults the reset restores: blur off, amount 50, quality 1 and optical flow
    /// off.
    /// </summary>
    static void ResetBlur(Clip x) { x.MotionBlur = false; x.MotionBlurAmount = 50; x.MotionBlurQuality = 1; x.OpticalFlow = false; }
}
