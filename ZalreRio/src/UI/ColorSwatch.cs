using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalreRio.UI;

/// <summary>
/// Colour well: the colour over a checkerboard (so alpha shows). A click opens a popup with a hex box
/// and a few preset swatches. <see cref="ColorChanged"/> fires live while choosing; <see cref="ColorCommitted"/>
/// fires once when the popup closes after a change. Esc puts the original back through both. Colours are "#AARRGGBB".
/// </summary>
public sealed class ColorSwatch : FrameworkElement
{
    /// <summary>White, black and the clip label colours.</summary>
    static readonly string[] Presets = { "#FFFFFFFF", "#FF000000", "#FF8E5FD6", "#FF5468D8", "#FF2FA383", "#FFB28DE0",
        "#FF38BDF8", "#FF3E8E41", "#FFE0569C", "#FFF2A33A", "#FFE6C229", "#FFE5484D" };
    string _hex, _original = "";
    /// <summary>Set by the first ColorChanged of an open popup; only then does closing commit.</summary>
    bool _dirty;
    Popup? _popup;
    static ImageBrush? _checker;

    public event Action<string>? ColorChanged;
    public event Action<string>? ColorCommitted;
    /// <summary>When set, the popup shows an eyedropper button that closes it and calls this.</summary>
    public Action? PickFromMonitor;

    public ColorSwatch(string? hex)
    {
        _hex = Normalize(hex) ?? "#FFFFFFFF";
        Width = 28; Height = 20; Cursor = Cursors.Hand; VerticalAlignment = VerticalAlignment.Center; ToolTip = _hex;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var r = new Rect(.5, .5, Math.Max(0, ActualWidth - 1), Math.Max(0, ActualHeight - 1));
        dc.DrawRoundedRectangle(_checker ??= UIx.Checker(4), null, r, 4, 4);
        dc.DrawRoundedRectangle(new SolidColorBrush(ToColor(_hex)), new Pen(UIx.R<Brush>("Line2") ?? Brushes.Gray, 1), r, 4, 4);
    }

    // Handled so a row that holds the swatch does not act on the same click. Only a press seen here
    // opens: the press that closes the open popup goes to the popup, so its release must not reopen it.
    bool _pressed;
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { base.OnMouseLeftButtonDown(e); e.Handled = true; _pressed = true; }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { base.OnMouseLeftButtonUp(e); e.Handled = true; if (_pressed) Open(); _pressed = false; }

    void Open()
    {
        if (_popup != null) return;
        _original = _hex; _dirty = false;
        var box = new TextBox { Text = _hex, Width = 104, FontSize = 12, Padding = new Thickness(6, 3, 6, 3), FontFamily = new FontFamily("Cascadia Mono, Consolas") };
        // Every readable entry is a live change; Enter ends the choice.
        box.TextChanged += (_, _) => { if (Normalize(box.Text) is { } h && h != _hex) Set(h); };
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _popup!.IsOpen = false; e.Handled = true; } };
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (PickFromMonitor is { } pick)
        {
            var eye = new Button { Style = UIx.R<Style>("IconBtn"), Content = new Ico("eyedropper", 16), ToolTip = "Pick from the Program monitor", Margin = new Thickness(6, 0, 0, 0) };
            // The popup closes (and commits any change) before the pick is armed.
            eye.Click += (_, _) => { _popup!.IsOpen = false; pick(); };
            DockPanel.SetDock(eye, Dock.Right);
            top.Children.Add(eye);
        }
        top.Children.Add(box);
        var wells = new WrapPanel { Width = 6 * 22 };
        foreach (var hex in Presets)
        {
            var b = new Border { Width = 18, Height = 18, Margin = new Thickness(2), CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(ToColor(hex)),
                BorderBrush = UIx.R<Brush>("Line2"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, ToolTip = hex };
            // A preset click is a whole choice: change, then close (which commits).
            b.MouseLeftButtonUp += (_, _) => { if (hex != _hex) Set(hex); _popup!.IsOpen = false; };
            wells.Children.Add(b);
        }
        var panel = new StackPanel(); panel.Children.Add(top); panel.Children.Add(wells);
        var card = UIx.Card(panel, 8, "Bg2"); card.Padding = new Thickness(10);
        card.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            if (_dirty) Set(_original);
            _popup!.IsOpen = false; e.Handled = true;
        };
        _popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = card };
        _popup.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        _popup.Closed += (_, _) =>
        {
            _popup = null;
            if (_dirty) { _dirty = false; ColorCommitted?.Invoke(_hex); }
        };
        _popup.IsOpen = true;
    }

    void Set(string hex)
    {
        _hex = hex; ToolTip = hex; _dirty = true; InvalidateVisual();
        ColorChanged?.Invoke(hex);
    }

    /// <summary>"#RRGGBB" or "#AARRGGBB" (the '#' optional) as "#AARRGGBB"; null when unreadable.</summary>
    static string? Normalize(string? s)
    {
        s = s?.Trim().TrimStart('#');
        if (s is not { Length: 6 or 8 } || !uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _)) return null;
        return "#" + (s.Length == 6 ? "FF" : "") + s.ToUpperInvariant();
    }
    static Color ToColor(string hex)
    {
        uint v = uint.Parse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }
}
