/*
 * Checks that ExportPlan.Shape copies the encoding choices from stored defaults into a new
 * settings object, rounds the sequence size down to even numbers, and clears the range and path,
 * so that editing the copy leaves the defaults untouched.
 */
using ZalreRio.Core;
using ZalreRio.Render;
using ZalreRio.UI;

namespace ZalreRio.Tests;

public class ExportPlanTests
{
    [Fact]
    public void ShapeGivesFreshSettingsAtTheSequencesEvenSize()
    {
        var defaults = new ExportSettings { Format = "HEVC", Quality = 61, UseGpu = false, AudioKbps = 192, BitrateMbps = 7.5, Preset = "P",
            Width = 640, Height = 360, From = 5, To = 9, Path = @"C:\old.mp4" };
        var e = ExportPlan.Shape(new Sequence { Width = 1281, Height = 719 }, defaults);

        Assert.Equal(("HEVC", 61, false, 192, 7.5, "P"), (e.Format, e.Quality, e.UseGpu, e.AudioKbps, e.BitrateMbps, e.Preset));
        // 1281×719 becomes 1280×718, and From, To and Path start out empty.
        Assert.Equal((1280, 718, 0L, 0L, ""), (e.Width, e.Height, e.From, e.To, e.Path));

        // The dialog edits what it was given; the defaults stay as they were.
        Assert.NotSame(defaults, e);
        e.Format = "AV1"; e.Width = 16; e.Path = "x.mp4"; e.From = 3;
        Assert.Equal(("HEVC", 640, @"C:\old.mp4", 5L), (defaults.Format, defaults.Width, defaults.Path, defaults.From));
    }
}
