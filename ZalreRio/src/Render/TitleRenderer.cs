using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalreRio.Core;

namespace ZalreRio.Render;

// Title clips: WPF text rendered once per (style, scale) into a straight-alpha BGRA buffer sized
// to the text (plus its box, stroke and shadow). The compositor places that buffer like any other
// source at unit 1, so k must already be the canvas scale.
public static class TitleRenderer
{
    private static readonly ConcurrentDictionary<string, (uint[]? px, int w, int h)> Cache = new();

    /// <summary>
    /// The playback thread, export workers and the UI thread all ask for titles, and WPF visuals
    /// need an STA thread with a dispatcher, so every render runs on this one background thread.
    /// It never waits on another thread, so a caller blocked in Invoke cannot deadlock with it.
    /// </summary>
    private static readonly Lazy<Dispatcher> Worker = new(() =>
    {
        Dispatcher? d = null;
        using var ready = new ManualResetEventSlim();
        var t = new Thread(() => { d = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.Run(); })
        { IsBackground = true, Name = "TitleRenderer" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return d!;
    });

    /// <summary>The title's pixels at k canvas pixels per sequence pixel; (null, 0, 0) for no style.
    /// The buffer is shared through the cache: callers must not change it.</summary>
    public static (uint[]? px, int w, int h) Render(TitleStyle? style, double k)
    {
        if (style == null) return (null, 0, 0);
        string key = style.Key + "@" + k.ToString("R", CultureInfo.InvariantCulture);
        if (Cache.TryGetValue(key, out var hit)) return hit;
        // The style is copied so an edit on the UI thread cannot change it mid-render.
        var st = style.Clone();
        var d = Worker.Value;
        var r = d.CheckAccess() ? Draw(st, k) : d.Invoke(() => Draw(st, k));
        // Like ImageCache, the cache is bounded by dropping everything, since typing into a title
        // makes a new key per keystroke.
        if (Cache.Count > 64) Cache.Clear();
        Cache[key] = r;
        return r;
    }

    private static (uint[]? px, int w, int h) Draw(TitleStyle s, double k)
    {
        double em = Math.Max(1, s.Size * k);
        var face = new Typeface(new FontFamily(string.IsNullOrEmpty(s.Font) ? "Segoe UI" : s.Font),
            s.Italic ? FontStyles.Italic : FontStyles.Normal, s.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        var fill = new SolidColorBrush(ParseColor(s.Color, Colors.White));
        var ft = new FormattedText(s.Text ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, em, fill, 1.0)
        {
            TextAlignment = s.Align switch { 0 => TextAlignment.Left, 2 => TextAlignment.Right, _ => TextAlignment.Center },
        };
        // Lines align inside the widest line, so the block's own width is the layout width.
        double tw = Math.Max(1, Math.Ceiling(ft.WidthIncludingTrailingWhitespace)), th = Math.Max(1, Math.Ceiling(ft.Height));
        ft.MaxTextWidth = tw;

        // The stroke sits outside the glyphs (drawn at twice the width, the fill covers the inner
        // half). The shadow falls down-right by 4% of the size with a blur of 8%.
        double stroke = Math.Max(0, s.StrokeWidth * k);
        double depth = em * .04, blur = em * .08;
        double reach = stroke + (s.Shadow ? depth + blur : 0);
        double pad = Math.Ceiling(Math.Max(s.Box ? em * .25 : 0, reach) + 1);
        int w = (int)(tw + 2 * pad), h = (int)(th + 2 * pad);

        var root = new ContainerVisual();
        if (s.Box)
        {
            var box = new DrawingVisual();
            using (var dc = box.RenderOpen())
                dc.DrawRectangle(new SolidColorBrush(ParseColor(s.BoxColor, Color.FromArgb(0xCC, 0, 0, 0))), null, new Rect(0, 0, w, h));
            root.Children.Add(box);
        }
        var text = new DrawingVisual();
        using (var dc = text.RenderOpen())
        {
            var origin = new Point(pad, pad);
            if (stroke > 0)
            {
                var pen = new Pen(new SolidColorBrush(ParseColor(s.StrokeColor, Colors.Black)), stroke * 2) { LineJoin = PenLineJoin.Round };
                dc.DrawGeometry(null, pen, ft.BuildGeometry(origin));
            }
            dc.DrawText(ft, origin);
        }
        if (s.Shadow)
            text.Effect = new DropShadowEffect { Color = Colors.Black, Direction = 315, ShadowDepth = depth, BlurRadius = blur, Opacity = .6 };
        root.Children.Add(text);

        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(root);
        var px = new uint[w * h];
        rtb.CopyPixels(px, w * 4, 0);
        // Pbgra32 → straight alpha: colour channels are divided back by alpha, rounded.
        for (int i = 0; i < px.Length; i++)
        {
            uint p = px[i], a = p >> 24;
            if (a == 0 || a == 255) continue;
            uint r = Math.Min(255, (((p >> 16) & 255) * 255 + a / 2) / a);
            uint g = Math.Min(255, (((p >> 8) & 255) * 255 + a / 2) / a);
            uint b = Math.Min(255, ((p & 255) * 255 + a / 2) / a);
            px[i] = a << 24 | r << 16 | g << 8 | b;
        }
        return (px, w, h);
    }

    /// <summary>"#AARRGGBB" or "#RRGGBB"; <paramref name="fallback"/> when missing or unreadable.</summary>
    public static Color ParseColor(string? hex, Color fallback)
    {
        var s = hex?.TrimStart('#');
        if (s is not { Length: 6 or 8 } || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return fallback;
        if (s.Length == 6) v |= 0xFF000000u;
        return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }
}
