using System.Windows;
using System.Windows.Media;

namespace ZalreRio.UI;

/// <summary>Audio level meters: two vertical peak bars (left, right) on a −60..0 dB scale.</summary>
public sealed class Meters : FrameworkElement
{
    float _l, _r;

    public Meters() { Width = 28; Margin = new Thickness(4, 8, 4, 8); ToolTip = "Audio levels"; }

    /// <summary>Linear peaks 0..1; redraws only when they change.</summary>
    public void Update(float l, float r)
    {
        if (l == _l && r == _r) return;
        _l = l; _r = r;
        InvalidateVisual();
    }

    static readonly Brush Low = Frozen(0x3E, 0xC7, 0x6A), Mid = Frozen(0xE6, 0xC2, 0x29), High = Frozen(0xE5, 0x48, 0x4D);
    static Brush Frozen(byte r, byte g, byte b) { var s = new SolidColorBrush(Color.FromRgb(r, g, b)); s.Freeze(); return s; }

    protected override void OnRender(DrawingContext dc)
    {
        double w = (ActualWidth - 4) / 2, h = ActualHeight;
        var bg = UIx.R<Brush>("Bg3") ?? Brushes.DimGray;
        for (int i = 0; i < 2; i++)
        {
            double x = i * (w + 4);
            dc.DrawRectangle(bg, null, new Rect(x, 0, w, h));
            double peak = i == 0 ? _l : _r;
            if (peak <= 0) continue;
            double db = 20 * Math.Log10(peak);
            double f = Math.Clamp((db + 60) / 60, 0, 1);
            // Green up to −12 dB, yellow up to −3 dB, red above.
            var brush = db > -3 ? High : db > -12 ? Mid : Low;
            dc.DrawRectangle(brush, null, new Rect(x, h * (1 - f), w, h * f));
        }
    }
}
