/*
 * Renders one frame of a sequence by painting each visible video track in turn over an opaque
 * black ARGB canvas, so later tracks cover earlier ones. Compose decides per track whether the
 * frame falls inside a cut transition, a free-edge fade, an adjustment clip or a plain clip, and
 * routes to DrawTransition, ApplyAdjustment or DrawClip. DrawClip gets the clip's source pixels,
 * applies filter effects and crop, builds the keyframed transform and hands off to Pixels.Draw or,
 * for motion blur, DrawBlurred. Scratch layers come from a shared pool through Temp and go back
 * through Release. Corners repeats the placement maths for on-canvas gizmos.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using ZalreRio.Core;

namespace ZalreRio.Render;

/// <summary>Composites the whole timeline into an ARGB canvas, bottom track first.</summary>
public sealed class Compositor
{
    /// <summary>
    /// Pool of canvas-sized scratch buffers; a ConcurrentBag so it can be used alongside the
    /// Parallel.For passes.
    /// </summary>
    private readonly ConcurrentBag<uint[]> _temps = new();
    /// <summary>
    /// Length of the buffers currently held in the pool; a request for another length empties the
    /// pool first.
    /// </summary>
    private int _tempLen;
    /// <summary>Preview mode: renders motion blur with fewer samples.</summary>
    public bool Draft;
    /// <summary>
    /// Returns a zeroed buffer of len pixels, reusing a pooled one when possible; new arrays are
    /// already zero, reused ones are cleared.
    /// </summary>
    private uint[] Temp(int len)
    {
        if (_tempLen != len) { while (_temps.TryTake(out _)) { } _tempLen = len; }
        if (!_temps.TryTake(out var t)) return new uint[len];
        Array.Clear(t);
        return t;
    }
    /// <summary>
    /// Buffers whose length no longer matches the pool size are dropped instead of pooled.
    /// </summary>
    private void Release(uint[]? t) { if (t != null && t.Length == _tempLen) _temps.Add(t); }

    public void Compose(Project p, Sequence s, long frame, int W, int H, uint[] canvas, IFrameSource frames)
    {
        // Fills the canvas with opaque black so areas no track covers stay black.
        Array.Fill(canvas, 0xFF000000u);
        // Sequence-to-canvas scale, e.g. a 960 px canvas for a 1920 px sequence gives k = 0.5;
        // positions and sizes in sequence pixels are multiplied by it.
        double k = (double)W / s.Width;
        foreach (var t in s.VideoTracks)
        {
            if (t.Hidden) continue;
            var c = t.At(frame);
            // A disabled clip is handled exactly like an empty spot on the track.
            if (c is { Enabled: false }) c = null;

            // A clip's Out transition is centred on the cut with the clip that follows it:
            // the first half plays over the outgoing clip, the second half over the incoming one.
            Clip? ha = null, hb = null;
            Transition? ht = null;
            if (c != null)
            {
                // Looks for an enabled clip ending exactly where this one starts and carrying an
                // Out transition, which makes this frame possibly part of its second half.
                var aDeclared = t.Clips.FirstOrDefault(x => x.End == c.Start && x.Out != null && x.Enabled);
                if (aDeclared != null)
                {
                    // Integer half, so the incoming side gets the extra frame: with 9 frames, half
                    // = 4, the outgoing clip's last 4 frames and the incoming clip's first 5
                    // frames.
                    long half = aDeclared.Out!.Frames / 2;
                    if (frame < c.Start + (aDeclared.Out.Frames - half)) { ha = aDeclared; hb = c; ht = aDeclared.Out; }
                }
                // Only when no earlier transition claimed the frame does this clip's own Out
                // transition into the next touching clip apply.
                if (ht == null && c.Out != null)
                {
                    var b = t.Clips.FirstOrDefault(x => x.Start == c.End && x.Enabled);
                    if (b != null)
                    {
                        long half = c.Out.Frames / 2;
                        if (frame >= c.End - half) { ha = c; hb = b; ht = c.Out; }
                    }
                }
            }
            if (ht != null)
            {
                long half = ht.Frames / 2;
                // hs is the cut point; the transition window starts half frames before it.
                long hs = hb!.Start;
                // Progress samples the middle of each frame: 9 frames, cut at 100, window starts
                // at 96, so frame 96 gives 0.5/9 ≈ 0.056 and frame 104 gives 8.5/9 ≈ 0.944.
                double progress = Math.Clamp((frame - (hs - half) + .5) / Math.Max(1, ht.Frames), 0, 1);
                DrawTransition(p, s, frame, W, H, k, canvas, frames, ha!, hb!, ht.Type, progress);
                // A transition replaces the normal drawing for this track.
                continue;
            }

            if (c == null) continue;

            // Default fade-in/out for clips without an explicit transition.
            double fade = 1;
            string? fadeType = null;
            // Any clip sharing the edge counts as touching, enabled or not, and suppresses the
            // default fade on that side.
            bool touchesPrev = t.Clips.Any(x => x.End == c.Start && x != c);
            bool touchesNext = t.Clips.Any(x => x.Start == c.End && x != c);
            // Fade-in, e.g. with 10 In frames the first frame gets 0.5/10 = 0.05 and the tenth
            // 0.95.
            if (c.In != null && !touchesPrev && frame < c.Start + c.In.Frames) { fade = (frame - c.Start + .5) / c.In.Frames; fadeType = c.In.Type; }
            // When both fades overlap the lower value wins and the Out type takes precedence.
            if (c.Out != null && !touchesNext && frame >= c.End - c.Out.Frames) { fade = Math.Min(fade, (c.End - frame - .5) / c.Out.Frames); fadeType = c.Out.Type; }
            // Clamped because frames outside the fade windows can push the ratios out of 0..1.
            fade = Math.Clamp(fade, 0, 1);

            // Adjustment clips draw nothing themselves; they filter what is already on the canvas,
            // with the fade weakening the effect.
            if (c.Kind == ClipKind.Adjustment) { ApplyAdjustment(c, frame, W, H, k, canvas, fade); continue; }

            // fade-to-black / fade-to-white at the clip's free edge
            if (fadeType == "DipToBlack" || fadeType == "DipToWhite")
            {
                var layer = Temp(canvas.Length);
                // Drawn at full opacity and without blending into its own layer so the dip colour
                // can be mixed in before compositing.
                DrawClip(p, s, c, frame, W, H, k, layer, frames, 1, 0, 0, 1, true);
                var dip = Temp(canvas.Length);
                Array.Fill(dip, fadeType == "DipToWhite" ? 0xFFFFFFFFu : 0xFF000000u);
                // Mixes from the dip colour at fade 0 to the clip at fade 1, writing back into
                // layer.
                Pixels.Mix(dip, layer, layer, fade);
                // The clip's blend mode is applied only here, when the dipped layer goes onto the
                // canvas.
                Pixels.Over(canvas, layer, W, H, 1, Pixels.BlendIndex(c.Blend));
                Release(dip); Release(layer);
                continue;
            }

            // Plain case: the fade becomes an opacity multiplier.
            DrawClip(p, s, c, frame, W, H, k, canvas, frames, fade, 0, 0, 1, false);
        }
    }

    /// <summary>Blends two clips for a dissolve / push / slide / dip / wipe / iris / zoom
    /// instead of a hard cut.</summary>
    private void DrawTransition(Project p, Sequence s, long frame, int W, int H, double k,
        uint[] canvas, IFrameSource frames, Clip a, Clip b, string type, double t)
    {
        // Push and slide transitions need no layers: both clips are drawn straight onto the canvas
        // with horizontal offsets.
        switch (type)
        {
            case "PushLeft" or "PushRight":
            {
                // Push moves both clips together, e.g. PushLeft at t = 0.25 puts a at −0.25·W and
                // b at +0.75·W.
                double dir = type == "PushLeft" ? -1 : 1;
                DrawClip(p, s, a, frame, W, H, k, canvas, frames, 1, dir * t * W, 0, 1, false);
                DrawClip(p, s, b, frame, W, H, k, canvas, frames, 1, dir * (t - 1) * W, 0, 1, false);
                return;
            }
            // The outgoing clip stays put while the incoming one slides in from the right, offset
            // (1 − t)·W.
            case "SlideLeft":
                DrawClip(p, s, a, frame, W, H, k, canvas, frames, 1, 0, 0, 1, false);
                DrawClip(p, s, b, frame, W, H, k, canvas, frames, 1, (1 - t) * W, 0, 1, false);
                return;
        }

        // Everything else needs both sides rendered to their own transparent layers first.
        var la = Temp(canvas.Length);
        var lb = Temp(canvas.Length);
        // Smoothstep: t = 0.25 gives 0.15625, t = 0.5 gives 0.5, slowing the start and end.
        double e = t * t * (3 - 2 * t); // smoothstep easing for the zoom transition
        if (type == "CrossZoom")
        {
            // CrossZoom enlarges the outgoing clip from 1× to 1.6× while the incoming one shrinks
            // from 1.6× to 1×.
            DrawClip(p, s, a, frame, W, H, k, la, frames, 1, 0, 0, 1 + e * .6, true);
            DrawClip(p, s, b, frame, W, H, k, lb, frames, 1, 0, 0, 1.6 - e * .6, true);
        }
        else
        {
            DrawClip(p, s, a, frame, W, H, k, la, frames, 1, 0, 0, 1, true);
            DrawClip(p, s, b, frame, W, H, k, lb, frames, 1, 0, 0, 1, true);
        }

        // The result is built in place in la, so pixels the wipe or iris doesn't touch keep the
        // outgoing image.
        var mixed = la;
        switch (type)
        {
            case "DipToBlack" or "DipToWhite":
            {
                var mid = Temp(canvas.Length);
                Array.Fill(mid, type == "DipToWhite" ? 0xFFFFFFFFu : 0xFF000000u);
                // First half fades a into the solid colour, second half fades the colour into b; t
                // = 0.75 gives Mix(mid, lb, 0.5).
                if (t < .5) Pixels.Mix(la, mid, mixed, t * 2);
                else Pixels.Mix(mid, lb, mixed, (t - .5) * 2);
                Release(mid);
                break;
            }
            case "WipeLeft":
            case "WipeRight":
            {
                // WipeRight's edge moves from x = 0 to W, WipeLeft's from W to 0.
                double edge = type == "WipeRight" ? t * W : (1 - t) * W;
                // Softness is 1% of the width, at least one pixel, e.g. 19.2 px at W = 1920.
                double soft = Math.Max(1, W * .01);
                Parallel.For(0, H, y =>
                {
                    int row = y * W;
                    for (int x = 0; x < W; x++)
                    {
                        // =1 shows incoming, =0 outgoing; edge is a few pixels wide so
                        // the line isn't a hard rasterized step while it sweeps.
                        double side = Math.Clamp((type == "WipeRight" ? edge - x : x - edge) / soft + .5, 0, 1);
                        if (side >= 1) mixed[row + x] = lb[row + x];
                        else if (side > 0) mixed[row + x] = MixPx(la[row + x], lb[row + x], side);
                    }
                });
                break;
            }
            case "Iris":
            {
                // Half the canvas diagonal, so at t = 1 the circle reaches the corners from the
                // centre.
                double maxR = Math.Sqrt(W * (double)W + H * (double)H) / 2;
                double r = t * maxR;
                double soft = Math.Max(1, W * .01);
                Parallel.For(0, H, y =>
                {
                    int row = y * W;
                    for (int x = 0; x < W; x++)
                    {
                        double d = Math.Sqrt((x - W / 2.0) * (x - W / 2.0) + (y - H / 2.0) * (y - H / 2.0));
                        // Positive inside the circle: pixels well inside show b, those near the
                        // rim are blended across the soft band.
                        double side = Math.Clamp((r - d) / soft + .5, 0, 1);
                        if (side >= 1) mixed[row + x] = lb[row + x];
                        else if (side > 0) mixed[row + x] = MixPx(la[row + x], lb[row + x], side);
                    }
                });
                break;
            }
            default: // CrossDissolve, CrossZoom
                Pixels.Mix(la, lb, mixed, type == "CrossZoom" ? e : t);
                break;
        }
        // The mixed layer goes onto the canvas with the incoming clip's blend mode.
        Pixels.Over(canvas, mixed, W, H, 1, Pixels.BlendIndex(b.Blend));
        Release(la); Release(lb);
    }

    /// <summary>
    /// Blends one pixel by wrapping it in single-element arrays so Pixels.Mix's per-buffer blend
    /// can be reused.
    /// </summary>
    private static uint MixPx(uint x, uint y, double t)
    {
        var v = new uint[] { x };
        var w = new uint[] { y };
        var o = new uint[1];
        Pixels.Mix(v, w, o, t);
        return o[0];
    }

    private void ApplyAdjustment(Clip c, long frame, int W, int H, double k, uint[] canvas, double fade)
    {
        long local = frame - c.Start;
        // Only enabled non-geometric effects apply; with none the canvas is left untouched.
        var fx = c.Effects.Where(e => e.Enabled && !Fx.IsGeometric(e.Type)).ToList();
        if (fx.Count == 0) return;
        // Keyframed opacity in percent times the fade, e.g. 80 at fade 0.5 gives 0.4.
        double op = c.Value("opacity", local, c.Opacity) / 100 * fade;
        if (op <= 0) return;
        var fxSnap = Temp(canvas.Length);
        // Effects run on a snapshot so the snapshot can be blended back over the untouched canvas
        // at partial opacity.
        Array.Copy(canvas, fxSnap, canvas.Length);
        foreach (var e in fx) Fx.Apply(e.Type, key =>
        {
            string id = "fx." + e.Id + "." + key;
            // Parameter lookup: the effect's stored value, else the definition's default, else 0,
            // then overridden by any keyframes under "fx.<Id>.<key>".
            double dv = e.P.TryGetValue(key, out var v) ? v : Fx.Get(e.Type)?.Params.FirstOrDefault(q => q.key == key).def ?? 0;
            return c.Value(id, local, dv);
        }, e.Color, fxSnap, W, H, k);
        // Near-full opacity copies the result over instead of blending.
        if (op >= 0.999)
            Array.Copy(fxSnap, canvas, canvas.Length);
        else
            Pixels.Mix(canvas, fxSnap, canvas, op);
        Release(fxSnap);
    }

    /// <summary>Base pixel size of a clip's media at scale 1 (scaled to fit the sequence).</summary>
    public static (double W, double H) BaseSize(Clip c, MediaItem? m, Sequence s, double k = 1)
    {
        // Without media, or with non-positive media sizes, the clip is treated as sequence-sized.
        int mw = m?.Width ?? s.Width, mh = m?.Height ?? s.Height;
        if (mw <= 0 || mh <= 0) (mw, mh) = (s.Width, s.Height);
        // Contain fit: 1280×1024 media in a 1920×1080 sequence gives fit = min(1.5, 1.0547), so
        // 1350×1080 before k.
        double fit = Math.Min((double)s.Width / mw, (double)s.Height / mh);
        return (mw * fit * k, mh * fit * k);
    }

    /// <summary>
    /// Draws one clip in absolute target pixel space.
    /// extraScale/dx/dy are used by transitions (zoom, pan offset).
    /// </summary>
    public void DrawClip(Project p, Sequence s, Clip c, long frame, int W, int H, double k,
                         uint[] target, IFrameSource frames, double opacityMul,
                         double dx, double dy, double extraScale, bool layerMode)
    {
        long local = frame - c.Start;
        // Uses the larger absolute axis scale so the working resolution covers the more stretched
        // axis; a uniform clip looks only at scale.
        double sc = Math.Max(Math.Abs(c.Value("scale", local, c.Scale)),
                             c.UniformScale ? 0 : Math.Abs(c.Value("scaley", local, c.ScaleY))) / 100 * extraScale;
        double op = c.Value("opacity", local, c.Opacity) / 100 * opacityMul;
        // Nearly invisible or collapsed clips are skipped.
        if (op <= .001 || sc <= 1e-4) return;

        uint[]? src = null;
        int sw = 0, sh = 0;
        var m = c.MediaId == null ? null : p.MediaById(c.MediaId);
        // unit = target canvas px per source px.
        double unit = 0;
        switch (c.Kind)
        {
            case ClipKind.Video:
            {
                if (m == null || m.Missing) return;
                var (bw, bh) = BaseSize(c, m, s, k); // fit-to-sequence base
                // Decode at a working resolution that follows the clip's scale,
                // capped at the media's original size.
                double cap = Math.Max(1, m.Width / Math.Max(1, bw));
                double wScale = Math.Clamp(sc, 1, cap);
                // Rounded down to an even size of at least 2 (& −2 clears the low bit); bw 960 at
                // scale 1.5 gives 1440.
                sw = Math.Max(2, (int)Math.Round(bw * wScale) & -2);
                sh = Math.Max(2, (int)Math.Round(bh * wScale) & -2);
                src = frames.Video(c, m, frame, sw, sh);
                if (src == null) return;
                // unit shrinks the working frame back to base size (960 / 1440 ≈ 0.667) so the
                // clip's scale is applied only once, in the matrix.
                unit = bw / sw;
                break;
            }
            case ClipKind.Image:
            {
                if (m == null || m.Rt.ImagePixels == null) return;
                var (bw, bh) = BaseSize(c, m, s, k);
                // The lower .05 bound is overridden by the Max(1, …) below, so images are never
                // fetched smaller than base size.
                double iScale = Math.Clamp(sc, .05, Math.Max(1, m.Rt.ImageW / Math.Max(1, bw)));
                sw = Math.Max(1, (int)Math.Round(bw * Math.Max(1, iScale)));
                sh = Math.Max(1, (int)Math.Round(bh * Math.Max(1, iScale)));
                // Needing the full image or more uses the original pixels directly.
                if (sw >= m.Rt.ImageW || sh >= m.Rt.ImageH)
                {
                    sw = m.Rt.ImageW; sh = m.Rt.ImageH;
                    src = m.Rt.ImagePixels;
                }
                else
                {
                    src = ImageCache.Get(m, sw, sh); // downscaled to the needed size, cached
                    if (src == null) return;
                    if (src.Length != sw * sh) // size mismatch — fall back to the full image
                    {
                        sw = m.Rt.ImageW; sh = m.Rt.ImageH; src = m.Rt.ImagePixels;
                    }
                }
                unit = bw / sw;
                break;
            }
            case ClipKind.Title:
            {
                // Titles are rendered already at canvas scale k, hence unit 1.
                var (px, w, h) = TitleRenderer.Render(c.Title, k);
                if (px == null) return; src = px; sw = w; sh = h; unit = 1;
                break;
            }
            case ClipKind.Color:
            {
                // No full-canvas buffer: the clip's single colour as a 1x1 source.
                var color = TitleRenderer.ParseColor(c.Color, Colors.Black);
                // Packs the parsed colour as ARGB: alpha in the top byte, then red, green, blue.
                src = new uint[] { (uint)color.A << 24 | (uint)color.R << 16 | (uint)color.G << 8 | color.B };
                sw = 1; sh = 1; unit = 0; // the transform below maps the 1x1 source to the full canvas
                break;
            }
            default: return;
        }

        // Non-geometric effects mutate a copy of the source pixels before drawing.
        var filters = c.Effects.Where(e => e.Enabled && !Fx.IsGeometric(e.Type)).ToList();
        // Filters work on a copy so decoded, cached or original image pixels aren't altered; Color
        // clips skip them.
        if (filters.Count > 0 && c.Kind != ClipKind.Color)
        {
            var copy = new uint[src!.Length];
            Array.Copy(src, copy, src.Length);
            src = copy;
            foreach (var e in filters)
                Fx.Apply(e.Type, key =>
                {
                    string id = "fx." + e.Id + ".";
                    double dv = e.P.TryGetValue(key, out var v) ? v : Fx.Get(e.Type)?.Params.FirstOrDefault(q => q.key == key).def ?? 0;
                    return c.Value(id + key, local, dv);
                }, e.Color, src!, sw, sh, k);
        }

        // Flips are done by negative scale in the matrix rather than by moving pixels.
        bool flipH = c.Effects.Any(e => e.Enabled && e.Type == "FlipH");
        bool flipV = c.Effects.Any(e => e.Enabled && e.Type == "FlipV");

        // Crop: the clip's own crop values plus an enabled Crop effect, in percent of the source.
        double cl = c.Value("cropl", local, c.CropL), ct = c.Value("cropt", local, c.CropT);
        double cr = c.Value("cropr", local, c.CropR), cb = c.Value("cropb", local, c.CropB);
        var crop = c.Effects.FirstOrDefault(e => e.Enabled && e.Type == "Crop");
        // Crop effect values default to 0 and can be keyframed under the effect's id.
        double FxV(string key) => c.Value("fx." + crop!.Id + "." + key, local, crop.P.TryGetValue(key, out var v) ? v : 0);
        if (crop != null)
        {
            cl += FxV("left"); ct += FxV("top"); cr += FxV("right"); cb += FxV("bottom");
        }
        // Percent to source pixels, e.g. 10% of a 1440 px wide source is 144 px.
        cl = Math.Clamp(cl, 0, 100) / 100 * sw;
        ct = Math.Clamp(ct, 0, 100) / 100 * sh;
        cr = Math.Clamp(cr, 0, 100) / 100 * sw;
        cb = Math.Clamp(cb, 0, 100) / 100 * sh;
        if (c.Kind == ClipKind.Color) cl = ct = cr = cb = 0;
        // Crop is in source space; after a flip the source's right edge shows on the left, so the
        // values swap to keep trimming the visible sides.
        if (flipH) (cl, cr) = (cr, cl);
        if (flipV) (ct, cb) = (cb, ct);

        // ancK = source pixels per anchor unit (media pixels for video/images, canvas scale otherwise).
        double ancK = (c.Kind == ClipKind.Image || c.Kind == ClipKind.Video) && m is { Width: > 0 } ? (double)sw / m.Width : k;

        // Shared transform: translate anchor->origin, scale, rotate, then place on canvas.
        System.Windows.Media.Matrix Mtx(double lf)
        {
            // Rebuilt for any local time so motion blur can sample the transform between frames.
            double sz = c.Value("scale", lf, c.Scale) / 100 * extraScale;
            double sz2 = c.UniformScale ? sz : c.Value("scaley", lf, c.ScaleY) / 100 * extraScale;
            double rot = c.Value("rot", lf, c.Rotation);
            double ppx = c.Value("posx", lf, c.PosX);
            double ppy = c.Value("posy", lf, c.PosY);
            double anx = c.Value("ancx", lf, c.AnchorX);
            double any_ = c.Value("ancy", lf, c.AnchorY);
            var mx = System.Windows.Media.Matrix.Identity;
            if (c.Kind == ClipKind.Color)
            {
                // Solid Color is a 1x1 source and must fill the canvas at Size 100.
                mx.Translate(-.5 - anx * k / W, -.5 - any_ * k / H);
                mx.Scale(W * sz, H * sz2);
            }
            else
            {
                // Puts the anchor point at the origin so scaling and rotation pivot around it.
                mx.Translate(-sw / 2.0 - anx * ancK, -sh / 2.0 - any_ * ancK);
                double xScale = flipH ? -1 : 1, yScale = flipV ? -1 : 1;
                mx.Scale(unit * sz * xScale, unit * sz2 * yScale);
            }
            if (Math.Abs(rot) > 1e-4) mx.Rotate(rot);
            // Position is in sequence pixels scaled by k, measured from the canvas centre, plus
            // any transition offset.
            mx.Translate(W / 2.0 + ppx * k + dx, H / 2.0 + ppy * k + dy);
            return mx;
        }
        // In layer mode blend index 0 is used because the caller applies the blend when
        // compositing the layer.
        int blend = layerMode ? 0 : Pixels.BlendIndex(c.Blend);
        bool key = c.Kind == ClipKind.Video && !filters.Any(e => e.Type == "ChromaKey");
        Matrix mtx = Mtx(local);
        if (c.MotionBlur && c.MotionBlurAmount > .5)
        {
            // The shutter is a fraction of one frame, centred on the current frame's time.
            double shutter = Math.Clamp(c.MotionBlurAmount / 100.0, 0, 1);
            int samples = c.MotionBlurQuality switch { 0 => 6, 2 => 24, _ => 12 };
            // Draft cuts samples to a third, at least 4: 12 becomes 4, 24 becomes 8.
            if (Draft) samples = Math.Max(4, samples / 3);
            Matrix m0 = Mtx(local - shutter / 2), m1 = Mtx(local + shutter / 2);
            int tw = c.Kind == ClipKind.Color ? 1 : sw, th = c.Kind == ClipKind.Color ? 1 : sh;
            // Corner movement from shutter open to the frame and from the frame to shutter close,
            // in canvas pixels.
            double travel = MaxCornerTravel(m0, mtx, tw, th) + MaxCornerTravel(mtx, m1, tw, th);
            // Only split into several passes when the clip actually moves within the shutter.
            if (travel >= 1)
            {
                // About one sample per 2 px of travel within the quality limit, e.g. 9 px gives 5
                // samples.
                samples = Math.Clamp((int)Math.Ceiling(travel / 2), 2, samples);
                var mats = new Matrix[samples];
                for (int i = 0; i < samples; i++)
                    mats[i] = Mtx(local - shutter / 2 + shutter * (i + .5) / samples);
                DrawBlurred(target, W, H, src!, sw, sh, mats, op, blend, cl, ct, cr, cb);
                return;
            }
        }
        Pixels.Draw(target, W, H, src!, sw, sh, mtx, op, blend, cl, ct, cr, cb, key);
    }

    /// <summary>Largest distance any corner of the sw x sh source rect moves between two transforms.</summary>
    private static double MaxCornerTravel(Matrix a, Matrix b, int sw, int sh)
    {
        double travel = 0;
        // Corners of the uncropped source rect; with a 1×1 Color source that is the whole filled
        // area.
        foreach (var q in new[] { new Point(0, 0), new Point(sw, 0), new Point(sw, sh), new Point(0, sh) })
            travel = Math.Max(travel, (a.Transform(q) - b.Transform(q)).Length);
        return travel;
    }

    /// <summary>Motion blur: accumulates several transformed passes of the source into an
    /// alpha-weighted average over their common bounding box, then composites it.</summary>
    private void DrawBlurred(uint[] target, int W, int H, uint[] src, int sw, int sh, Matrix[] mats,
        double opacity, int blend, double cl, double ct, double cr, double cb)
    {
        // Target-space bounding box = union of all matrix corners.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        // Uses the cropped corners of every sample, so the box covers everything any pass can
        // draw.
        foreach (var mx in mats)
            foreach (var p in new[] { new Point(cl, ct), new Point(sw - cr, ct), new Point(sw - cr, sh - cb), new Point(cl, sh - cb) })
            {
                var tp = mx.Transform(p);
                x0 = Math.Min(x0, tp.X); y0 = Math.Min(y0, tp.Y);
                x1 = Math.Max(x1, tp.X); y1 = Math.Max(y1, tp.Y);
            }
        // Widened by one pixel each side for edge antialiasing and clamped to the canvas.
        int bx0 = Math.Clamp((int)Math.Floor(x0) - 1, 0, W), by0 = Math.Clamp((int)Math.Floor(y0) - 1, 0, H);
        int bx1 = Math.Clamp((int)Math.Ceiling(x1) + 1, 0, W), by1 = Math.Clamp((int)Math.Ceiling(y1) + 1, 0, H);
        int bw = bx1 - bx0, bh = by1 - by0;
        if (bw <= 0 || bh <= 0) return;

        // A full-canvas buffer, but only the bounding box is cleared and read between passes.
        var layer = Temp(W * H);
        // Per channel sums of colour times alpha plus summed alpha, over the bounding box only.
        var acc = new uint[bw * bh * 4]; // R,G,B,A per pixel over the bounding box only
        foreach (var mx in mats)
        {
            Parallel.For(by0, by1, y => Array.Clear(layer, y * W + bx0, bw)); // bounding box only
            // Each pass is drawn at full opacity and blend index 0; opacity and blend apply once
            // to the averaged result.
            Pixels.Draw(layer, W, H, src, sw, sh, mx, 1, 0, cl, ct, cr, cb, false);
            Parallel.For(by0, by1, y =>
            {
                int o = y * W, o2 = (y - by0) * bw * 4;
                for (int x = bx0; x < bx1; x++)
                {
                    uint p = layer[o + x];
                    uint a = p >> 24;
                    if (a == 0) continue;
                    int i = o2 + (x - bx0) * 4;
                    acc[i + 0] += ((p >> 16) & 255) * a;
                    acc[i + 1] += ((p >> 8) & 255) * a;
                    acc[i + 2] += (p & 255) * a;
                    acc[i + 3] += a;
                }
            });
        }
        int n = mats.Length;
        Parallel.For(by0, by1, y =>
        {
            int o = y * W, o2 = (y - by0) * bw * 4;
            for (int x = bx0; x < bx1; x++)
            {
                int i = o2 + (x - bx0) * 4;
                uint A = acc[i + 3];
                if (A == 0) layer[o + x] = 0;
                else
                {
                    // Alpha averages over all passes, counting empty ones, rounded: a pixel
                    // covered fully by 2 of 4 passes gets (510 + 2) / 4 = 128.
                    uint a = (uint)Math.Min(255, (A + n / 2) / n);
                    // Colour is alpha-weighted, so transparent passes don't darken it.
                    uint r = acc[i] / A, g = acc[i + 1] / A, b = acc[i + 2] / A;
                    layer[o + x] = a << 24 | r << 16 | g << 8 | b;
                }
            }
        });
        // The averaged layer gets the clip's opacity and blend here.
        Pixels.Over(target, layer, W, H, opacity, blend);
        Release(layer);
    }

    /// <summary>Target-space corners of a clip (for on-canvas Transform gizmos).</summary>
    public static System.Windows.Point[] Corners(Project p, Sequence s, Clip c, long frame, int W, int H)
    {
        // Same placement maths as DrawClip, but in base-size space with no working-resolution or
        // transition terms.
        double k = (double)W / s.Width;
        long local = frame - c.Start;
        double sz = c.Value("scale", local, c.Scale) / 100;
        double rot = c.Value("rot", local, c.Rotation);
        double sz2 = c.UniformScale ? sz : c.Value("scaley", local, c.ScaleY) / 100;
        double px = c.Value("posx", local, c.PosX), py = c.Value("posy", local, c.PosY);
        double ax = c.Value("ancx", local, c.AnchorX), ay = c.Value("ancy", local, c.AnchorY);
        double sw, sh;
        var m = p.MediaById(c.MediaId);
        double anchorScale;
        if (c.Kind == ClipKind.Title)
        {
            var (_, tw, th) = TitleRenderer.Render(c.Title, k);
            // Title anchors are in sequence pixels, scaled by k.
            sw = tw; sh = th; anchorScale = k;
        }
        else if (c.Kind is ClipKind.Adjustment or ClipKind.Color)
        {
            // Adjustment and Color clips cover the whole canvas.
            sw = W; sh = H; anchorScale = k;
        }
        else
        {
            // Gizmo spans the clip's fitted base size.
            var (bw, bh) = BaseSize(c, m, s, k);
            sw = bw; sh = bh;
            // Anchors in media pixels scale by base size over media width, matching ancK.
            anchorScale = m is { Width: > 0 } ? bw / m.Width : k;
        }
        var mx = Matrix.Identity;
        // Same order as DrawClip: anchor to origin, scale, rotate, then place around the canvas
        // centre.
        mx.Translate(-ax * anchorScale, -ay * anchorScale);
        mx.Scale(sz, sz2);
        mx.Rotate(rot);
        mx.Translate(W / 2.0 + px * k, H / 2.0 + py * k);
        return new[] { new Point(-sw / 2, -sh / 2), new Point(sw / 2, -sh / 2),
                       new Point(sw / 2, sh / 2), new Point(-sw / 2, sh / 2) }.Select(mx.Transform).ToArray();
    }
}
