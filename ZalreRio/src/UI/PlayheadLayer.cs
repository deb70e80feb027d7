/*
 * Draws the playhead over the timeline: a vertical line from the marker's tip to the bottom edge,
 * and a filled five-point marker above it at Timeline.X(Frame). Nothing is drawn without a
 * sequence, or when the position lies left of the track header or past the right edge.
 */
using System.Windows; using System.Windows.Media; using ZalreRio.Core;
namespace ZalreRio.UI;
/// <summary>Playhead: a vertical line with a head marker drawn over the timeline; it takes no input.</summary>
public sealed class PlayheadLayer : FrameworkElement
{
    public TimelineView Timeline;
    public long Frame;
    public PlayheadLayer() => IsHitTestVisible = false;   // all input underneath
    protected override void OnRender(DrawingContext dc)
    {
        if (Timeline?.Host?.Seq == null) return;
        // Rounding and adding 0.5 centres the thin line on a pixel column, so it stays crisp.
        double x = System.Math.Round(Timeline.X(Frame)) + 0.5;
        if (x < TimelineView.HeaderW || x > ActualWidth) return;
        dc.DrawLine(new Pen(Ph, 1.4), new Point(x, 28), new Point(x, ActualHeight));
        var g = new StreamGeometry();
        using (var c = g.Open()) { c.BeginFigure(new Point(x - 7, 4), true, true); c.LineTo(new Point(x + 7, 4), true, false);
            c.LineTo(new Point(x + 7, 16), true, false); c.LineTo(new Point(x, 28), true, false);
            c.LineTo(new Point(x - 7, 16), true, false); }
        dc.DrawGeometry(Ph, null, g);
    }
    static readonly Brush Ph = new SolidColorBrush(Color.FromRgb(77,157,255));
}
