using ZalreRio.Core;
using ZalreRio.Render;

namespace ZalreRio.UI;

/// <summary>The settings an export of a sequence starts from. Free of WPF types (it is tested on its own).</summary>
public static class ExportPlan
{
    /// <summary>A fresh <see cref="ExportSettings"/>, so the dialog's edits never reach <paramref name="defaults"/>:
    /// format, quality, GPU, audio bitrate, video bitrate and preset from the defaults; the sequence's size
    /// rounded down to even (encoders need even sizes); the whole sequence (From = To = 0) and no path yet.</summary>
    public static ExportSettings Shape(Sequence s, ExportSettings defaults) => new()
    {
        Format = defaults.Format, Quality = defaults.Quality, UseGpu = defaults.UseGpu, AudioKbps = defaults.AudioKbps,
        BitrateMbps = defaults.BitrateMbps, Preset = defaults.Preset,
        Width = s.Width & ~1, Height = s.Height & ~1, From = 0, To = 0, Path = "",
    };
}
