/*
 * Draws a named vector icon from path data drawn on a 24×24 grid, scaled to fit and centred within
 * the element. Geo turns a name into a frozen, cached Geometry, and OnRender strokes it with a pen
 * in Foreground colour and, for some names, fills it too; any change to these properties triggers
 * a re-render.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ZalreRio.UI;

/// <summary>Vector icon (data at 24×24 viewBox, stroke geometry).
/// Colour / thickness / fill are dependency properties so they fully respond to
/// Theme and selection-state changes (recoloured at the property level).</summary>
public sealed class Ico : FrameworkElement
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Ico), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(Ico), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(Ico), new FrameworkPropertyMetadata(1.6, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(Ico), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Explicit solid fill — overrides <c>Icons.Filled</c>, which paints the geometry
    /// with <see cref="Foreground"/>.</summary>
    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    public Ico() { Width = 18; Height = 18; SnapsToDevicePixels = true; }
    public Ico(string kind, double size = 18) : this() { Kind = kind; Width = size; Height = size; }

    /// <summary>
    /// Only successfully parsed names are stored; unknown or empty names are looked up again on
    /// every call.
    /// </summary>
    static readonly Dictionary<string, Geometry?> Cache = new();
    public static Geometry? Geo(string kind)
    {
        if (string.IsNullOrEmpty(kind) || !Icons.Data.TryGetValue(kind, out var path)) return null;
        // Freezing lets one parsed Geometry be shared by every icon instance using that name.
        if (!Cache.TryGetValue(kind, out var g)) { g = Geometry.Parse(path); g.Freeze(); Cache[kind] = g; }
        return g;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var g = Geo(Kind); if (g == null) return;
        // Scale comes from the smaller side, keeping the 24×24 grid square: a 30×18 element gives
        // scale 0.75, then ox = 6 and oy = 0.
        double scale = Math.Min(ActualWidth, ActualHeight) / 24.0; if (scale <= 0) return;
        double ox = (ActualWidth - 24 * scale) / 2, oy = (ActualHeight - 24 * scale) / 2;
        var pen = new Pen(Foreground, Thickness / Math.Max(0.5, scale) * Math.Max(0.75, scale))
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        // Dashed kinds switch all caps to flat so the round caps do not fill in the gaps between
        // dashes.
        if (Icons.Dashed.Contains(Kind)) { pen.DashStyle = new DashStyle(new[] { 1.6d, 1.6d }, 0); pen.DashCap = PenLineCap.Flat; pen.StartLineCap = pen.EndLineCap = PenLineCap.Flat; }
        // The translate is pushed before the scale, so ox and oy stay in element units rather than
        // being scaled.
        dc.PushTransform(new TranslateTransform(ox, oy));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // Dividing by scale cancels the scale transform, so the stroke renders at Thickness units:
        // at scale 0.75, 1.6 becomes about 2.13 grid units.
        pen.Thickness = Thickness / scale;
        // An explicit Fill comes first, then Foreground for Filled kinds; otherwise the shape is
        // only stroked.
        dc.DrawGeometry(Fill ?? (Icons.Filled.Contains(Kind) ? Foreground : null), pen, g);
        dc.Pop(); dc.Pop();
    }
}
