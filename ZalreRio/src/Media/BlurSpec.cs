using ZalreRio.Core;

namespace ZalreRio.Media;

/// <summary>
/// What shutter a clip asks for, and how it is built: a fifth of a second at 240 fps is
/// 48 source frames averaged together. Shared by the places that render and describe the
/// blur, so they cannot drift apart.
/// </summary>
public sealed record BlurSpec(int Frames, double Fps, bool Flow)
{
    /// <summary>Identity for cached retimed renders; a change here must change the filename.</summary>
    public string Key => $"mb{Frames}@{Fps:0.###}{(Flow ? "f" : "")}";

    /// <summary>Span of blended output time, source frames across <c>tmix</c>'s window.</summary>
    public double Span => (Frames - 1) / Fps;

    /// <summary>
    /// Half the span: the offset that centres the blended window on the frame's own time.
    /// </summary>
    public double Lead => Span / 2;

    public static BlurSpec? For(Clip c, MediaItem m, FrameRate seq, bool allowFlow)
    {
        if (c == null || m == null || !c.MotionBlur || c.Kind != ClipKind.Video || c.Reverse) return null;
        var amount = Math.Clamp(c.MotionBlurAmount / 100.0, 0, 1);
        if (amount <= 0.001) return null;
        // Rates outside 1–2000 are treated as 30. Speed multiplies the rate, so 60 fps at 2x gives
        // 120 source frames per second.
        double fps = m.Rate.Fps is > 1 and < 2000 ? m.Rate.Fps : 30;
        double srcFps = fps * c.Speed;

        // Source frames per output frame, scaled by amount. At 50%, 240 fps into 30 gives
        // round(0.5*240/30) = 4 frames, and the result is capped at 48.
        int n = (int)Math.Round(amount * srcFps / seq.Fps);
        if (n >= 2) return new BlurSpec(Math.Min(n, 48), srcFps, false);
        if (!c.OpticalFlow || !allowFlow) return null;

        // Fewer than two real frames means in-between frames must be synthesised. The default
        // quality multiplier is 5, so full amount blends 5 frames at 5x the sequence rate.
        int mult = c.MotionBlurQuality switch { 0 => 3, 2 => 8, _ => 5 };
        return new BlurSpec(Math.Max(2, (int)Math.Round(amount * mult)), seq.Fps * mult, true);
    }

    /// <summary>Why a control reads as it does: shared so the inspector and render logs cannot
    /// describe the same clip two ways.</summary>
    public static string Describe(Clip c, MediaItem? m, FrameRate seq)
    {
        if (c.Kind != ClipKind.Video || m == null) return "Blurs animated position, scale and rotation.";
        double srcFps = m.Rate.Fps * c.Speed;
        var b = For(c, m, seq, true);
        if (b != null && !b.Flow)
            return $"Footage: {srcFps:0.#} fps into {seq.Fps:0.##} fps — blending {b.Frames} real frames per frame. " +
                   "Animated motion is blurred too.";
        if (b != null)
            return $"Footage: optical flow synthesizes {b.Frames} in-between frames (shown when paused and in export). " +
                   "Animated motion is blurred too.";
        // Footage below 1.5x the sequence rate cannot supply extra frames for blending.
        if (srcFps < seq.Fps * 1.5)
            return $"Footage is {m.Rate.Fps:0.#} fps — turn on optical flow to blur its motion. Animated motion is " +
                   "blurred either way.";
        return "Raise the amount to blend this footage's extra frames. Animated motion is blurred too.";
    }

    public static string Chain(BlurSpec b, double speed, double leadUsed, string scaleFilter, string? fpsFilter)
    {
        // Timestamps are divided by speed first, so tmix blends frames on the output timeline.
        var head = "setpts=PTS/" + FF.N(speed) + "," + scaleFilter;
        if (b.Flow)
            head += ",minterpolate=fps=" + FF.N(b.Fps) +
                    ":mi_mode=mci:mc_mode=aobmc:me_mode=bidir:vsbmc=1";
        // tmix averages the trailing frames, so shifting back by lead plus half span centres the
        // blur. The trim then drops the frames pushed before zero.
        var s = head + $",tmix=frames={b.Frames},setpts=PTS-{FF.N(leadUsed + b.Span / 2)}/TB,trim=start=0";
        return fpsFilter == null ? s : s + "," + fpsFilter;
    }
}
