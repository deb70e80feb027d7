/*
 * Builds themed WPF controls for the editor's panels, taking every brush and style from
 * application resources by key through R. OptSlider and SliderRow each pair a slider with a text
 * box: moving the slider rewrites the box and calls onChange, and committing the box sets the
 * slider. OptSlider can show its readout through a display curve. Seg and SegGroup make toggle
 * buttons that act as one exclusive choice. DropButton and SetDropText share the label through the
 * button's Tag. Item, Card and Checker build menu items, bordered cards and a checkerboard brush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalreRio.UI;

public static class UIx
{
    /// <summary>
    /// Returns null when the key is missing or the resource is not a T, so a missing brush leaves
    /// the property unset rather than throwing.
    /// </summary>
    public static T R<T>(string key) where T : class => Application.Current.TryFindResource(key) as T;

    public static TextBlock Label(string t, double size = 12, string brush = "Text2", FontWeight? weight = null) => new()
    {
        Text = t, FontSize = size, Foreground = R<Brush>(brush), FontWeight = weight ?? FontWeights.Normal,
        VerticalAlignment = VerticalAlignment.Center
    };

    public static Border VDivider() => new()
    {
        Width = 1, Height = 22, Background = R<Brush>("Line2"), Margin = new Thickness(10, 0, 10, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>Slider + numeric box pair in one horizontal row: label, slider, then the value box.
    /// The box shows the value through an optional display curve; typing a value sets the slider.</summary>
    public static FrameworkElement OptSlider(string label, double min, double max, double value,
        Action<double> onChange, string suffix = "", int decimals = 0, double width = 110,
        Func<double, double> toDisplay = null)
    {
        // identity display curve by default
        bool identity = toDisplay == null;
        // identity is recorded before the default is filled in, because once this line runs
        // toDisplay is never null.
        toDisplay ??= v => v;
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0) };
        row.Children.Add(Label(label, 12, "Text3"));
        // Set only while the slider handler writes the box text; a ValueChanged raised in that
        // window is ignored.
        bool updating = false;
        var s = new Slider { Minimum = min, Maximum = max, Value = value, Width = width,
            Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var box = new TextBox { Width = 52, Padding = new Thickness(6, 3, 6, 3), FontSize = 12,
            Text = Fmt(toDisplay(value), decimals) + suffix,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        // onChange runs after the readout is updated, also when Commit sets s.Value, so typed
        // values reach the caller through this handler.
        s.ValueChanged += (_, e) => { if (updating) return; updating = true;
            box.Text = Fmt(toDisplay(e.NewValue), decimals) + suffix; updating = false; onChange(e.NewValue); };
        void Commit()
        {
            // The suffix is stripped before parsing, e.g. "12 dB" with suffix " dB" becomes "12";
            // Replace removes every occurrence.
            string t = (string.IsNullOrEmpty(suffix) ? box.Text : box.Text.Replace(suffix, "")).Trim();
            // Invariant culture is tried first so "1.5" always parses; the current-culture retry
            // accepts a local form such as "1,5" where the comma is the decimal mark.
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ||
                double.TryParse(t, out d))
            {
                // The typed value is what the readout shows. For a non-identity display curve, scan the
                // slider range for the value whose readout comes closest.
                double val = d;
                // Only the default curve is the identity; any curve the caller gives takes the
                // scan below.
                if (!identity)
                {
                    // The scan checks 401 evenly spaced points, both ends included, and keeps the
                    // first with the smallest readout error. For 0..100 the points are 0.25 apart,
                    // so the result is only as precise as that step.
                    double best = min, bestErr = double.MaxValue;
                    for (int i = 0; i <= 400; i++)
                    {
                        double v = min + (max - min) * i / 400.0;
                        double e = Math.Abs(toDisplay(v) - d);
                        if (e < bestErr) { bestErr = e; best = v; }
                    }
                    val = best;
                }
                // If the clamped value equals the current one, ValueChanged does not fire and
                // onChange is not called.
                s.Value = Math.Clamp(val, min, max);
            }
            // The box is always rewritten from the slider, so text that does not parse reverts to
            // the current value.
            box.Text = Fmt(toDisplay(s.Value), decimals) + suffix;
        }
        // Enter commits and clears keyboard focus; Handled stops other handlers from acting on the
        // key.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); Keyboard.ClearFocus(); e.Handled = true; } };
        box.LostKeyboardFocus += (_, _) => Commit();
        row.Children.Add(s); row.Children.Add(box);
        // The slider rides in Tag so callers holding only the row can reach it.
        row.Tag = s;
        return row;
    }
    /// <summary>
    /// decimals 0 gives format "0" (rounds to a whole number); 2 gives "0.00", so 3.14159 shows as
    /// "3.14". Invariant culture matches the first parse that Commit tries.
    /// </summary>
    static string Fmt(double v, int decimals) => v.ToString(decimals == 0 ? "0" : "0." + new string('0', decimals),
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Widget-panel row: label and value box on top, full-width slider below.
    /// Returns the slider too; double-clicking the label resets to the initial value.</summary>
    public static (FrameworkElement row, Slider s) SliderRow(string label, double min, double max, double value,
        Action<double> onChange, int decimals = 0, string suffix = "", double width = 340)
    {
        var grid = new Grid { Width = width, Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // scene rows: name left, number right
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // track, its own line
        var l = Label(label, 12.5, "Text2");
        grid.Children.Add(l);
        var box = new TextBox { Width = 64, Padding = new Thickness(6, 3, 6, 3), FontSize = 12,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Text = Fmt(value, decimals) + suffix, Margin = new Thickness(0, 0, 0, 4) };
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        var s = new Slider { Minimum = min, Maximum = max, Value = value,
            Margin = new Thickness(0, 2, 0, 0) };
        // For example, 3..12 with no decimals snaps to whole ticks; a range such as 0..100 slides
        // freely.
        if (max - min <= 20 && decimals == 0)          // discrete widgets (facet count): real snap, not pixel snap
        { s.TickFrequency = 1; s.IsSnapToTickEnabled = true; }
        Grid.SetRow(s, 1); Grid.SetColumnSpan(s, 2);
        grid.Children.Add(s);
        bool upd = false;
        // Same two-way sync as OptSlider but without a display curve, so the box shows the raw
        // slider value.
        s.ValueChanged += (_, e) => { if (upd) return; upd = true; box.Text = Fmt(e.NewValue, decimals) + suffix; upd = false; onChange(e.NewValue); };
        void Commit()
        {
            // Same suffix stripping and culture fallback as OptSlider; here Enter commits but
            // keeps focus in the box.
            string t = (string.IsNullOrEmpty(suffix) ? box.Text : box.Text.Replace(suffix, "")).Trim();
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || double.TryParse(t, out d)) s.Value = Math.Clamp(d, min, max);
            box.Text = Fmt(s.Value, decimals) + suffix;
        }
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); e.Handled = true; } };
        box.LostKeyboardFocus += (_, _) => Commit();
        // def holds the starting value. Setting s.Value on a double-click runs ValueChanged, which
        // updates the box and calls onChange.
        double def = value;
        l.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) s.Value = def; };
        l.ToolTip = "Double-click to reset";
        return (grid, s);
    }

    public static ToggleButton Seg(object content, bool isChecked, Action onClick, string tip = null)
    {
        var b = new ToggleButton { Content = content, IsChecked = isChecked, Style = R<Style>("Segment"), ToolTip = tip };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Wrap a set of Seg buttons into a mutually-exclusive group (one always selected).</summary>
    public static Border SegGroup(IEnumerable<(object content, string tip)> items, int selected, Action<int> onSelect)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var list = new List<ToggleButton>();
        int i = 0;
        foreach (var (content, tip) in items)
        {
            // idx copies the counter, so each click lambda keeps its own index rather than the
            // final value of i.
            int idx = i++;
            // b is declared first so the lambda can compare against its own button. Clicking an
            // already checked ToggleButton unchecks it, but the loop sets it back, so one button
            // stays selected.
            ToggleButton b = null;
            b = Seg(content, idx == selected, () =>
            {
                foreach (var x in list) x.IsChecked = x == b;
                onSelect(idx);
            }, tip);
            list.Add(b);
            panel.Children.Add(b);
        }
        // The button list rides in Tag so callers can change the selection later.
        return new Border { Child = panel, Background = R<Brush>("Bg0"), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(2), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), Tag = list };
    }

    /// <summary>Drop-down button: click shows a context menu anchored to the button.</summary>
    public static Button DropButton(string text, Func<ContextMenu> build, double minWidth = 120)
    {
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Foreground = R<Brush>("Text") };
        var content = new DockPanel { MinWidth = minWidth - 20, LastChildFill = true };
        var caret = new Ico("chev-down", 14) { Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(caret, Dock.Right);
        content.Children.Add(caret);
        content.Children.Add(label);
        // Tag holds the label TextBlock so SetDropText can change the text without rebuilding the
        // content.
        var b = new Button { Content = content, Style = R<Style>("Secondary"), Padding = new Thickness(10, 4, 8, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center,
            Tag = label };
        b.Click += (_, _) =>
        {
            // The menu is built anew on each click, so its items reflect state at that moment.
            var menu = build();
            menu.PlacementTarget = b;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        };
        return b;
    }

    public static void SetDropText(Button b, string text)
    {
        if (b.Tag is TextBlock tb) tb.Text = text;
    }

    public static MenuItem Item(string header, Action click, string gesture = null, string icon = null, bool isChecked = false)
    {
        // A null gesture becomes an empty string.
        var m = new MenuItem { Header = header, InputGestureText = gesture ?? "", IsChecked = isChecked };
        if (icon != null) m.Icon = new Ico(icon, 15);
        if (click != null) m.Click += (_, _) => click();
        return m;
    }

    public static Border Card(UIElement child, double radius = 12, string bg = "Bg2") => new()
    {
        Child = child, Background = R<Brush>(bg), CornerRadius = new CornerRadius(radius),
        BorderBrush = R<Brush>("Line"), BorderThickness = new Thickness(1)
    };

    /// <summary>Checkerboard alpha-preview pattern brush.</summary>
    public static ImageBrush Checker(double cell = 8, bool dark = true)
    {
        // Two colours per theme, given as packed ARGB values that match the Bgra32 byte order on
        // little-endian machines.
        uint a = dark ? 0xFF2A2E38u : 0xFFFFFFFFu, b = dark ? 0xFF20232Bu : 0xFFD4D8DFu;
        // Laid out as a, b / b, a, a 2×2 checker; the stride is 2 pixels × 4 bytes.
        var p = new[] { a, b, b, a };
        var bmp = BitmapSource.Create(2, 2, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, p, 2 * 4);
        bmp.Freeze();
        // The viewport maps the 2-pixel bitmap onto a tile of cell×2 units, so cell 8 gives a
        // 16×16 tile of four 8-unit squares.
        var brush = new ImageBrush(bmp)
        {
            TileMode = TileMode.Tile,
            Viewport = new System.Windows.Rect(0, 0, cell * 2, cell * 2),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill
        };
        // Nearest-neighbour scaling keeps square edges sharp instead of blurring the 2-pixel
        // source.
        RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
        // Freezing makes the brush read-only and usable across threads.
        brush.Freeze();
        return brush;
    }
}
