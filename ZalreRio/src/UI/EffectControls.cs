/*
 * Builds a side panel of editable controls for the timeline's primary selected clip. Rebuild tears
 * down and recreates every control, and RefreshValues pushes the current clip state into them
 * through a list of callbacks. Controls keep only the clip id and look the clip up again through C
 * on each action, so they act on whatever the sequence holds now, not on a captured object.
 * Discrete edits go through W.Do as named actions whose callback returns whether anything changed,
 * while drags bracket live updates with BeginPropEdit, PropLive and EndPropEdit. Keyframed values
 * are read and written at Local, the playhead offset inside the clip.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Media;
using ZalreRio.Core;
namespace ZalreRio.UI;

/// <summary>
/// The Effects Controls panel — Premiere's Motion / Opacity / Effect Controls
/// in one place. Shows the selected clip's properties, their keyframe
/// stopwatches, fit / fill to frame, blend modes, effects and transitions.
/// </summary>
public sealed class EffectControls : DockPanel
{
    readonly MainWindow W;
    readonly StackPanel _body;
    readonly TextBlock _title, _sub;
    /// <summary>
    /// Callbacks that copy current clip values into the controls built by the last Rebuild. The
    /// list is cleared on each rebuild so callbacks for discarded controls stop running.
    /// </summary>
    readonly List<Action> _refresh = new();
    /// <summary>
    /// Static, so collapsed sections stay collapsed across rebuilds and are shared by every panel
    /// instance.
    /// </summary>
    static readonly HashSet<string> Collapsed = new();  // sections the user closed
    /// <summary>
    /// System font names, built lazily by the first title section and then reused by every later
    /// one.
    /// </summary>
    static List<string>? _fonts;

    public EffectControls(MainWindow w)
    {
        W = w;
        _title = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = UIx.R<Brush>("Text"), TextTrimming = TextTrimming.CharacterEllipsis };
        _sub = new TextBlock { FontSize = 11, Foreground = UIx.R<Brush>("Text3") };
        var head = new StackPanel { Margin = new Thickness(12, 10, 12, 6) };
        head.Children.Add(_title); head.Children.Add(_sub);
        DockPanel.SetDock(head, Dock.Top);
        Children.Add(head);
        _body = new StackPanel { Margin = new Thickness(10, 6, 10, 16) };
        Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Rebuild();
    }

    /// <summary>
    /// Resolves the clip by id on each access, and yields null when nothing is selected or the id
    /// is no longer in the current sequence.
    /// </summary>
    Clip? C => _clipId != null ? W.Seq?.Find(_clipId) : null;
    string? _clipId;
    /// <summary>
    /// Playhead time relative to the clip start, clamped to the clip's frames. With Start 100 and
    /// Length 50, a playhead at 170 gives 70, clamped to 49, and a playhead at 90 gives -10,
    /// clamped to 0. A zero-length clip clamps to the range 0..0.
    /// </summary>
    long Local => C is { } c ? Math.Clamp(W.Playhead - c.Start, 0, Math.Max(0, c.Length - 1)) : 0;

    // ---------------------------------------------------------------------
    //  rebuild

    public void Rebuild()
    {
        // Clearing the refresh list before the body means RefreshValues never touches controls
        // that are about to be dropped.
        _refresh.Clear();
        _body.Children.Clear();
        var c = W.PrimarySelected;
        // Only the id is kept. Every handler below re-resolves the clip through C, so it tolerates
        // the clip being replaced or removed.
        _clipId = c?.Id;
        if (c == null)
        {
            _title.Text = "No clip selected";
            _sub.Text = "Select a clip in the timeline to edit motion, opacity, speed, audio, text and effects.";
            _sub.TextWrapping = TextWrapping.Wrap;
            return;
        }
        _sub.TextWrapping = TextWrapping.NoWrap;
        W.P.MediaById(c.MediaId);
        // Newlines in title text are flattened so the header stays on one trimmed line.
        _title.Text = c.Kind switch { ClipKind.Title => "Title · " + (c.Title?.Text ?? "").Replace('\n', ' '),
            ClipKind.Color => "Color Matte", ClipKind.Adjustment => "Adjustment Layer", _ => c.Name };
        _sub.Text = $"{c.Kind}  ·  {Timecode.Format(c.Start, W.Seq.Rate)} → {Timecode.Format(c.End, W.Seq.Rate)}  ·  {Timecode.Format(c.Length, W.Seq.Rate)}";

        if (c.IsVisual)
        {
            // The reset button sits in the section header and resets the four motion params
            // together as one action.
            var motion = Section("Motion", "motion", ResetButton(() => W.Do("Reset Motion", () =>
            { if (C is { } x) foreach (var k in new[] { "posx", "posy", "scale", "rot" }) ClipParams.Reset(x, k); return true; })));
            Param(motion, "Position X", "posx", -20000, 20000, 1, 1, " px");
            Param(motion, "Position Y", "posy", -20000, 20000, 1, 1, " px");
            Param(motion, "Scale", "scale", 0, 2000, 0.5, 1, " %");
            Param(motion, "Rotation", "rot", -3600, 3600, 0.5, 1, "°");
            if (c.Kind is ClipKind.Video or ClipKind.Image)
            {
                var row = new WrapPanel { Margin = new Thickness(26, 4, 0, 4) };
                row.Children.Add(SmallButton("Fit to frame", () => W.FitClip(false)));
                row.Children.Add(SmallButton("Fill frame", () => W.FitClip(true)));
                // Drops any keyframes on both position params before setting the static offsets to
                // 0.
                row.Children.Add(SmallButton("Center", () => W.Do("Center", () =>
                { if (C is not { } x) return false; x.Keys.Remove("posx"); x.Keys.Remove("posy"); x.PosX = x.PosY = 0; return true; })));
                motion.Children.Add(row);
            }
            var opacity = Section("Opacity", "opacity");
            Param(opacity, "Opacity", "opacity", 0, 100, 0.5, 1, " %");
            // SelectedItem is set before the handler is attached, so building the combo does not
            // fire a Blend Mode action.
            var blend = new ComboBox { Width = 150, ItemsSource = Render.Pixels.BlendModes, SelectedItem = c.Blend ?? "Normal" };
            // Returns false when the mode already matches, so W.Do is told nothing changed.
            blend.SelectionChanged += (_, _) => W.Do("Blend Mode", () => { if (C is not { } k) return false; var m = blend.SelectedItem as string; if (k.Blend == m) return false; k.Blend = m; return true; });
            opacity.Children.Add(Row("Blend Mode", blend));
        }

        if (c.HasSource)
        {
            var time = Section("Speed / Duration", "speed");
            // Speed is stored as a factor and shown as a percentage: a factor of 1.5 shows as 150.
            var speed = new ScrubValue { Min = 1, Max = 10000, Step = 1, Decimals = 1, Suffix = " %", Value = c.Speed * 100 };
            // Both a commit and the end of a drag apply the speed, each time with the clip's
            // current reverse flag.
            speed.Committed += v => W.SetSpeed(v / 100.0, C?.Reverse ?? false);
            speed.End += () => W.SetSpeed(speed.Value / 100.0, C?.Reverse ?? false);
            time.Children.Add(Row("Speed", speed));
            var rev = new CheckBox { Content = "Reverse speed", IsChecked = c.Reverse, Foreground = UIx.R<Brush>("Text2") };
            // Toggling reverse keeps the clip's current speed and changes only the direction.
            rev.Click += (_, _) => W.SetSpeed(C?.Speed ?? 1, rev.IsChecked == true);
            time.Children.Add(Row("", rev));
            var row = new WrapPanel { Margin = new Thickness(26, 2, 0, 4) };
            row.Children.Add(SmallButton("Speed / Duration…", () => W.SpeedDialog()));
            if (c.Kind == ClipKind.Video) row.Children.Add(SmallButton("Freeze frame at playhead", () => W.FrameHold()));
            time.Children.Add(row);
            // Keeps the speed and reverse controls in step when the clip changes elsewhere.
            _refresh.Add(() => { if (C is { } x) { speed.Value = x.Speed * 100; rev.IsChecked = x.Reverse; } });
        }

        if (c.Kind == ClipKind.Audio)
        {
            var vol = Section("Volume", "volume", ResetButton(() => W.Do("Reset Volume", () => { if (C is not { } x) return false; ClipParams.Reset(x, "volume"); return true; })));
            // Volume is edited in dB, from -60 to +24, with 0.1 steps.
            Param(vol, "Level", "volume", -60, 24, 0.1, 1, " dB");
            var pan = Section("Panner", "pan");
            Param(pan, "Balance", "pan", -100, 100, 0.5, 0, "");
            var fades = new WrapPanel { Margin = new Thickness(26, 2, 0, 4) };
            fades.Children.Add(SmallButton("Fade in", () => W.AudioFade(true)));
            fades.Children.Add(SmallButton("Fade out", () => W.AudioFade(false)));
            vol.Children.Add(fades);
        }

        if (c.Kind == ClipKind.Title) TitleSection(c);

        if (c.Kind == ClipKind.Color)
        {
            var sec = Section("Color Matte", "matte");
            var sw = new ColorSwatch(c.Color);
            // The swatch's live and committed colors are written into the clip's matte color
            // through HookColor.
            HookColor(sw, "Matte Color", (x, hex) => x.Color = hex);
            sec.Children.Add(Row("Color", sw));
        }

        // Effects are listed in stored order. The index is passed on to enable the move-up button
        // and to build the section's collapse key.
        for (int i = 0; i < c.Effects.Count; i++) EffectSection(c, c.Effects[i], i);

        if (c.IsVisual)
        {
            var add = new Button { Style = UIx.R<Style>("Secondary"), Content = "+ Add effect", Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            add.Click += (_, _) =>
            {
                var m = new ContextMenu { PlacementTarget = add, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                // The add menu is built fresh on each click, with one submenu per effect category.
                foreach (var g in Render.Fx.All.GroupBy(f => f.Category))
                {
                    var sub = new MenuItem { Header = g.Key };
                    foreach (var f in g)
                    {
                        // Each item applies its own effect type to the selection through
                        // W.ApplyEffect.
                        var t = f.Type;
                        sub.Items.Add(UIx.Item(f.Name, () => W.ApplyEffect(t)));
                    }
                    m.Items.Add(sub);
                }
                m.IsOpen = true;
            };
            _body.Children.Add(add);
        }

        W.Seq!.TrackOf(c);
        // Walks the in and out transitions with a flag saying which one is being shown. A missing
        // transition gets no section.
        foreach (var (tr, isIn) in new[] { (c.In, true), (c.Out, false) })
        {
            if (tr == null) continue;
            var sec = Section(isIn ? "Transition In" : "Transition Out", isIn ? "trin" : "trout");
            bool audio = c.Kind == ClipKind.Audio;
            // Offers only audio transitions for audio clips and only non-audio transitions for
            // other clips.
            var types = Render.Transitions.All.Where(t => t.Audio == audio).ToList();
            var combo = new ComboBox { Width = 170, ItemsSource = types.Select(t => t.Name).ToList(), SelectedItem = Render.Transitions.Name(tr.Type) };
            combo.SelectionChanged += (_, _) =>
            {
                // If the chosen label matches no entry, the tuple default gives a null Type, and
                // the action below treats that as a no-op.
                var type = types.FirstOrDefault(x => x.Name == combo.SelectedItem as string).Type;
                W.Do("Transition Type", () =>
                { var t = (isIn ? C?.In : C?.Out); if (t == null || type == null || t.Type == type) return false; t.Type = type; return true; });
            };
            sec.Children.Add(Row("Type", combo));
            // The duration is in whole frames. The 0.25 step only sets drag sensitivity, and
            // ApplyDuration rounds the value.
            var dur = new ScrubValue { Min = 1, Max = 3000, Step = 0.25, Decimals = 0, Suffix = " frames", Value = tr.Frames };
            dur.End += () => ApplyDuration(isIn, dur.Value);
            dur.Committed += v => ApplyDuration(isIn, v);
            sec.Children.Add(Row("Duration", dur));
            var row = new WrapPanel { Margin = new Thickness(26, 2, 0, 4) };
            row.Children.Add(SmallButton("Remove transition", () => W.Do("Remove Transition", () =>
            { if (C is not { } x) return false; if (isIn) x.In = null; else x.Out = null; return true; })));
            sec.Children.Add(row);
        }

        RefreshValues();
    }

    /// <summary>
    /// Rounds to whole frames and never goes below 1: 0.4 rounds to 0 and becomes 1, and 12.6
    /// becomes 13.
    /// </summary>
    void ApplyDuration(bool isIn, double v) => W.Do("Transition Duration", () =>
    { var t = isIn ? C?.In : C?.Out; if (t == null) return false; t.Frames = Math.Max(1, (long)Math.Round(v)); return true; });

    // ---------------------------------------------------------------------
    //  live refresh

    public void RefreshValues()
    {
        // When the tracked clip has vanished, Rebuild re-reads the selection and shows either the
        // new clip or the empty state. Once _clipId is null, later calls return without
        // rebuilding.
        if (C == null)
        {
            if (_clipId != null) Rebuild();   // selection went away
            return;
        }
        foreach (var a in _refresh) a();
    }

    // ---------------------------------------------------------------------
    //  building blocks

    StackPanel Section(string title, string key, FrameworkElement? extra = null)
    {
        // Whether the section starts open comes from the static collapsed set, looked up by the
        // caller's key.
        bool closed = Collapsed.Contains(key);
        var chev = new Ico(closed ? "chev-right" : "chev-down", 13) { Foreground = UIx.R<Brush>("Text3"), Margin = new Thickness(2, 0, 8, 0) };
        var head = new DockPanel { Margin = new Thickness(0, 10, 0, 4), Background = Brushes.Transparent /* clickable */, Cursor = System.Windows.Input.Cursors.Hand, Height = 26 };
        head.Children.Add(chev);
        // The extra element is docked right before the title is added, so the title, as the last
        // child, fills the remaining width.
        if (extra != null) { DockPanel.SetDock(extra, Dock.Right); head.Children.Add(extra); }
        head.Children.Add(new TextBlock { Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = UIx.R<Brush>("Text"), VerticalAlignment = VerticalAlignment.Center });
        var body = new StackPanel { Visibility = closed ? Visibility.Collapsed : Visibility.Visible };
        // Clicking the header toggles the body, flips the chevron and records the new state in the
        // shared set.
        head.MouseLeftButtonDown += (_, e) =>
        {
            // don't hijack clicks on the extra buttons (e.g. the reset icon)
            if (e.OriginalSource is DependencyObject d && FindParent<System.Windows.Controls.Primitives.ButtonBase>(d) is { }) return;
            bool open = body.Visibility == Visibility.Visible;
            body.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            chev.Kind = open ? "chev-right" : "chev-down";
            if (open) Collapsed.Add(key); else Collapsed.Remove(key);
        };
        // Adds a separator, the header and the body to the panel in that order. The body is
        // returned for the caller to fill.
        _body.Children.Add(new Border { Height = 1, Background = UIx.R<Brush>("Line"), Margin = new Thickness(0, 6, 0, 0) });
        _body.Children.Add(head);
        _body.Children.Add(body);
        return body;
    }

    /// <summary>
    /// Checks d itself, then climbs the visual tree for visuals and the logical tree for other
    /// elements such as text runs. Returns null when no ancestor is a T.
    /// </summary>
    static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T)
            d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    /// <summary>
    /// Three columns: a 26-pixel indent that lines up with the stopwatch column in Param, a
    /// stretching label, and a right-aligned value sized to its content.
    /// </summary>
    static Grid Row(string label, FrameworkElement value)
    {
        var g = new Grid { Margin = new Thickness(0, 3, 0, 3), MinHeight = 26 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var l = UIx.Label(label, 12, "Text2");
        Grid.SetColumn(l, 1); g.Children.Add(l);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(value, 2); g.Children.Add(value);
        return g;
    }

    static Button SmallButton(string text, Action click)
    {
        var b = new Button { Style = UIx.R<Style>("Secondary"), Content = text, Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 6, 4), FontSize = 11.5 };
        b.Click += (_, _) => click();
        return b;
    }

    static Button ResetButton(Action click)
    {
        var b = new Button { Style = UIx.R<Style>("IconBtn"), Content = new Ico("reset", 14), Width = 24, Height = 24, ToolTip = "Reset" };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A numeric parameter row with Premiere's keyframe stopwatch
    ///  and previous/add/next keyframe navigator.</summary>
    void Param(StackPanel into, string label, string param, double min, double max, double step, int decimals, string suffix)
    {
        // Uses the same first three columns as Row, plus a fixed 66-pixel column for the keyframe
        // navigator.
        var g = new Grid { Margin = new Thickness(0, 2, 0, 2), MinHeight = 26 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });          // stopwatch
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });             // value
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });          // ◀ ◆ ▶

        var watchIco = new Ico("stopwatch", 15);
        var watch = new System.Windows.Controls.Primitives.ToggleButton
            { Style = UIx.R<Style>("IconBtn"), Width = 24, Height = 24, Content = watchIco, ToolTip = "Toggle animation (keyframes)" };
        // The ToggleButton has already flipped when Click fires, so IsChecked names the resulting
        // state. Animation is toggled at the current local time.
        watch.Click += (_, _) => W.Do(watch.IsChecked == true ? "Enable Keyframes" : "Disable Keyframes",
            () => { if (C is not { } c) return false; ClipParams.ToggleAnimation(c, param, Local); return true; });
        g.Children.Add(watch);

        var l = UIx.Label(label, 12, "Text2");
        Grid.SetColumn(l, 1); g.Children.Add(l);
        var sv = new ScrubValue { Min = min, Max = max, Step = step, Decimals = decimals, Suffix = suffix, Margin = new Thickness(0, 0, 8, 0) };
        // live (un-logged) feedback while dragging
        sv.Begin += () => W.BeginPropEdit();
        // During a drag the value is written straight to the clip at Local and the view updated
        // live. End then closes the edit under the row's label.
        sv.Changed += v => { if (C is { } c) { ClipParams.Set(c, param, v, Local); W.PropLive(); } };
        sv.End += () => W.EndPropEdit(label);
        // A committed value is applied as a single named action, separate from the drag path.
        sv.Committed += v => W.Do(label, () => { if (C is not { } c) return false; ClipParams.Set(c, param, v, Local); return true; });
        Grid.SetColumn(sv, 2); g.Children.Add(sv);

        var keys = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var prevB = new Button { Style = UIx.R<Style>("IconBtn"), Width = 20, Height = 22, Content = new Ico("prevkey", 12), ToolTip = "Previous keyframe" };
        var keyIco = new Ico("keyframe", 13);
        var addB = new Button { Style = UIx.R<Style>("IconBtn"), Width = 22, Height = 22, Content = keyIco, ToolTip = "Add / remove keyframe (right-click for easing)" };
        var nextB = new Button { Style = UIx.R<Style>("IconBtn"), Width = 20, Height = 22, Content = new Ico("nextkey", 12), ToolTip = "Next keyframe" };
        // NeighbourKey returns clip-local time, so the clip start is added to seek in the
        // sequence: a key at 30 in a clip starting at 200 seeks to 230.
        prevB.Click += (_, _) => { if (C is { } c && ClipParams.NeighbourKey(c, param, Local, false) is { } t) W.SeekTo(c.Start + t); };
        nextB.Click += (_, _) => { if (C is { } c && ClipParams.NeighbourKey(c, param, Local, true) is { } t) W.SeekTo(c.Start + t); };
        addB.Click += (_, _) => W.Do("Keyframe", () =>
        {
            if (C is not { } c) return false;
            // Toggles the key. If one already exists at the playhead it is removed and its result
            // returned. Otherwise a key is added holding the param's current value there.
            if (ClipParams.HasKeyAt(c, param, Local)) return ClipParams.RemoveKeyAt(c, param, Local);
            ClipParams.AddKey(c, param, Local, ClipParams.Get(c, param, Local));
            return true;
        });
        var cm = new ContextMenu();
        // The chosen easing is applied to every keyframe of this param, not just the one at the
        // playhead.
        foreach (var (name, ease) in new[] { ("Linear", Interp.Linear), ("Ease In / Out", Interp.Smooth), ("Hold", Interp.Hold) })
            cm.Items.Add(UIx.Item(name, () => W.Do("Keyframe Easing", () =>
            { if (C is not { } c || !c.Keys.TryGetValue(param, out var ks)) return false; foreach (var k in ks) k.Ease = ease; return true; })));
        addB.ContextMenu = cm;
        keys.Children.Add(prevB); keys.Children.Add(addB); keys.Children.Add(nextB);
        Grid.SetColumn(keys, 3); g.Children.Add(keys);

        // Double-clicking the label resets the param as one named action.
        l.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) W.Do("Reset " + label, () => { if (C is not { } c) return false; ClipParams.Reset(c, param); return true; }); };
        l.ToolTip = "Double-click to reset";
        into.Children.Add(g);
        var accent = UIx.R<Brush>("Accent");
        _refresh.Add(() =>
        {
            if (C is not { } c) return;
            // The value shown is the param evaluated at the playhead, so animated values follow
            // playback.
            sv.Value = ClipParams.Get(c, param, Local);
            bool anim = c.IsKeyed(param);
            watch.IsChecked = anim;
            watchIco.Foreground = anim ? accent : UIx.R<Brush>("Text3");
            // Hidden, unlike Collapsed, keeps the navigator column's space, so rows stay aligned
            // whether or not a param is animated.
            keys.Visibility = anim ? Visibility.Visible : Visibility.Hidden;
            keyIco.Fill = ClipParams.HasKeyAt(c, param, Local) ? accent : null;   // Premiere: solid diamond on a key
        });
    }

    void HookColor(ColorSwatch sw, string name, Action<Clip, string> set)
    {
        // Each swatch gets its own flag through the closure. The first live change opens an edit,
        // and the commit closes it. A commit with no prior change does nothing.
        bool began = false;
        sw.ColorChanged += hex => { if (!began) { W.BeginPropEdit(); began = true; } if (C is { } c) { set(c, hex); W.PropLive(); } };
        sw.ColorCommitted += hex => { if (began) { began = false; W.EndPropEdit(name); } };
    }

    void TitleSection(Clip c)
    {
        // Assigns a new TitleStyle to the clip when it has none, so the controls below always have
        // an object to read.
        var t = c.Title ??= new TitleStyle();
        var sec = Section("Text", "text");
        var text = new TextBox { Text = t.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, FontSize = 13, Margin = new Thickness(0, 4, 0, 6), VerticalContentAlignment = VerticalAlignment.Top };
        string? before = null;
        // The text at focus time is kept in before. A non-null value marks an edit in progress,
        // and TextChanged writes to the clip only while one is open.
        text.GotKeyboardFocus += (_, _) => { W.BeginPropEdit(); before = t.Text; };
        text.TextChanged += (_, _) => { if (C?.Title is not { } tt || before == null) return; tt.Text = text.Text; W.PropLive(); };
        // The edit is closed once, on losing focus, under the name Edit Text.
        text.LostKeyboardFocus += (_, _) => { if (before != null) { before = null; W.EndPropEdit("Edit Text"); } };
        sec.Children.Add(text);

        if (_fonts == null)
            _fonts = System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(s => s).ToList();
        var font = new ComboBox { Width = 180, ItemsSource = _fonts, SelectedItem = t.Font, IsTextSearchEnabled = true };
        // The initial SelectedItem is set before the handler is attached, so only user choices
        // produce a Font action.
        font.SelectionChanged += (_, _) => TitleEdit("Font", x => x.Font = font.SelectedItem as string);
        sec.Children.Add(Row("Font", font));

        var size = new ScrubValue { Min = 4, Max = 1000, Step = 0.5, Decimals = 0, Suffix = " px", Value = t.Size };
        size.Begin += () => W.BeginPropEdit();
        size.Changed += v => { if (C?.Title is { } x) { x.Size = v; W.PropLive(); } };
        size.End += () => W.EndPropEdit("Font Size");
        size.Committed += v => TitleEdit("Font Size", x => x.Size = v);
        sec.Children.Add(Row("Size", size));

        var styleRow = new StackPanel { Orientation = Orientation.Horizontal };
        var bold = new System.Windows.Controls.Primitives.ToggleButton { Style = UIx.R<Style>("Segment"), Content = new TextBlock { Text = "B", FontWeight = FontWeights.Bold }, IsChecked = t.Bold, ToolTip = "Bold" };
        var italic = new System.Windows.Controls.Primitives.ToggleButton { Style = UIx.R<Style>("Segment"), Content = new TextBlock { Text = "I", FontStyle = FontStyles.Italic }, IsChecked = t.Italic, ToolTip = "Italic" };
        bold.Click += (_, _) => TitleEdit("Bold", x => x.Bold = bold.IsChecked == true);
        italic.Click += (_, _) => TitleEdit("Italic", x => x.Italic = italic.IsChecked == true);
        styleRow.Children.Add(bold); styleRow.Children.Add(italic);
        styleRow.Children.Add(new Border { Width = 10 });
        var align = UIx.SegGroup(new[] { ((object)"Left", "Align left"), ("Center", "Center"), ("Right", "Align right") },
            t.Align, i => TitleEdit("Align", x => x.Align = i));
        align.Margin = new Thickness(0);
        styleRow.Children.Add(align);
        sec.Children.Add(Row("Style", styleRow));

        var fill = new ColorSwatch(t.Color);
        // Relies on the clip's title being present, which the assignment at the top of this method
        // ensures for the clip shown.
        HookColor(fill, "Text Color", (x, hex) => x.Title!.Color = hex);
        sec.Children.Add(Row("Fill", fill));

        var strokeRow = new StackPanel { Orientation = Orientation.Horizontal };
        var strokeC = new ColorSwatch(t.StrokeColor);
        HookColor(strokeC, "Stroke Color", (x, hex) => x.Title!.StrokeColor = hex);
        // Stroke width uses the same drag-then-commit pattern as Size, from 0 to 60 px.
        var strokeW = new ScrubValue { Min = 0, Max = 60, Step = 0.1, Decimals = 1, Suffix = " px", Value = t.StrokeWidth, Margin = new Thickness(8, 0, 0, 0) };
        strokeW.Begin += () => W.BeginPropEdit();
        strokeW.Changed += v => { if (C?.Title is { } x) { x.StrokeWidth = v; W.PropLive(); } };
        strokeW.End += () => W.EndPropEdit("Stroke Width");
        strokeW.Committed += v => TitleEdit("Stroke Width", x => x.StrokeWidth = v);
        strokeRow.Children.Add(strokeC); strokeRow.Children.Add(strokeW);
        sec.Children.Add(Row("Stroke", strokeRow));

        var shadow = new CheckBox { Content = "Drop shadow", IsChecked = t.Shadow, Foreground = UIx.R<Brush>("Text2") };
        shadow.Click += (_, _) => TitleEdit("Shadow", x => x.Shadow = shadow.IsChecked == true);
        sec.Children.Add(Row("", shadow));

        var boxRow = new StackPanel { Orientation = Orientation.Horizontal };
        // The checkbox turns the background box on or off, and the swatch beside it sets its
        // color.
        var box = new CheckBox { Content = "Background", IsChecked = t.Box, Foreground = UIx.R<Brush>("Text2"), VerticalAlignment = VerticalAlignment.Center };
        box.Click += (_, _) => TitleEdit("Background", x => x.Box = box.IsChecked == true);
        var boxC = new ColorSwatch(t.BoxColor);
        HookColor(boxC, "Background Color", (x, hex) => x.Title!.BoxColor = hex);
        boxRow.Children.Add(box); boxRow.Children.Add(boxC);
        sec.Children.Add(Row("", boxRow));

        var presets = new WrapPanel { Margin = new Thickness(26, 4, 0, 4) };
        // Presets are handed to W.TitlePreset as key strings.
        presets.Children.Add(SmallButton("Lower third", () => W.TitlePreset("lower")));
        presets.Children.Add(SmallButton("Big centered", () => W.TitlePreset("center")));
        presets.Children.Add(SmallButton("Subtitle", () => W.TitlePreset("subtitle")));
        sec.Children.Add(presets);
    }

    /// <summary>
    /// Does nothing and reports no change when the clip or its title is gone.
    /// </summary>
    void TitleEdit(string name, Action<TitleStyle> set) => W.Do(name, () =>
    { if (C?.Title is not { } t) return false; set(t); return true; });

    void EffectSection(Clip c, Effect e, int index)
    {
        // def is null for an effect type the registry does not know. That section still shows its
        // header and buttons, under the raw type name, but no params.
        var def = Render.Fx.Get(e.Type);
        string id = e.Id;   // capture — index can change under us
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        var en = new System.Windows.Controls.Primitives.ToggleButton { Style = UIx.R<Style>("IconBtn"), Width = 24, Height = 24, Content = new Ico(e.Enabled ? "eye" : "eyeoff", 14), IsChecked = false, ToolTip = "Enable / bypass effect" };
        en.Click += (_, _) => W.Do("Toggle Effect", () => { if (C is not { } x || x.Effects.FirstOrDefault(f => f.Id == id) is not { } f) return false; f.Enabled = !f.Enabled; return true; });
        // Disabled for the first effect, since there is nothing above it.
        var up = new Button { Style = UIx.R<Style>("IconBtn"), Width = 24, Height = 24, Content = new Ico("up", 14), ToolTip = "Move up (effects apply top to bottom)", IsEnabled = index > 0 };
        up.Click += (_, _) => W.Do("Reorder Effects", () =>
        { if (C is not { } x) return false; int i = x.Effects.FindIndex(f => f.Id == id); if (i <= 0) return false; (x.Effects[i], x.Effects[i - 1]) = (x.Effects[i - 1], x.Effects[i]); return true; });
        var reset = ResetButton(() => W.Do("Reset Effect", () =>
        { if (C is not { } x || x.Effects.FirstOrDefault(f => f.Id == id) is not { } f) return false; f.P.Clear();
          foreach (var k in x.Keys.Keys.Where(k => k.StartsWith("fx." + id + ".")).ToList()) x.Keys.Remove(k); return true; }));
        var del = new Button { Style = UIx.R<Style>("IconBtn"), Width = 24, Height = 24, Content = new Ico("trash", 14), ToolTip = "Remove effect" };
        del.Click += (_, _) => W.Do("Remove Effect", () =>
        { if (C is not { } x) return false; foreach (var k in x.Keys.Keys.Where(k => k.StartsWith("fx." + id + ".")).ToList()) x.Keys.Remove(k); return x.Effects.RemoveAll(f => f.Id == id) > 0; });
        head.Children.Add(en); head.Children.Add(up); head.Children.Add(reset); head.Children.Add(del);

        // The collapse key combines type and list position, so collapse state follows the slot
        // rather than the effect instance.
        var sec = Section(def?.Name ?? e.Type, "fx." + e.Type + index, head);
        // A bypassed effect's controls are dimmed to half opacity.
        if (!e.Enabled) sec.Opacity = 0.5;
        if (def == null) return;
        foreach (var (pn, pl, pmin, pmax, _) in def.Params)
        {
            double range = pmax - pmin;
            // Step and precision come from the param's range. A range of 0..1 gives a 0.0025 step
            // and 2 decimals, while -100..100 gives 0.5 and 1 decimal. The key fx.{id}.{name}
            // matches the prefix used by reset and remove.
            Param(sec, pl, "fx." + id + "." + pn, pmin, pmax, range / 400, range <= 10 ? 2 : 1, "");
        }
        if (def.HasColor)
        {
            // A fixed default color is shown when the effect has none. Picking from the monitor
            // commits the picked color as one Key Color action.
            var sw = new ColorSwatch(e.Color ?? "#FF00B140") { PickFromMonitor = () => W.PickColor(hex => W.Do("Key Color", () => { if (C?.Effects.FirstOrDefault(f => f.Id == id) is not { } f) return false; f.Color = hex; return true; })) };
            HookColor(sw, "Key Color", (x, hex) => { var f = x.Effects.FirstOrDefault(f => f.Id == id); if (f != null) f.Color = hex; });
            sec.Children.Add(Row("Key Color", sw));
        }
        // Effects with no params get a hint line so the section is not left empty.
        if (def.Params.Length == 0) sec.Children.Add(new TextBlock { Text = "No settings — toggle the eye to bypass.", Foreground = UIx.R<Brush>("Text3"), FontSize = 11.5, Margin = new Thickness(26, 2, 0, 4) });
    }
}
