/*
 * Exports a short conformed tone through Exporter.Run in each audio format and probes each result.
 * It also checks the three refusals: a blank path, an empty sequence, and a project source file as
 * the target. Every written file is added to a list, and all of them are deleted when xUnit
 * disposes the test class.
 */
using ZalreRio.Core;
using ZalreRio.Media;
using ZalreRio.Render;

namespace ZalreRio.Tests;

public sealed class ExportTests : IDisposable
{
    readonly List<string> _files = [];
    public void Dispose() { foreach (var f in _files) File.Delete(f); }

    /// <summary>A 1.5 s sequence (30 fps) holding one conformed two-second tone.</summary>
    async Task<(Project p, Sequence s)> Tone()
    {
        var m = await Probe.Analyze(TestMedia.Make("export-tone.wav", "-f", "lavfi", "-i", "sine=frequency=440:duration=2:sample_rate=48000"));
        m.Rt.ConformPath = await Assets.ConformAudio(m);
        _files.Add(m.Rt.ConformPath);
        var s = Sequence.Create("S", 160, 90, "30/1", 0, 1);
        // At 30 fps, 45 frames make 1.5 s, so the export is cut shorter than the two-second tone,
        // and the duration check below expects about that length.
        s.Tracks[0].Clips.Add(new Clip { Kind = ClipKind.Audio, MediaId = m.Id, Start = 0, Length = 45 });
        return (new Project { Media = [m], Sequences = [s] }, s);
    }

    [Fact]
    public async Task AudioExportWritesEachFormat()
    {
        var (p, s) = await Tone();
        foreach (var (format, codec) in new[] { ("WAV", "pcm_s16le"), ("MP3", "mp3"), ("AAC", "aac") })
        {
            var e = new ExportSettings { Format = format };
            e.Path = Path.Combine(TestMedia.Dir, "export" + e.Extension);
            _files.Add(e.Path);
            await Exporter.Run(p, s, e);
            var info = await Probe.Analyze(e.Path);
            Assert.Equal(codec, info.AudioCodec);
            Assert.InRange(info.Duration, 1.45, 1.6);
            // A finished export leaves behind no temporary file with ".partial" inserted before
            // the extension.
            Assert.False(File.Exists(e.Path + ".partial" + e.Extension));
        }
    }

    [Fact]
    public async Task ExportRefusesNoPathAnEmptySequenceAndASource()
    {
        var (p, s) = await Tone();
        var src = p.Media[0].Path;
        async Task<string> Refused(Sequence seq, string path) => (await Assert.ThrowsAsync<InvalidOperationException>(
            () => Exporter.Run(p, seq, new ExportSettings { Format = "WAV", Path = path }))).Message;

        Assert.Equal("Choose where to save the export.", await Refused(s, " "));
        Assert.Equal("The sequence is empty — add clips to the timeline first.",
            await Refused(Sequence.Create("E", 160, 90, "30/1", 0, 1), Path.Combine(TestMedia.Dir, "empty.wav")));
        var length = new FileInfo(src).Length;
        Assert.Equal("Export can't overwrite one of the project's source files.",
            await Refused(s, Path.GetRelativePath(Directory.GetCurrentDirectory(), src)));
        Assert.Equal(length, new FileInfo(src).Length);
    }
}
