/*
 * A WPF element that draws a sequence's tracks, clips, transitions, track headers and timecode
 * ruler, and turns mouse, wheel and drag-and-drop input into edits. Horizontal position maps to
 * frames through the sequence's Scroll and PixelsPerFrame. Vertical position maps to tracks
 * through Rows(), which stacks video tracks in reverse above a divider and audio tracks below it,
 * shifted by a private vertical scroll. OnMouseDown picks a drag mode from the tool, the hit clip
 * and the modifier keys, and OnMouseMove acts on that mode. Clip edits open with Host.BeginLive,
 * repeat Host.UpdateLive with a lambda that edits the sequence it is given, and close with
 * Host.EndLive on mouse up or lost capture. Drag-over stores a drop frame and track, which
 * OnRender draws and OnDrop consumes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalreRio.Core;
using ZalreRio.Media;
using ZalreRio.Render;

namespace ZalreRio.UI;

/// <summary>
/// All drawing happens in OnRender with no child elements, so each handler that changes what is
/// shown ends with InvalidateVisual; a new field that affects drawing needs the same call after it
/// changes.
/// </summary>
public sealed class TimelineView : FrameworkElement
{
    /// <summary>
    /// HeaderW is the width of the left header column, RulerH the height of the top ruler strip,
    /// and Divider the gap between the video and audio rows; frame mapping, row layout and every
    /// hit test offset by these.
    /// </summary>
    public const double HeaderW = 172, RulerH = 30, Divider = 8;
    /// <summary>
    /// Both typefaces are built once; the comma-separated family list lets WPF fall back to the
    /// second family when the first is not installed.
    /// </summary>
    static readonly Typeface Tf = new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    static readonly Typeface TfBold = new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    /// <summary>
    /// Every brush comes from B, which freezes it, so these statics can be shared across all
    /// renders.
    /// </summary>
    static readonly Brush BgTracks = B(0xFF0D0F14), BgTrackAlt = B(0xFF10131A), BgHeader = B(0xFF14171E), BgRuler = B(0xFF11141A);
    static readonly Brush LineBr = B(0xFF242934), TextBr = B(0xFFE8EAF0), Text2Br = B(0xFF9CA3B4), Text3Br = B(0xFF646B7D);
    static readonly Brush Accent = B(0xFF5B8CFF), AccentSoft = B(0x335B8CFF), Snap = B(0xFFFFD43B), Playhead = B(0xFF4D9DFF);
    static readonly Pen LinePen = new(LineBr, 1), WhitePen = new(Brushes.White, 2), LinkPen = new(B(0xAAFFFFFF), 1), SnapPen = new(Snap, 1.5);
    /// <summary>
    /// Maps a clip label string to its derived pair of background and header brushes. Each distinct
    /// label adds an entry, and nothing in this class removes one.
    /// </summary>
    static readonly Dictionary<string, (Brush bg, Brush top)> LabelCache = new();
    /// <summary>
    /// Per-kind pairs of body colour and header-strip colour, used by ClipColors only when a clip
    /// has no label.
    /// </summary>
    static readonly (Brush, Brush) CAudio = (B(0xFF1F6B57), B(0xFF2FA383)), CImage = (B(0xFF5B3A8E), B(0xFF8E5FD6)), CTitle = (B(0xFF8A3361), B(0xFFE0569C)),
        CColor = (B(0xFF6E5420), B(0xFFC9973A)), CAdj = (B(0xFF4A4F5C), B(0xFF8A90A0)), CVideo = (B(0xFF2F3F86), B(0xFF5468D8));
    /// <summary>
    /// Supplies the sequence, project, selection, tool and edit callbacks. While it or its Seq is
    /// null, the public and input methods return early, except the ones that dereference S
    /// directly.
    /// </summary>
    public ITimelineHost? Host;
    /// <summary>
    /// Vertical scroll in pixels, subtracted from the first row's top. Wheel and hand drags clamp
    /// it to between 0 and ContentHeight minus ActualHeight plus RulerH.
    /// </summary>
    double _vscroll;

    public TimelineView() { ClipToBounds = true; Focusable = true; FocusVisualStyle = null; AllowDrop = true; SnapsToDevicePixels = true; }
    Sequence? S => Host?.Seq;
    /// <summary>
    /// Falls back to 4 only when there is no sequence. The zoom methods keep PixelsPerFrame between
    /// 0.01 and 80, so the divisions by Ppf never divide by zero after a zoom.
    /// </summary>
    double Ppf => S?.PixelsPerFrame ?? 4;
    /// <summary>
    /// Frame to pixel, which requires a sequence. With Scroll 100 and Ppf 4, frame 110 lands at 172
    /// + 10 × 4 = 212. FrameAtX inverts it: x 212 gives 100 + 40 / 4 = 110. FrameAtX can return a
    /// fractional frame, which callers round or floor.
    /// </summary>
    public double X(double frame) => HeaderW + (frame - S!.Scroll) * Ppf;
    public double FrameAtX(double x) => S!.Scroll + (x - HeaderW) / Ppf;

    /// <summary>
    /// Screen placement of one track: Top is in control coordinates and already includes the ruler
    /// offset and the vertical scroll.
    /// </summary>
    public sealed record Row(Track Track, double Top, double Height);
    /// <summary>
    /// Builds a fresh list on each call, so RowAt and HitClip rebuild it on every mouse event.
    /// Video tracks are reversed so the last one sits at the top. With RulerH 30, no scroll and two
    /// video tracks of height 50, the second track's top is 30 and the first's is 80. The divider
    /// pushes the first audio track to 138.
    /// </summary>
    public List<Row> Rows()
    {
        var rows = new List<Row>();
        if (S == null) return rows;
        double y = RulerH - _vscroll;
        foreach (var t in S.VideoTracks.Reverse()) { rows.Add(new Row(t, y, t.Height)); y += t.Height; }
        y += Divider;
        foreach (var t in S.AudioTracks) { rows.Add(new Row(t, y, t.Height)); y += t.Height; }
        return rows;
    }
    /// <summary>
    /// Sum of all track heights plus the divider and 40 pixels of slack, used only to bound the
    /// vertical scroll.
    /// </summary>
    double ContentHeight() => S == null ? 0 : S.Tracks.Sum(t => t.Height) + Divider + 40;
    /// <summary>
    /// Uses a half-open range per row. A y inside the divider gap or below the last row gives null.
    /// </summary>
    Row? RowAt(double y) => Rows().FirstOrDefault(r => y >= r.Top && y < r.Top + r.Height);

    /// <summary>
    /// Scrolls only when the frame falls outside the band from 20 px right of the header to RulerH
    /// px before the right edge, then puts the frame 10% into the timeline width. With a timeline
    /// width of 1000 px and Ppf 4, Scroll becomes frame − 25. It does nothing while the control is
    /// narrower than the header plus 50 px.
    /// </summary>
    public void ScrollToFrame(long frame)
    {
        if (S == null || ActualWidth < HeaderW + 50) return;
        double x = X(frame); if (x < HeaderW + 20 || x > ActualWidth - RulerH)
        { S.Scroll = Math.Max(0, frame - (ActualWidth - HeaderW) * 0.1 / Ppf); InvalidateVisual(); }
    }
    /// <summary>
    /// Keeps the frame under atX in place. With atX 372, Scroll 0 and Ppf 4, f is 50. Factor 2
    /// gives Ppf 8 and Scroll 50 − 200 / 8 = 25, so frame 50 stays at 372. Near the start the clamp
    /// at 0 can move it.
    /// </summary>
    public void ZoomAround(double factor, double atX)
    {
        if (S == null) return;
        double f = FrameAtX(atX);
        S.PixelsPerFrame = Math.Clamp(S.PixelsPerFrame * factor, 0.01, 80);
        S.Scroll = Math.Max(0, f - (atX - HeaderW) / S.PixelsPerFrame);
        InvalidateVisual();
    }
    /// <summary>
    /// Treats the duration as at least ten seconds of frames and fits it into the width minus the
    /// header and a 60 px margin. At 30 fps a 100-frame sequence counts as 300 frames, and a 1132
    /// px control gives 900 / 300 = 3 px per frame.
    /// </summary>
    public void ZoomToFit()
    {
        if (S == null) return;
        long dur = Math.Max(S.Duration, (long)(S.Rate.Fps * 10));
        S.PixelsPerFrame = Math.Clamp((ActualWidth - HeaderW - 60) / dur, 0.01, 80);
        S.Scroll = 0; InvalidateVisual();
    }

    /// <summary>
    /// Splits 0xAARRGGBB into alpha, red, green and blue bytes by shifting, then freezes the brush
    /// so it can be kept in statics.
    /// </summary>
    static SolidColorBrush B(uint argb) { var b = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb)); b.Freeze(); return b; }
    /// <summary>
    /// A label is parsed as a colour, falling back to SlateBlue. The header uses that colour, and
    /// the body scales each channel to 45% through FromRgb, which drops the alpha. A parsed
    /// (200,100,0) gives a body of (90,45,0). The pair is cached per label string.
    /// </summary>
    public static (Brush bg, Brush top) ClipColors(Clip c)
    {
        if (!string.IsNullOrEmpty(c.Label))
        {
            if (!LabelCache.TryGetValue(c.Label, out var lbl))
            {
                var col = Render.TitleRenderer.ParseColor(c.Label, System.Windows.Media.Colors.SlateBlue);
                var bg = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(col.R * .45), (byte)(col.G * .45), (byte)(col.B * .45))); bg.Freeze();
                var top = new SolidColorBrush(col); top.Freeze();
                LabelCache[c.Label] = lbl = (bg, top);
            }
            return lbl;
        }
        return c.Kind switch { ClipKind.Audio => CAudio, ClipKind.Image => CImage, ClipKind.Title => CTitle, ClipKind.Color => CColor, ClipKind.Adjustment => CAdj, _ => CVideo };
    }
    /// <summary>
    /// A null string becomes empty. Text is measured at a fixed 1.0 pixels per dip.
    /// </summary>
    FormattedText Txt(string s, double size, Brush b, bool bold = false) => new(s ?? "", System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, bold ? TfBold : Tf, size, b, 1.0);

    /// <summary>
    /// Drawing order: background, then a clip to the content area. Inside it go row stripes, in/out
    /// shading, clips, transitions, the divider, the drop indicator, the marquee, the snap line and
    /// the razor preview. Headers and ruler come last so they cover content scrolled beneath them.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double W = ActualWidth, H = ActualHeight;
        dc.DrawRectangle(BgTracks, null, new Rect(0, 0, W, H));
        if (S == null) return;
        var rows = Rows();
        var sel = Host!.Selection;
        // Link ids of the selected clips, so an unselected clip sharing one gets the thinner link
        // outline.
        var linked = new HashSet<string>(S.AllClips.Where(c => sel.Contains(c.Id) && c.LinkId != null).Select(c => c.LinkId!));
        // Frame range across the visible timeline, used to skip clips that are entirely off
        // screen.
        long f0 = (long)Math.Floor(FrameAtX(HeaderW)), f1 = (long)Math.Ceiling(FrameAtX(W));

        // content area
        dc.PushClip(new RectangleGeometry(new Rect(HeaderW, RulerH, Math.Max(0, W - HeaderW), Math.Max(0, H - RulerH))));
        // The counter advances for skipped rows too, so stripe alternation follows row position
        // rather than visibility.
        int ti = 0;
        foreach (var row in rows)
        {
            // Skips rows that lie entirely below the view or entirely above the ruler.
            if (row.Top > H || row.Top + row.Height < RulerH) { ti++; continue; }
            dc.DrawRectangle(ti++ % 2 == 0 ? BgTracks : BgTrackAlt, null, new Rect(HeaderW, row.Top, W - HeaderW, row.Height));
            dc.DrawLine(LinePen, new Point(HeaderW, row.Top + row.Height - .5), new Point(W, row.Top + row.Height - .5));
        }
        // A missing in point counts as 0 and a missing out point as the duration. Shading is drawn
        // only when out is after in, and its height H from RulerH runs past the bottom into the
        // clip region.
        if (S.InPoint != null || S.OutPoint != null)
        {
            long a = S.InPoint ?? 0, b = S.OutPoint ?? S.Duration;
            if (b > a) dc.DrawRectangle(B(0x0F5B8CFF), null, new Rect(X(a), RulerH, Math.Max(0, X(b) - X(a)), H));
        }
        foreach (var row in rows)
        {
            if (row.Top > H || row.Top + row.Height < RulerH) continue;
            // Inclusive test on both ends, so a clip touching the edge of the visible range is
            // still drawn.
            foreach (var c in row.Track.Clips)
                if (c.End >= f0 && c.Start <= f1) DrawClip(dc, c, row, sel.Contains(c.Id), c.LinkId != null && linked.Contains(c.LinkId) && !sel.Contains(c.Id));
            // Transitions use a 200-frame margin beyond the visible range; DrawTransition then
            // culls by pixel position.
            foreach (var c in row.Track.Clips)
                if (c.End >= f0 - 200 && c.Start <= f1 + 200)
                {
                    // An incoming transition spans In.Frames from the clip's start.
                    if (c.In != null) DrawTransition(dc, row, c.Start, c.Start + c.In.Frames, c.In.Type);
                    if (c.Out != null)
                    {
                        // When another clip starts exactly at this clip's end, the outgoing
                        // transition is centred on the cut; otherwise it ends at the clip's end.
                        // With End 300 and 20 frames that is 290 to 310, or 280 to 300. Integer
                        // division makes 21 frames start 10 before the cut.
                        bool incoming = row.Track.Clips.Any(x => x.Start == c.End && !ReferenceEquals(x, c));
                        long s = incoming ? c.End - c.Out.Frames / 2 : c.End - c.Out.Frames;
                        DrawTransition(dc, row, s, s + c.Out.Frames, c.Out.Type);
                    }
                }
            if (row.Track.Locked) dc.DrawRectangle(new DrawingBrush(), null, new(0, 0, 0, 0)); // noop
        }
        // Fills the divider gap above the first audio row; with no audio tracks nothing is drawn.
        var audioRow = rows.FirstOrDefault(r => r.Track.Kind == TrackKind.Audio);
        if (audioRow != null) dc.DrawRectangle(B(0xFF07080B), null, new Rect(HeaderW, audioRow.Top - Divider, W - HeaderW, Divider));

        // drop indicator
        if (_dropFrame >= 0 && _dropTrack != null)
        {
            var rr = rows.FirstOrDefault(r => ReferenceEquals(r.Track, _dropTrack));
            if (rr != null) dc.DrawRoundedRectangle(B(0x555B8CFF), new Pen(Accent, 1.5), new Rect(X(_dropFrame), rr.Top + 2, Math.Max(4, _dropLen * Ppf), rr.Height - 4), 5, 5);
        }
        // marquee
        if (_drag == Drag.Marquee) dc.DrawRectangle(B(0x225B8CFF), new Pen(Accent, 1), _marquee);
        // snap line
        if (_snapLine is { } sl) dc.DrawLine(SnapPen, new Point(X(sl) + .5, RulerH), new Point(X(sl) + .5, H));
        // razor indicator
        if (Host!.Tool == EditTool.Razor && IsMouseOver && _mouse.X > HeaderW && _mouse.Y > RulerH)
        {
            var r = RowAt(_mouse.Y); long fr = RazorFrame(_mouse.X);
            var pen = new Pen(Brushes.White, 1) { DashStyle = DashStyles.Dash };
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                dc.DrawLine(pen, new Point(X(fr) + .5, RulerH), new Point(X(fr) + .5, H));
            else if (r != null)
                dc.DrawLine(pen, new Point(X(fr) + .5, r.Top), new Point(X(fr) + .5, r.Top + r.Height));
        }
        // Matches the PushClip of the content area.
        dc.Pop(); // clip

        DrawHeaders(dc, rows, H);
        DrawRuler(dc, W);
    }

    /// <summary>
    /// Pushes opacity, then a rounded clip. The clip is popped before the selection outline so the
    /// outline is not cut, and the opacity is popped last. Disabled clips draw at 35% opacity.
    /// </summary>
    void DrawClip(DrawingContext dc, Clip c, Row r, bool selected, bool linkedSelected)
    {
        double x = X(c.Start), x2 = X(c.End);
        // Inset by half a pixel and 2 px top and bottom, and at least 2 px wide so very short
        // clips still show.
        var rect = new Rect(x + .5, r.Top + 2, Math.Max(2, x2 - x - 1), r.Height - 4);
        var (bgE, topE) = ClipColors(c);
        double alpha = c.Enabled ? 1.0 : .35;
        dc.PushOpacity(alpha);
        dc.PushClip(new RectangleGeometry(rect, 4, 4));
        dc.DrawRectangle(bgE, null, rect);
        // Thumbnails / waveform
        var item = Host!.Project.MediaById(c.MediaId);
        // Height of the header strip: at most 16 px and 40% of the clip height. Thumbnails and
        // waveform fill the area below it.
        double thumbH = Math.Min(16, rect.Height * .4);
        // Thumbnails appear only on video or image clips whose media is found and whose rectangle
        // is taller than 26 px.
        if (c.Kind is ClipKind.Video or ClipKind.Image && item != null && rect.Height > 26)
        {
            var strip = item.Rt.Strip;
            double thY = rect.Y + thumbH, thH = rect.Height - thumbH;
            // An image clip shows one thumbnail at strip height, sized by its pixel aspect ratio.
            if (c.Kind == ClipKind.Image && item.Rt.Thumb != null)
            {
                double w = thH * item.Rt.Thumb.PixelWidth / Math.Max(1, item.Rt.Thumb.PixelHeight);
                dc.DrawImage(item.Rt.Thumb, new Rect(rect.X, thY, w, thH));
            }
            else if (strip != null && strip.Frames.Count > 0)
            {
                // Tile width follows the media aspect at strip height. 1920×1080 media with a 40
                // px strip gives tiles of about 71 px.
                double tw = thH * item.Width / Math.Max(1, item.Height);
                // Snap tile starts to a grid so static tiles stay put while the clip scrolls.
                double vx0 = Math.Max(rect.X, HeaderW), vx1 = Math.Min(rect.Right, ActualWidth);
                // Tiles start on a grid measured from the clip's left edge, beginning at the last
                // boundary at or before the visible left. With rect.X 100, vx0 172 and tw 71, gx
                // starts at 171.
                double gx = rect.X + Math.Floor((vx0 - rect.X) / tw) * tw;
                for (; gx < vx1; gx += tw)
                {
                    // The frame under the tile's left edge is converted to source time through
                    // SourceTimeAt, so speed and reverse change which strip image is chosen. A
                    // null image leaves a gap.
                    double f = c.Start + (gx - x) / Ppf;
                    double t = c.SourceTimeAt(f, S!.Rate, item.Duration);
                    var img = strip.At(t);
                    if (img != null) dc.DrawImage(img, new Rect(gx, thY, tw, thH));
                }
                // Dark translucent wash over the strip so the header text stays readable.
                dc.DrawRectangle(B(0x33000000), null, new Rect(rect.X, thY, rect.Width, thH));
            }
            else if (item.Rt.Thumb != null)
            {
                // With no strip, the single thumbnail is drawn at an assumed 16:9 aspect.
                double w = thH * 16 / 9;
                dc.DrawImage(item.Rt.Thumb, new Rect(rect.X, thY, w, thH));
            }
        }
        if (c.Kind == ClipKind.Audio)
        {
            var overview = item?.Rt.Peaks;
            if (overview != null && rect.Height > 14)
            {
                var geom = new StreamGeometry();
                // midY is the centre of the area below the header, and amp is half its height
                // minus one pixel.
                double midY = rect.Y + thumbH + (rect.Height - thumbH) / 2, amp = (rect.Height - thumbH) / 2 - 1;
                // Each peak value is multiplied by c.Volume after ProjectIO.DbToGain before it is
                // turned into a height.
                double gain = ProjectIO.DbToGain(c.Volume);
                // Map dB to a display height so normalised (≤0 dBFS) material reads as a full-height
                // envelope while faint recordings keep their natural proportion.
                const double Floor = 56; // dB shown as silence rather than a hairline
                // Maps a peak to a height. At or below 0.0016, which is about −55.9 dB and so
                // close to Floor, it returns nothing. Otherwise it maps linearly in dB: a = 1 (0
                // dB) gives full amp, a = 0.1 (−20 dB) gives (−20 + 56) / 56 ≈ 0.64 of amp, and
                // values above 1 clamp to full.
                double Height(double v)
                {
                    double a = v * gain;
                    return a <= 0.0016 ? 0 : Math.Clamp((20 * Math.Log10(a) + Floor) / Floor, 0, 1) * amp;
                }
                using (var gc = geom.Open())
                {
                    // first stays false until the figure is begun. The upper edge is traced left
                    // to right, and the lower points are kept for the return trip.
                    bool first = false; var lower = new List<Point>();
                    // Peak of the source range each screen column covers, so zooming in reveals
                    // the actual waveform instead of interpolating between coarse overview points.
                    double vx0 = Math.Max(rect.X, HeaderW), vx1 = Math.Min(rect.Right, ActualWidth);
                    // One column every 2 px of the visible part of the clip.
                    for (double gx = vx0; gx <= vx1; gx += 2)
                    {
                        double f = c.Start + (gx - x) / Ppf;
                        // f2 is the frame 2 px further on. Reverse playback can make t greater
                        // than t2, so they are swapped, and 0.01 s is added so a zoomed-in column
                        // still covers a non-empty source range.
                        double f2 = f + 2 / Ppf;
                        double t  = c.SourceTimeAt(f, S!.Rate, item!.Duration);
                        double t2 = c.SourceTimeAt(f2, S.Rate, item.Duration);
                        if (t > t2) (t, t2) = (t2, t);
                        double g = overview.Max(t, t2 + 0.01);
                        double h = Height(g);
                        var p = new Point(gx, midY - h);
                        if (!first) { gc.BeginFigure(p, true, true); first = true; } else gc.LineTo(p, false, false);
                        lower.Add(new Point(gx, midY + h));
                    }
                    // Walks the lower edge backwards so the figure closes into one filled
                    // envelope.
                    for (int i = lower.Count - 1; i >= 0; i--) gc.LineTo(lower[i], false, false);
                }
                geom.Freeze(); dc.DrawGeometry(B(0xCC8FF0D0), null, geom);
            }
        }
        // Label header
        dc.DrawRectangle(topE, null, new Rect(rect.X, rect.Y, rect.Width, thumbH));
        // Title clips show their text on one line, with "Title" when the text is null. Colour and
        // adjustment clips use fixed names, and every other kind shows its Name.
        string label = c.Kind == ClipKind.Title ? (c.Title?.Text ?? "Title").Replace('\n', ' ') : c.Kind == ClipKind.Color ? "Color Matte" : c.Kind == ClipKind.Adjustment ? "Adjustment Layer" : c.Name;
        var badges = new List<string>();
        if (c.Effects.Count > 0) badges.Add("fx");
        // Shown when the speed differs from 1 or the clip is reversed. A speed of 0.5 reversed
        // reads "-50%".
        if (Math.Abs(c.Speed - 1) > 1e-6 || c.Reverse) badges.Add($"{(c.Reverse ? "-" : "")}{c.Speed * 100:0.#}%");
        // The keyframe badge appears only when at least one key list is non-empty.
        if (c.Keys.Count > 0 && c.Keys.Values.Any(k => k.Count > 0)) badges.Add("◆");
        if (item != null && item.Missing) badges.Add("OFFLINE");
        if (c.Mute) badges.Add("MUTED");
        if (c.MotionBlur) badges.Add("BLUR");
        // Text starts at the visible left, so the label stays readable when the clip's start is
        // scrolled under the header.
        double tx = Math.Max(rect.X, HeaderW) + 5;
        // Clips 22 px wide or narrower get no text. The font is at most 11 and shrinks with the
        // header strip, on one line with an ellipsis.
        if (rect.Width > 22)
        {
            var ft = Txt(badges.Count > 0 ? string.Join(" ", badges) + "  " + label : label, Math.Min(11, thumbH - 3), Brushes.White, true);
            ft.MaxTextWidth = Math.Max(1, rect.Right - tx - 4); ft.MaxLineCount = 1; ft.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(ft, new Point(tx, rect.Y + (thumbH - ft.Height) / 2));
        }
        // Pops the rounded clip so the outline below is drawn in full; the pop after it removes
        // the opacity.
        dc.Pop();
        if (selected) dc.DrawRoundedRectangle(null, WhitePen, rect, 4, 4);
        else if (linkedSelected) dc.DrawRoundedRectangle(null, LinkPen, rect, 4, 4);
        dc.Pop();
    }

    /// <summary>
    /// Skips transitions entirely off either side. The badge is at least 3 px wide and at most 18
    /// px tall at the row's top, crossed by a diagonal, and carries a name only when wider than 60
    /// px.
    /// </summary>
    void DrawTransition(DrawingContext dc, Row r, long a, long b, string type)
    {
        double x = X(a), x2 = X(b);
        if (x2 < HeaderW || x > ActualWidth) return;
        var rc = new Rect(x, r.Top + 2, Math.Max(3, x2 - x), Math.Min(18, r.Height - 4));
        var gb = new LinearGradientBrush(System.Windows.Media.Color.FromArgb(230, 255, 255, 255), System.Windows.Media.Color.FromArgb(150, 160, 170, 200), 0);
        dc.DrawRoundedRectangle(gb, new Pen(B(0x99000000), 1), rc, 3, 3);
        dc.DrawLine(new Pen(B(0x99000000), 1), rc.BottomLeft, rc.TopRight);
        if (rc.Width > 60)
        {
            var ft = Txt(Transitions.Name(type), 9.5, B(0xFF111318), true); ft.MaxTextWidth = rc.Width - 6; ft.MaxLineCount = 1; ft.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(ft, new Point(rc.X + 4, rc.Y + (rc.Height - ft.Height) / 2));
        }
    }

    // --- Track headers ---
    static Rect TargetRect(Row r) => new(6, r.Top + 4, RulerH, Math.Min(22, r.Height - 8));
    /// <summary>
    /// Button rectangles at fixed x positions, centred on the row. HeaderClick tests against the
    /// same rectangles, so drawing and hit testing stay matched.
    /// </summary>
    static Rect LockRect(Row r) => new(44, r.Top + (r.Height - 22) / 2, 22, 22);
    static Rect ToggleRect(Row r) => new(70, r.Top + (r.Height - 22) / 2, 22, 22);
    static Rect SoloRect(Row r) => new(96, r.Top + (r.Height - 22) / 2, 22, 22);

    /// <summary>
    /// The clip region spans the full control width, not just the header, so the locked-track
    /// overlay at the end of the loop can cover the content area.
    /// </summary>
    void DrawHeaders(DrawingContext dc, List<Row> rows, double h)
    {
        dc.DrawRectangle(BgHeader, null, new Rect(0, RulerH, HeaderW, h));
        dc.PushClip(new RectangleGeometry(new Rect(0, RulerH, Math.Max(HeaderW, ActualWidth), Math.Max(0, h - RulerH))));
        foreach (var r in rows)
        {
            if (r.Top > h || r.Top + r.Height < RulerH) continue;
            var t = r.Track;
            dc.DrawLine(LinePen, new Point(0, r.Top + r.Height - .5), new Point(HeaderW, r.Top + r.Height - .5));
            var target = TargetRect(r);
            dc.DrawRoundedRectangle(t.Targeted ? Accent : B(0xFF232733), null, target, 5, 5);
            var name = Txt(t.Name, 11, t.Targeted ? Brushes.White : Text2Br, true);
            dc.DrawText(name, new Point(target.X + (target.Width - name.Width) / 2, target.Y + (target.Height - name.Height) / 2));
            DrawIconButton(dc, LockRect(r), t.Locked ? "lock" : "unlock", t.Locked);
            // Video tracks get an eye toggle for Hidden. Audio tracks show Hidden as "M" and Solo
            // as "S".
            if (t.Kind == TrackKind.Video)
                DrawIconButton(dc, ToggleRect(r), t.Hidden ? "eyeoff" : "eye", t.Hidden);
            else
            {
                DrawTextButton(dc, ToggleRect(r), "M", t.Hidden, B(0xFF2FA383));
                DrawTextButton(dc, SoloRect(r), "S", t.Solo, B(0xFFFFB020));
            }
            // A faint white veil over a locked track's content area.
            if (t.Locked) dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(28, 255, 255, 255)), null, new Rect(HeaderW, r.Top, ActualWidth - HeaderW, r.Height));
        }
        dc.Pop();
        // Border line on the header's right edge, drawn after the pop so it is not clipped.
        dc.DrawLine(new Pen(B(0xFF2A2F3B), 1), new Point(HeaderW - .5, RulerH), new Point(HeaderW - .5, h));
    }
    /// <summary>
    /// Icons are 15 px geometries scaled by 0.625. The translate centres the 15 px box, and the pen
    /// width is divided by the scale so the stroke still comes out 1.6 px. An unknown icon name
    /// draws only the active background.
    /// </summary>
    void DrawIconButton(DrawingContext dc, Rect r, string icon, bool active)
    {
        if (active) dc.DrawRoundedRectangle(B(0x33FFFFFF), null, r, 5, 5);
        var geo = Ico.Geo(icon); if (geo == null) return;
        double s = .625; // 15px geometry → 9.4px
        dc.PushTransform(new TranslateTransform(r.X + (r.Width - 15) / 2, r.Y + (r.Height - 15) / 2));
        dc.PushTransform(new ScaleTransform(s, s));
        dc.DrawGeometry(null, new Pen(active ? TextBr : Text3Br, 1.6 / s) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, geo);
        dc.Pop(); dc.Pop();
    }
    void DrawTextButton(DrawingContext dc, Rect r, string text, bool active, Brush on)
    {
        // Filled with the given colour when active and dark grey otherwise, with the letter
        // centred.
        dc.DrawRoundedRectangle(active ? on : B(0xFF232733), null, r, 5, 5);
        var f = Txt(text, 10.5, active ? Brushes.Black : Text2Br, true);
        dc.DrawText(f, new Point(r.X + (r.Width - f.Width) / 2, r.Y + (r.Height - f.Height) / 2));
    }

    // --- Ruler ---
    void DrawRuler(DrawingContext dc, double w)
    {
        // Ruler background and bottom line first, then ticks, in/out marks and markers clipped to
        // the timeline part, then the duration over the header corner.
        dc.DrawRectangle(BgRuler, null, new Rect(0, 0, w, RulerH));
        dc.DrawLine(LinePen, new Point(0, RulerH - .5), new Point(w, RulerH - .5));
        var rate = S!.Rate;
        double fps = rate.Fps;
        // Major spacing is the first candidate in list order that is at least 110 px wide, or one
        // hour when none is. At 30 fps and Ppf 4, 1 through 15 give at most 60 px, fps/2 gives 60,
        // and fps gives 120, so ticks are 30 frames apart with minors every 6 frames.
        double major = new[] { 1, 2, 5, 10, 15, fps / 2, fps, fps * 2, fps * 5, fps * 10, fps * 15, fps * 30, fps * 60, fps * 120, fps * 300, fps * 600, fps * 1800, fps * 3600 }.FirstOrDefault(c => c * Ppf >= 110, fps * 3600);
        double minor = major / 5;
        dc.PushClip(new RectangleGeometry(new Rect(HeaderW, 0, Math.Max(0, w - HeaderW), RulerH)));
        // Starts on the minor boundary at or before the left edge. Negative frames are skipped,
        // not drawn.
        double first = Math.Floor(FrameAtX(HeaderW) / minor) * minor;
        for (double f = first; X(f) < w; f += minor)
        {
            if (f < 0) continue;
            double x = Math.Round(X(f)) + .5;
            // f builds up by repeated addition of doubles, so a major tick is recognised with a
            // 1e-6 tolerance instead of an exact match.
            bool isMajor = Math.Abs(f / major - Math.Round(f / major)) < 1e-6;
            // Major ticks start at y 18 and minor ticks at 24, both running down to the ruler's
            // bottom.
            dc.DrawLine(new Pen(isMajor ? Text3Br : LineBr, 1), new Point(x, isMajor ? 18 : 24), new Point(x, RulerH));
            if (isMajor)
            {
                var t = Txt(Timecode.Format((long)Math.Round(f), rate), 10, Text2Br);
                dc.DrawText(t, new Point(x + 4, 4));
            }
        }
        // In/Out markers
        if (S.InPoint is { } ip) { dc.DrawRectangle(Accent, null, new Rect(X(ip), RulerH - 5, 3, 5)); }
        if (S.OutPoint is { } op) { dc.DrawRectangle(Accent, null, new Rect(X(op) - 3, RulerH - 5, 3, 5)); }
        if (S.InPoint != null || S.OutPoint != null)
        {
            long a = S.InPoint ?? 0, b = S.OutPoint ?? S.Duration;
            dc.DrawRectangle(AccentSoft, null, new Rect(X(a), RulerH - 5, Math.Max(0, X(b) - X(a)), 5));
        }
        // Markers
        foreach (var m in S.Markers)
        {
            // Markers are culled with an 8 px margin. Each draws as a pentagon flag from y 2 to 15
            // in its parsed colour, with LimeGreen as the fallback.
            double mx = X(m.Frame);
            if (mx < HeaderW - 8 || mx > w + 8) continue;
            var col = Render.TitleRenderer.ParseColor(m.Color, System.Windows.Media.Colors.LimeGreen);
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            { gc.BeginFigure(new(mx - 5, 2), true, true); gc.LineTo(new(mx + 5, 2), true, false); gc.LineTo(new(mx + 5, 10), true, false); gc.LineTo(new(mx, 15), true, false); gc.LineTo(new(mx - 5, 10), true, false); }
            dc.DrawGeometry(new SolidColorBrush(col), null, geo);
        }
        dc.Pop();
        // The header corner is repainted after the clip pop, and the sequence duration is drawn on
        // it.
        var dur = Txt(Timecode.Format(S.Duration, rate), 10.5, Text3Br);
        dc.DrawRectangle(BgHeader, null, new Rect(0, 0, HeaderW, RulerH));
        dc.DrawText(dur, new Point(10, (RulerH - dur.Height) / 2));
    }

    // --- Interaction ---
    enum Drag { None, Scrub, Move, Trim, Roll, Slip, Slide, Marquee, Hand, Pending }
    /// <summary>
    /// Set in OnMouseDown and driven in OnMouseMove; OnMouseUp and OnLostMouseCapture reset it.
    /// Pending means a clip was pressed but the pointer has not yet crossed the move threshold.
    /// </summary>
    Drag _drag = Drag.None;
    /// <summary>
    /// _down is the press position that hand, marquee and threshold checks measure from. _mouse is
    /// the last pointer position, used by the razor preview.
    /// </summary>
    Point _down, _mouse;
    /// <summary>
    /// The pressed clip, which is the left clip during a roll; _rollRightId is the roll's right
    /// clip.
    /// </summary>
    string? _anchorId, _rollRightId;
    bool _leftEdge;
    /// <summary>
    /// Anchor edges and the rounded frame at press. Move, trim, roll, slip and slide compute each
    /// step from these instead of adding to the previous step.
    /// </summary>
    long _anchorStart, _anchorEnd, _downFrame;
    /// <summary>
    /// Index of the anchor's track among tracks of its kind, used to turn the hovered row into a
    /// track offset.
    /// </summary>
    int _anchorTrackIndex;
    TrackKind _anchorKind;
    /// <summary>
    /// Frame of the current snap, drawn by OnRender, or null when nothing snapped.
    /// </summary>
    long? _snapLine;
    Rect _marquee;
    /// <summary>
    /// Scroll values at the start of a hand drag; the drag applies an absolute offset to them.
    /// </summary>
    double _handScroll, _handV;
    Track? _dropTrack;
    /// <summary>
    /// A _dropFrame of -1 hides the indicator. _dropLen is in frames.
    /// </summary>
    long _dropFrame = -1, _dropLen;
    /// <summary>
    /// Captured at press. _ctrl is refreshed on each move, so Ctrl can toggle insert or ripple
    /// mid-drag while Alt stays fixed.
    /// </summary>
    bool _alt, _ctrl;
    /// <summary>
    /// Ids fixed when a pending press turns into a move, so selection changes during the drag do
    /// not change what moves.
    /// </summary>
    List<string> _moving = new();
    /// <summary>The selection at marquee start (kept with Ctrl/Shift); the marquee adds to it.</summary>
    HashSet<string> _marqueeBase = new();

    (Clip? clip, Row? row, bool l, bool r) HitClip(Point p)
    {
        // Returns the row even when no clip is hit. An edge counts only on clips wider than 10 px
        // and within 7 px; when both edges are that close, the nearer wins. On a clip spanning 200
        // to 260, x 204 is a left-edge hit. The first clip in track order that contains x wins.
        var row = RowAt(p.Y); if (row == null || p.X < HeaderW) return (null, null, false, false);
        double f = FrameAtX(p.X);
        foreach (var c in row.Track.Clips)
        {
            double x = X(c.Start), x2 = X(c.End);
            // Points up to 2 px outside a clip pass this check but fail the containment test
            // below, so the scan goes on.
            if (p.X < x - 2 || p.X > x2 + 2) continue;
            bool l = Math.Abs(p.X - x) <= 7 && x2 - x > 10, r = Math.Abs(p.X - x2) <= 7 && x2 - x > 10;
            if (p.X >= x && p.X <= x2) return (c, row, l && p.X - x < x2 - p.X, r && x2 - p.X <= p.X - x);
        }
        return (null, row, false, false);
    }

    /// <summary>
    /// Rounds the pointer frame and, with snapping on, jumps to the playhead when it is within 8
    /// px. The result is never below 0.
    /// </summary>
    long RazorFrame(double x)
    {
        long fr = (long)Math.Round(FrameAtX(x));
        if (Host!.Snapping && Math.Abs(X(S!.Playhead) - x) < 8) fr = S.Playhead;
        return Math.Max(0, fr);
    }
    /// <summary>The sequence as a clip drag began: each live step replaces Host.Seq, so snapping measures
    /// against this one instead of the drag's own previous step.</summary>
    Sequence? _dragBase;
    /// <summary>
    /// During a clip drag, snap points come from the sequence as it was at press.
    /// </summary>
    IEnumerable<long> SnapPts(ICollection<Clip>? exclude) => Edit.SnapPoints(_dragBase ?? S!, exclude);
    /// <summary>
    /// Clears the previous snap line first so a stale one disappears. The 9 px threshold is
    /// converted to frames, so Ppf 3 gives 3 frames. With snapping off, f is returned unchanged.
    /// </summary>
    long SnapFrame(long f, ICollection<Clip>? exclude)
    {
        _snapLine = null; if (!Host!.Snapping) return f;
        long snap = Edit.Snap(f, SnapPts(exclude), 9.0 / Ppf, out bool ok);
        if (ok) _snapLine = snap; return snap;
    }

    /// <summary>
    /// Checks in order: middle button or hand tool pans, right button opens a menu, other buttons
    /// are ignored, a double-click opens a clip, a press on the ruler scrubs, a press in the header
    /// toggles buttons, and the rest depends on the tool.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e); Focus(); if (S == null) return;
        // _dragBase is reset so a press that starts no clip drag snaps against the current
        // sequence.
        var p = e.GetPosition(this); _down = p; _dragBase = null;
        _alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0; _ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        if (e.ChangedButton == MouseButton.Middle || (e.ChangedButton == MouseButton.Left && Host!.Tool == EditTool.Hand))
        { _drag = Drag.Hand; _handScroll = S.Scroll; _handV = _vscroll; CaptureMouse(); return; }
        if (e.ChangedButton == MouseButton.Right)
        {
            var (cc, rr, _, _) = HitClip(p);
            // Right-clicking an unselected clip replaces the selection with it and its links
            // before asking the host for the menu. Empty space off any row sets ContextMenu to
            // null.
            if (cc != null) { if (!Host!.Selection.Contains(cc.Id)) { Host.Selection.Clear(); SelectWithLinks(cc); Host.SelectionChanged(); } ContextMenu = Host!.ClipMenu(cc); }
            else if (rr != null) ContextMenu = Host!.TrackMenu(rr.Track, (long)FrameAtX(p.X));
            else ContextMenu = null;
            return;
        }
        if (e.ChangedButton != MouseButton.Left) return;

        // A double-click that misses every clip falls through to single-click handling.
        if (e.ClickCount == 2)
        {
            var (cc, _, _, _) = HitClip(p);
            if (cc != null) { Host!.OpenClip(cc); return; }
        }
        // Ruler scrub
        if (p.Y < RulerH && p.X >= HeaderW)
        {
            _drag = Drag.Scrub; CaptureMouse();
            // Scrubbing seeks to the rounded frame, never below 0.
            Host!.SeekTo(Math.Max(0, (long)Math.Round(FrameAtX(p.X))), scrubbing: true);
            return;
        }
        if (p.X < HeaderW) { HeaderClick(p); return; }

        var (clip, row, edgeL, edgeR) = HitClip(p);
        long frame = (long)Math.Round(FrameAtX(p.X));
        _downFrame = frame;

        switch (Host!.Tool)
        {
            case EditTool.Zoom: ZoomAround(_alt ? 0.5 : 2.0, p.X); break;
            case EditTool.Razor:
                // Without Shift the razor needs a clip under the pointer.
                if (clip == null && !shift) break;
                long rf = RazorFrame(p.X);
                // Shift cuts all tracks. With linked selection on and no Alt, it cuts the tracks
                // of every clip linked to the one clicked; otherwise only the clicked row. Tracks
                // are matched by Id inside the lambda, against the sequence it is given.
                var tracks = shift ? S.Tracks.ToList() :
                             (Host.LinkedSelection && !_alt && clip != null) ? S.Linked(clip).Select(c => S.TrackOf(c)).Distinct().ToList() : [row!.Track];
                // The cut runs as one named live step. The lambda reports a change only when
                // Edit.Razor returns more than zero.
                Host.BeginLive("Razor"); Host.UpdateLive(seq => Edit.Razor(seq, seq.Tracks.Where(t => tracks.Any(x => x.Id == t.Id)), rf) > 0); Host.EndLive();
                break;
            case EditTool.TrackSelect:
                if (!shift && !_ctrl) Host!.Selection.Clear();
                // Selects every clip that ends after the clicked frame. Shift limits this to the
                // clicked row's track, and Shift or Ctrl keeps the existing selection.
                foreach (var c in shift && row != null ? row.Track.Clips : S.AllClips) if (c.End > frame) Host!.Selection.Add(c.Id);
                Host!.SelectionChanged(); InvalidateVisual(); break;
            // Type tool: a click on empty track space adds a title at that frame.
            case EditTool.Type when clip == null && row != null: Host.DropEffect(GeneratorFormat, "Title", null, row.Track, frame); break;
            default:
                // A press on empty timeline starts a marquee. Without modifiers the selection is
                // cleared first, and _marqueeBase keeps whatever remains.
                if (clip == null)
                {
                    if (!_ctrl && !shift) { Host!.Selection.Clear(); Host!.SelectionChanged(); }
                    _drag = Drag.Marquee; _marquee = new Rect(p, p); _marqueeBase = new(Host!.Selection); CaptureMouse(); InvalidateVisual();
                    break;
                }
                // Presses on a locked track only report it and start no drag.
                if (row!.Track.Locked) { Host!.Status(row.Track.Name + " is locked"); break; }
                // Ctrl with the select tool, away from the edges, toggles the clip. A selected
                // clip is removed along with its links, or alone with Alt; an unselected one is
                // added with its links.
                if (_ctrl && Host.Tool == EditTool.Select && !(edgeL || edgeR))
                {
                    if (Host.Selection.Contains(clip.Id)) foreach (var c in _alt ? new[] { clip } : S.Linked(clip)) Host.Selection.Remove(c.Id);
                    else SelectWithLinks(clip);
                }
                else if (shift) SelectWithLinks(clip);
                else if (!Host.Selection.Contains(clip.Id)) { Host.Selection.Clear(); SelectWithLinks(clip); }
                Host.SelectionChanged();
                // Records the anchor and snapshots the sequence in _dragBase before any live step
                // runs.
                _anchorId = clip.Id; _anchorStart = clip.Start; _anchorEnd = clip.End; _anchorKind = row.Track.Kind; _dragBase = S;
                _anchorTrackIndex = (row.Track.Kind == TrackKind.Video ? S.VideoTracks : S.AudioTracks).ToList().IndexOf(row.Track);
                switch (Host.Tool)
                {
                    case EditTool.Roll:
                        Clip? left = null, right = null;
                        // A roll needs a neighbour touching exactly at the grabbed edge. The
                        // anchor then switches to the left clip of the pair, and without a
                        // neighbour no drag starts.
                        if (edgeL) { right = clip; left = row.Track.Clips.FirstOrDefault(x => x.End == clip.Start); }
                        else if (edgeR) { left = clip; right = row.Track.Clips.FirstOrDefault(x => x.Start == clip.End); }
                        if (left != null && right != null) { _anchorId = left.Id; _anchorStart = left.Start; _anchorEnd = left.End; _rollRightId = right.Id; _drag = Drag.Roll; Host.BeginLive("Rolling Edit"); CaptureMouse(); }
                        break;
                    // This guarded case must stay ahead of the unguarded one below, so edge
                    // presses trim and body presses become Pending.
                    case EditTool.Select or EditTool.Ripple or EditTool.RateStretch when edgeL || edgeR:
                        _leftEdge = edgeL; _drag = Drag.Trim;
                        // Named "Rate Stretch" for that tool, "Ripple Trim" for the ripple tool or
                        // with Ctrl, and "Trim" otherwise.
                        Host.BeginLive(Host.Tool == EditTool.RateStretch ? "Rate Stretch" : Host.Tool == EditTool.Ripple || _ctrl ? "Ripple Trim" : "Trim");
                        CaptureMouse(); break;
                    case EditTool.Slip: _drag = Drag.Slip; Host.BeginLive("Slip"); CaptureMouse(); break;
                    case EditTool.Slide: _drag = Drag.Slide; Host.BeginLive("Slide"); CaptureMouse(); break;
                    // A body press only arms a move. OnMouseMove starts it past the threshold, and
                    // OnMouseUp treats a release without moving as a click.
                    case EditTool.Select or EditTool.Ripple or EditTool.RateStretch:
                        _drag = Drag.Pending; CaptureMouse(); break;
                }
                break;
        }
    }

    /// <summary>
    /// Reads Alt live. With Alt held or linked selection off, only the clip itself is added.
    /// </summary>
    void SelectWithLinks(Clip c)
    {
        foreach (var l in Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || !Host!.LinkedSelection ? new[] { c } : S!.Linked(c))
            Host.Selection.Add(l.Id);
    }

    /// <summary>
    /// The first rectangle containing the point toggles its flag, and solo applies only to audio
    /// tracks. A press outside every button changes nothing and notifies no one.
    /// </summary>
    void HeaderClick(Point p)
    {
        var r = RowAt(p.Y); if (r == null) return; var t = r.Track;
        if (TargetRect(r).Contains(p)) t.Targeted = !t.Targeted;
        else if (LockRect(r).Contains(p)) t.Locked = !t.Locked;
        else if (ToggleRect(r).Contains(p)) t.Hidden = !t.Hidden;
        else if (t.Kind == TrackKind.Audio && SoloRect(r).Contains(p)) t.Solo = !t.Solo;
        else return;
        Host!.TracksChanged(); InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e); if (S == null) return;
        var p = e.GetPosition(this); _mouse = p;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0; _ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Auto-scroll near edges while dragging
        if (_drag is Drag.Scrub or Drag.Move or Drag.Trim or Drag.Roll or Drag.Slide or Drag.Marquee)
        {
            if (p.X > ActualWidth - 24) S.Scroll += 8 / Ppf;
            else if (p.X < HeaderW + 20 && S.Scroll > 0) S.Scroll = Math.Max(0, S.Scroll - 8 / Ppf);
        }

        long frame = (long)Math.Round(FrameAtX(p.X));
        switch (_drag)
        {
            case Drag.Hand:
                // Both scrolls are set absolutely from the press values. The vertical one is
                // clamped like the wheel's.
                S.Scroll = Math.Max(0, _handScroll - (p.X - _down.X) / Ppf);
                _vscroll = Math.Clamp(_handV - (p.Y - _down.Y), 0, Math.Max(0, ContentHeight() - ActualHeight + RulerH));
                InvalidateVisual(); break;
            case Drag.Scrub:
                long sf = Math.Max(0, frame);
                // Scrub snapping needs Shift and ignores Host.Snapping, with a 12 px threshold.
                if (shift) sf = Core.Edit.Snap(sf, SnapPts(null), 12 / Ppf, out _);
                Host!.SeekTo(sf, scrubbing: true); InvalidateVisual(); break;
            case Drag.Marquee:
                // Rebuilds the selection on every move from the base plus every clip whose
                // rectangle meets the marquee, so shrinking the marquee deselects again.
                _marquee = new Rect(_down, p); Host!.Selection.Clear(); Host.Selection.UnionWith(_marqueeBase);
                foreach (var row in Rows()) foreach (var c in row.Track.Clips)
                        if (new Rect(X(c.Start), row.Top, X(c.End) - X(c.Start), row.Height).IntersectsWith(_marquee)) Host.Selection.Add(c.Id);
                Host!.SelectionChanged(); InvalidateVisual(); break;
            case Drag.Pending:
                // A press becomes a move only after more than 4 px horizontally or 6 px
                // vertically.
                if (Math.Abs(p.X - _down.X) <= 4 && Math.Abs(p.Y - _down.Y) <= 6) return;
                _drag = Drag.Move;
                // Moves the selected clips, leaving out those on locked tracks.
                var moving = S.AllClips.Where(c => Host!.Selection.Contains(c.Id)).Where(c => !S.TrackOf(c).Locked).ToList();
                _moving = moving.Select(c => c.Id).ToList();
                Host!.BeginLive(_alt ? "Duplicate" : "Move");
                // Jumps into the Move case so the first step applies on the same event.
                goto case Drag.Move;
            case Drag.Move:
                var movingSet = new HashSet<string>(_moving);
                // The offset runs from the press frame. Snapping tries the anchor's start first,
                // then its end, and shifts d so that edge lands on the point. With anchorStart
                // 100, d 18 and a point at 120 within range, d becomes 20.
                long d = frame - _downFrame;
                // Snap points exclude the moving clips as they were at press, so clips do not snap
                // to their own edges.
                var pts = SnapPts((_dragBase ?? S).AllClips.Where(c => movingSet.Contains(c.Id)).ToList()).ToList();
                long a0 = _anchorStart + d;
                _snapLine = null;
                if (Host!.Snapping)
                {
                    long s0 = Edit.Snap(a0, pts, 9.0 / Ppf, out bool ok0);
                    long s1 = Edit.Snap(_anchorEnd + d, pts, 9.0 / Ppf, out bool ok1);
                    if (ok0) { d = s0 - _anchorStart; _snapLine = s0; }
                    else if (ok1) { d = s1 - _anchorEnd; _snapLine = s1; }
                }
                var over = RowAt(p.Y);
                int vd = 0, ad = 0;
                // A track offset applies only when hovering a row of the anchor's kind. Anchor
                // index 0 over index 2 gives vd 2, and only one of vd and ad can be non-zero.
                if (over != null && over.Track.Kind == _anchorKind)
                {
                    int ni = (_anchorKind == TrackKind.Video ? S.VideoTracks : S.AudioTracks).ToList().IndexOf(over.Track);
                    if (_anchorKind == TrackKind.Video) vd = ni - _anchorTrackIndex; else ad = ni - _anchorTrackIndex;
                }
                // Modifier state and ids are copied into locals for the lambda, so the values
                // fixed on this event are used.
                bool insert = _ctrl, dup = _alt; var ids = _moving.ToList();
                Host.UpdateLive(seq =>
                {
                    var mm = seq.AllClips.Where(c => ids.Contains(c.Id)).ToList();
                    if (mm.Count == 0) return false;
                    // Keeps the earliest moving clip at frame 0 or later: with a minimum start of
                    // 30 and d of −50, shiftBy is −30.
                    long shiftBy = Math.Max(d, -mm.Min(c => c.Start)); // never place anything before frame 0
                    return Edit.Move(seq, mm, shiftBy, vd, ad, insert, dup);
                });
                Host.Status(insert ? "Insert — clips after the drop point shift right" : dup ? "Duplicate" : "Move " + (d >= 0 ? "+" : "") + Timecode.Format(d, S.Rate));
                InvalidateVisual(); break;
            case Drag.Trim:
                // Snaps the target while excluding the anchor and every clip sharing its link id,
                // so the trimmed edge does not snap to itself.
                long target = SnapFrame(frame, (_dragBase ?? S).AllClips.Where(c => c.Id == _anchorId || (S.Find(_anchorId!)?.LinkId is { } link && c.LinkId == link)).ToList());
                // Ripple applies with the ripple tool or Ctrl. Linked trimming follows linked
                // selection unless Alt was held at press.
                var tool = Host!.Tool; bool ripple = tool == EditTool.Ripple || _ctrl, linked = Host.LinkedSelection && !_alt;
                string id = _anchorId!; bool left = _leftEdge; long aS = _anchorStart, aE = _anchorEnd;
                Host.UpdateLive(seq =>
                {
                    var c0 = seq.Find(id); if (c0 == null) return false;
                    // The new duration is measured from the opposite, fixed edge. With aS 100 and
                    // aE 200, dragging the right edge to 250 gives 150; dragging the left edge to
                    // 120 gives 80. It is never below 1.
                    if (tool == EditTool.RateStretch) { long nd = left ? aE - target : target - aS; return Edit.RateStretch(seq, Host.Project, c0, Math.Max(1, nd), left); }
                    return Edit.Trim(seq, Host.Project, c0, left, target, ripple, linked);
                });
                { var c0 = S.Find(id); if (c0 != null) Host.Status($"{(left ? "In" : "Out")}: {Timecode.Format(left ? c0.Start : c0.End, S.Rate)}   Duration {Timecode.Format(c0.Length, S.Rate)}"); }
                InvalidateVisual(); break;
            case Drag.Roll:
                // The roll delta runs from the left clip's original end and is snapped without
                // exclusions.
                long delta = SnapFrame(_anchorEnd + (frame - _downFrame), null) - _anchorEnd;
                string l = _anchorId!, r = _rollRightId!;
                Host!.UpdateLive(seq =>
                {
                    var a = seq.Find(l); var b = seq.Find(r); if (a == null || b == null) return false;
                    bool ok = Edit.Roll(seq, Host.Project, a, b, delta);
                    // With linked selection, each linked partner of the left clip rolls against
                    // the clip on its track that starts at its end and shares the right clip's
                    // link id. Only the main roll's result is returned.
                    if (Host.LinkedSelection) foreach (var la in seq.Linked(a).Where(x => !ReferenceEquals(x, a)).ToList())
                        {
                            var rb = seq.TrackOf(la).Clips.FirstOrDefault(x => x.Start == la.End && b.LinkId != null && x.LinkId == b.LinkId);
                            if (rb != null) Edit.Roll(seq, Host.Project, la, rb, delta);
                        }
                    return ok;
                });
                InvalidateVisual(); break;
            case Drag.Slip:
                // Passes the negated drag distance to Edit.Slip; the status then shows the clip's
                // resulting source in point in seconds.
                long sd = -(frame - _downFrame); string sid = _anchorId!;
                Host!.UpdateLive(seq => { var c = seq.Find(sid); return c != null && Edit.Slip(seq, Host.Project, c, sd); });
                { var c = S.Find(sid); if (c != null) Host.Status($"Slip — source in {c.SourceIn:0.00}s"); }
                break;
            case Drag.Slide:
                long dd = frame - _downFrame; string did = _anchorId!;
                Host!.UpdateLive(seq => { var c = seq.Find(did); return c != null && Edit.Slide(seq, Host.Project, c, dd); });
                InvalidateVisual(); break;
            // With no drag, only the cursor is updated; the razor tool also redraws to move its
            // preview line.
            default: UpdateCursor(p); if (Host!.Tool == EditTool.Razor) InvalidateVisual(); break;
        }
    }

    void UpdateCursor(Point p)
    {
        // Header and ruler always show the arrow. Elsewhere the cursor follows the tool and
        // whether an edge is under the pointer.
        if (p.Y < RulerH || p.X < HeaderW) { Cursor = Cursors.Arrow; return; }
        var (c, _, el, er) = HitClip(p);
        Cursor = Host!.Tool switch
        {
            EditTool.Razor => Cursors.Cross,
            EditTool.Hand => Cursors.Hand,
            EditTool.Zoom => Cursors.Cross,
            EditTool.Slip or EditTool.Slide => c != null ? Cursors.ScrollWE : Cursors.Arrow,
            EditTool.Roll => (el || er) ? Cursors.SizeWE : Cursors.Arrow,
            _ => (el || er) ? Cursors.SizeWE : Cursors.Arrow
        };
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        // _drag is reset before ReleaseMouseCapture because releasing raises LostMouseCapture,
        // which would otherwise end the live edit a second time.
        base.OnMouseUp(e); var drag = _drag; _drag = Drag.None; _snapLine = null; _dragBase = null; ReleaseMouseCapture();
        switch (drag)
        {
            case Drag.Move or Drag.Trim or Drag.Roll or Drag.Slip or Drag.Slide: Host!.EndLive(); break;
            // Releasing without a drag narrows the selection to the clicked clip and its links,
            // unless Ctrl or Shift is held.
            case Drag.Pending:
                // A plain left-click selects just the clicked clip.
                var click = HitClip(e.GetPosition(this));
                if (click.Item1 != null && !_ctrl && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
                { Host!.Selection.Clear(); SelectWithLinks(click.Item1); Host.SelectionChanged(); }
                break;
            // At the end of a scrub, seeks once more to the playhead without the scrubbing flag.
            case Drag.Scrub: Host!.SeekTo(S!.Playhead); break;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Ends any live edit still open when capture is lost during an edit drag, and drops the drag
    /// state.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    { base.OnLostMouseCapture(e); if (_drag is Drag.Move or Drag.Trim or Drag.Roll or Drag.Slip or Drag.Slide) Host!.EndLive(); _drag = Drag.None; _dragBase = null; }
    /// <summary>
    /// Redraws so the razor preview disappears when the pointer leaves.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); InvalidateVisual(); }

    /// <summary>
    /// Ctrl or Alt zooms by 1.25 or 0.8 around the pointer. Shift, or a pointer over the header,
    /// scrolls vertically by half the delta. Otherwise it scrolls horizontally: a 120 notch at Ppf
    /// 4 moves 18 frames. The event is marked handled in every case.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e); if (S == null) return;
        var p = e.GetPosition(this);
        var m = Keyboard.Modifiers;
        if ((m & (ModifierKeys.Control | ModifierKeys.Alt)) != 0)
            ZoomAround(e.Delta > 0 ? 1.25 : 0.8, p.X);
        else if (((m & ModifierKeys.Shift) != 0) || p.X < HeaderW)
            _vscroll = Math.Clamp(_vscroll - e.Delta * 0.5, 0, Math.Max(0, ContentHeight() - ActualHeight + RulerH));
        else
            S.Scroll = Math.Max(0, S.Scroll - e.Delta / Ppf * 0.6);
        InvalidateVisual();
        e.Handled = true;
    }

    // --- Drag & drop ---
    public const string MediaFormat = "SkyEditMedia", EffectFormat = "SkyEditEffect", TransitionFormat = "SkyEditTransition", GeneratorFormat = "SkyEditGenerator";
    protected override void OnDragOver(DragEventArgs e)
    {
        // Drop fields are reset on every event, so the indicator follows the pointer and vanishes
        // off a row.
        base.OnDragOver(e); e.Handled = true; if (S == null) return;
        var p = e.GetPosition(this); var row = RowAt(p.Y);
        _dropFrame = -1; _dropTrack = null;
        if (e.Data.GetDataPresent(MediaFormat) || e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(GeneratorFormat))
        {
            // Media, files and generators are accepted as a copy anywhere, but they get an
            // indicator only over a row right of the header.
            e.Effects = DragDropEffects.Copy;
            if (row != null && p.X >= HeaderW)
            {
                long f = Math.Max(0, (long)Math.Round(FrameAtX(p.X)));
                // Dragged media length in frames
                _dropLen = 150;
                if (e.Data.GetData(MediaFormat) is string ids && Host!.Project.MediaById(ids.Split('|')[0]) is { } mi)
                    _dropLen = Math.Max(1, S.Rate.SecondsToFrame(mi.Kind == MediaKind.Image ? 5 : mi.Duration));
                // The drop frame snaps with a 10 px threshold when snapping is on.
                _dropFrame = Host!.Snapping ? Edit.Snap(f, SnapPts(null), 10.0 / Ppf, out _) : f;
                _dropTrack = row.Track;
            }
        }
        else if (e.Data.GetDataPresent(EffectFormat) || e.Data.GetDataPresent(TransitionFormat))
            e.Effects = HitClip(p).clip != null ? DragDropEffects.Copy : DragDropEffects.None;
        else e.Effects = DragDropEffects.None;
        InvalidateVisual();
    }
    protected override void OnDragLeave(DragEventArgs e)
    {
        // Clears only the frame; OnRender needs both frame and track, so the indicator still
        // hides.
        base.OnDragLeave(e); _dropFrame = -1; InvalidateVisual();
    }
    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e); e.Handled = true; var p = e.GetPosition(this);
        // Uses the snapped frame from drag-over when there is one, otherwise the pointer frame.
        // The formats are checked in order media, files, generator, effect, transition, and the
        // first present wins.
        long frame = _dropFrame >= 0 ? _dropFrame : Math.Max(0, (long)Math.Round(FrameAtX(p.X)));
        var targetTrack = _dropTrack ?? RowAt(p.Y)?.Track;
        _dropFrame = -1; _dropTrack = null;
        // The Ctrl key state at drop is passed only for media drops, as the insert flag.
        bool insert = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
        if (e.Data.GetData(MediaFormat) is string ids && targetTrack != null)
        {
            // Ids that match no media item are dropped from the list before it reaches the host.
            var list = ids.Split('|').Select(Host!.Project.MediaById).Where(m => m != null).ToList();
            Host!.DropMedia(list!, targetTrack, frame, insert);
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] files && targetTrack != null)
            Host!.DropEffect("files", string.Join("|", files), null, targetTrack, frame);
        else if (e.Data.GetData(GeneratorFormat) is string gen && targetTrack != null)
            Host!.DropEffect(GeneratorFormat, gen, null, targetTrack, frame);
        else if (e.Data.GetData(EffectFormat) is string fx)
        {
            var (c, _, _, _) = HitClip(p);
            // Effects need a clip under the pointer. RowAt is non-null then because HitClip found
            // the clip in that row.
            if (c != null) Host!.DropEffect(EffectFormat, fx, c, RowAt(p.Y)!.Track, frame);
        }
        else if (e.Data.GetData(TransitionFormat) is string tr)
        {
            var (c, _, _, _) = HitClip(p);
            // Transitions use the rounded pointer frame, not the snapped drop frame.
            if (c != null) Host!.DropEffect(TransitionFormat, tr, c, RowAt(p.Y)!.Track, (long)Math.Round(FrameAtX(p.X)));
        }
        InvalidateVisual();
    }
}
