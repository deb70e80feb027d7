/*
 * Exports a range of a sequence by first mixing its audio into a temporary float WAV. Audio-only
 * formats encode that WAV directly; other formats have every frame composed, converted to yuv420p
 * and streamed into an ffmpeg process over a named pipe while ffmpeg muxes in the WAV.
 * ExportSettings holds the user's choices, and VideoArgs and PickEncoder turn them into encoder
 * arguments. Run owns the temporary work folder and a ".partial" output, which it renames onto the
 * target only after the probed duration matches. RenderVideo pairs a composing producer task with
 * a consumer loop that writes frames to the pipe and reports progress.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Collections.Concurrent;
using ZalreRio.Core;
using ZalreRio.Media;

namespace ZalreRio.Render;

public sealed class ExportSettings
{
    public string Format = "H264";
    public int Width = 1920, Height = 1080;
    public int Quality = 80;
    public bool UseGpu = true;
    public int AudioKbps = 320;
    public string Path = "";
    public string Preset = "Match Sequence";
    public double BitrateMbps;
    /// <summary>Picture range in sequence frames; To == 0 means through the end.</summary>
    public long From, To;

    /// <summary>
    /// Formats in this set skip video rendering entirely in Run.
    /// </summary>
    public bool AudioOnly => Format is "MP3" or "WAV" or "AAC";
    /// <summary>
    /// Any format not listed here, including H264, HEVC and AV1, gets ".mp4".
    /// </summary>
    public string Extension => Format switch
    {
        "ProRes" => ".mov",
        "MP3" => ".mp3",
        "WAV" => ".wav",
        "AAC" => ".m4a",
        _ => ".mp4",
    };

    /// <summary>Rough size estimate so the user sees what Quality/bitrate actually means.</summary>
    public long Estimate(double seconds)
    {
        // Bytes of compressed audio: 320 kbps gives 40,000 bytes per second.
        double audio = AudioKbps * 1000 / 8.0 * seconds;
        // The WAV estimate is stereo 16-bit PCM, which matches the pcm_s16le codec Run uses for
        // WAV, so AudioKbps plays no part.
        if (Format == "WAV") return (long)(AudioMixer.Rate * 2 * 2 * seconds);
        if (AudioOnly) return (long)audio;
        // An explicit bitrate wins; otherwise the rate scales with pixel count relative to 1080p.
        // For H264 at Quality 80 and 1920x1080 that is 5 + 0.8 × 15 = 17 Mbps, and 3840x2160 has
        // four times the pixels, so 68 Mbps.
        double mbps = BitrateMbps > 0 ? BitrateMbps : Format switch
        {
            "ProRes" => Width * Height / (1920.0 * 1080) * 220,
            "HEVC" => Width * Height / (1920.0 * 1080) * (3 + Quality / 100.0 * 9),
            "AV1" => Width * Height / (1920.0 * 1080) * (2.5 + Quality / 100.0 * 7),
            _ => Width * Height / (1920.0 * 1080) * (5 + Quality / 100.0 * 15),
        };
        // 17 Mbps over 10 s is 21,250,000 bytes, plus 400,000 bytes of 320 kbps audio.
        return (long)(mbps * 1e6 / 8 * seconds + audio);
    }
}

public sealed class ExportProgress
{
    /// <summary>
    /// Counted in frames; Run sets Total to the length of the exported range.
    /// </summary>
    public long Done, Total;
    public double Fps;
    public TimeSpan Elapsed, Remaining;
    public string Encoder = "";
    public string Stage = "";
    /// <summary>The newest composed frame (BGRA) for the monitor preview.</summary>
    public uint[]? Preview;
    public int PreviewW, PreviewH;
}

/// <summary>Video source for export, backed by its own decoder set.</summary>
internal sealed class ExportSource : IFrameSource, IDisposable
{
    /// <summary>
    /// Each ExportSource owns a separate DecoderSet instance, created here and released in Dispose.
    /// </summary>
    private readonly DecoderSet _set = new() { Timeout = 30000, Capacity = 12, AllowFlow = true };
    public ExportSource(Core.FrameRate r) { _set.Rate = r; }
    public uint[]? Video(Core.Clip c, MediaItem m, long seqFrame, int w, int h) => _set.Video(c, m, seqFrame, w, h);
    /// <summary>
    /// RenderVideo calls this every 120 frames to keep the decoder caches from growing over a long
    /// export.
    /// </summary>
    public void Trim() => _set.Trim(16);
    public void Dispose() => _set.Dispose();
}

public static class Exporter
{
    /// <summary>Encoder args for the quality or bitrate the export controls promise.</summary>
    private static List<string> VideoArgs(ExportSettings e, string encoder)
    {
        var a = new List<string> { "-c:v", encoder };
        // Quality maps to quantizer values with integer math, so higher Quality always gives a
        // lower (finer) value.
        int q = e.Quality;
        bool cbr = e.BitrateMbps > 0;
        // These strings are only used when a bitrate is set: 10 gives "10M", a max rate of "15M"
        // and a buffer of "20M". The 0.## format drops trailing zeros.
        string mb = $"{e.BitrateMbps:0.##}M", mbMax = $"{e.BitrateMbps * 1.5:0.##}M", mbBuf = $"{e.BitrateMbps * 2:0.##}M";
        switch (encoder)
        {
            case "h264_nvenc" or "hevc_nvenc" or "av1_nvenc":
                a.AddRange(["-preset", "p5", "-tune", "hq", "-rc", "vbr"]);
                if (cbr) a.AddRange(["-b:v", mb, "-maxrate", mbMax, "-bufsize", mbBuf]);
                else a.AddRange(["-cq", (encoder == "av1_nvenc" ? 48 - q * 30 / 100 : 36 - q * 20 / 100).ToString(), "-b:v", "0"]);
                a.AddRange(["-spatial-aq", "1", "-bf", "3"]);
                break;
            case "h264_qsv" or "hevc_qsv" or "av1_qsv":
                a.AddRange(["-preset", "slower"]);
                if (cbr) a.AddRange(["-b:v", mb, "-maxrate", mbMax]);
                else a.AddRange(["-global_quality", (36 - q * 20 / 100).ToString()]);
                break;
            case "h264_amf" or "hevc_amf" or "av1_amf":
                a.AddRange(["-quality", "quality"]);
                if (cbr) a.AddRange(["-rc", "vbr_peak", "-b:v", mb, "-maxrate", mbMax]);
                else { var v = (36 - q * 20 / 100).ToString(); a.AddRange(["-rc", "cqp", "-qp_i", v, "-qp_p", v, "-qp_b", v]); }
                break;
            case "libx265":
                a.AddRange(["-preset", "medium"]);
                if (cbr) a.AddRange(["-b:v", mb, "-maxrate", mbMax, "-bufsize", mbBuf]);
                else a.AddRange(["-crf", (34 - q * 20 / 100).ToString()]);
                break;
            case "prores_ks":
                // Quality 90 or above selects profile 3, 60–89 selects 2, and anything lower
                // selects 1. The early return skips the hvc1 tag and the yuv420p format, because
                // ProRes sets its own 10-bit 4:2:2 format.
                a.AddRange(["-profile:v", q >= 90 ? "3" : q >= 60 ? "2" : "1", "-vendor", "apl0", "-pix_fmt", "yuv422p10le"]);
                return a;
            default:
                a.AddRange(["-preset", "medium"]);
                if (cbr) a.AddRange(["-b:v", mb, "-maxrate", mbMax, "-bufsize", mbBuf]);
                else a.AddRange(["-crf", (32 - q * 18 / 100).ToString()]);
                a.AddRange(["-profile:v", "high"]);
                break;
        }
        // The HEVC format gets the hvc1 tag whichever encoder was picked, GPU or software.
        if (e.Format == "HEVC") a.AddRange(["-tag:v", "hvc1"]);
        a.AddRange(["-pix_fmt", "yuv420p"]);
        return a;
    }

    private static async Task<string> PickEncoder(ExportSettings e)
    {
        string family = e.Format switch { "HEVC" => "hevc", "AV1" => "av1", _ => "h264" };
        // ProRes returns before any GPU query.
        if (e.Format == "ProRes") return "prores_ks";
        // H264 wider or taller than 4096 pixels never asks for a GPU encoder.
        if (e.UseGpu && !(family == "h264" && (e.Width > 4096 || e.Height > 4096)))
        {
            var gpu = await Hardware.BestGpu(family);
            // With no suitable GPU encoder, or with UseGpu off, the software encoder below is
            // used.
            if (gpu != null) return gpu;
        }
        return family switch { "hevc" => "libx265", "av1" => "libx265", _ => "libx264" };
    }

    /// <summary>Mix the sequence audio to 32-bit float WAV, streamed 1s at a time
    /// so long sequences never need the whole mix in RAM.</summary>
    public static void MixdownWav(Project p, Sequence s, long from, long to, string path, CancellationToken ct, Action<double>? progress = null)
    {
        var mixer = new AudioMixer();
        long sr = AudioMixer.Rate;
        // Sequence frames are converted to seconds and rounded to audio sample frames, and a
        // reversed range yields zero frames.
        long fromS = (long)Math.Round(s.Rate.FrameToSeconds(from) * sr);
        long toS = (long)Math.Round(s.Rate.FrameToSeconds(to) * sr);
        long frames = Math.Max(0, toS - fromS);
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        using var bw = new BinaryWriter(fs);
        // Each sample frame is two channels of 4-byte floats, so 8 bytes.
        long dataBytes = frames * 2 * 4;
        // The RIFF and data sizes are clamped to the 32-bit maximum, because the header fields
        // cannot hold larger mixes.
        bw.Write("RIFF"u8); bw.Write((uint)Math.Min(uint.MaxValue, 36 + dataBytes));
        bw.Write("WAVE"u8); bw.Write("fmt "u8);
        // The fmt chunk is 16 bytes long, with format tag 3 (float), 2 channels, the mixer rate, a
        // byte rate of rate × 8, a block align of 8 and 32 bits per sample.
        bw.Write(16); bw.Write((short)3);   // IEEE float
        bw.Write((short)2); bw.Write((int)sr);
        bw.Write((int)(sr * 8)); bw.Write((short)8); bw.Write((short)32);
        bw.Write("data"u8); bw.Write((uint)Math.Min(uint.MaxValue, dataBytes));
        // This buffer holds one second of interleaved stereo and is reused for every chunk.
        var chunk = new float[AudioMixer.Rate * 2];
        var bytes = new byte[chunk.Length * 4];
        for (long f = 0; f < frames; f += AudioMixer.Rate)
        {
            ct.ThrowIfCancellationRequested();
            // The last chunk can be shorter than a second.
            int n = (int)Math.Min(AudioMixer.Rate, frames - f);
            mixer.Mix(p, s, fromS + f, chunk, n);
            // Values are clamped to ±1 so mix overs don't exceed full scale in the float file.
            for (int i = 0; i < n * 2; i++) chunk[i] = Math.Clamp(chunk[i], -1f, 1f);
            // The copy takes n × 8 bytes: n frames × 2 channels × 4 bytes.
            Buffer.BlockCopy(chunk, 0, bytes, 0, n * 8);
            bw.Write(bytes, 0, n * 8);
            // The loop never runs when frames is 0, so this division never sees a zero total.
            progress?.Invoke((double)(f + n) / frames);
        }
    }

    /// <summary>Frames are composed on a worker thread and written as raw yuv420p to the
    /// encoder over a named pipe; the mixed audio is muxed in.</summary>
    public static async Task Run(Project p, Sequence s, ExportSettings e, IProgress<ExportProgress>? progress = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(e.Path)) throw new InvalidOperationException("Choose where to save the export.");
        // A To of 0, or any To at or before From, means export through the end of the sequence.
        long from = Math.Max(0, e.From), to = e.To > from ? e.To : s.Duration;
        if (to <= from) throw new InvalidOperationException("The sequence is empty — add clips to the timeline first.");
        string target = Path.GetFullPath(e.Path);
        // Full paths are compared case-insensitively, so a relative or differently cased path to a
        // source file is still rejected.
        if (p.Media.Any(m => string.Equals(Path.GetFullPath(m.Path), target, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Export can't overwrite one of the project's source files.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Each export gets its own work folder, named from 10 hex characters of a new GUID.
        string work = Path.Combine(MediaCache.Dir, "export-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(work);
        string wav = Path.Combine(work, "mix.wav");
        // "out.mp4" becomes "out.mp4.partial.mp4"; the real extension is kept so ffmpeg picks the
        // container from it.
        string partial = target + ".partial" + Path.GetExtension(target);
        var sw = Stopwatch.StartNew();
        // This single progress object is mutated and re-reported at every stage.
        var prog = new ExportProgress { Total = to - from, Stage = "Mixing audio" };
        try
        {
            // The mixdown runs on the thread pool, and its fraction is shown in the stage text.
            await Task.Run(() => MixdownWav(p, s, from, to, wav, ct, f =>
            {
                prog.Stage = $"Mixing audio {f:P0}";
                progress?.Report(prog);
            }), ct);
            if (e.AudioOnly)
            {
                // Audio-only export: encode the mix straight to the requested codec.
                prog.Stage = "Encoding audio";
                progress?.Report(prog);
                var aargs = new List<string> { "-hide_banner", "-loglevel", "error", "-y", "-i", wav };
                aargs.AddRange(e.Format switch
                {
                    "MP3" => ["-c:a", "libmp3lame", "-b:a", $"{e.AudioKbps}k"],
                    "WAV" => ["-c:a", "pcm_s16le"],
                    _ => ["-c:a", "aac", "-b:a", $"{e.AudioKbps}k"],
                });
                aargs.Add(partial);
                await FF.Run(FF.Ffmpeg, aargs, ct);
                // The rename overwrites an existing target only after the encode succeeded.
                File.Move(partial, target, true);
                prog.Done = prog.Total;
                progress?.Report(prog);
                return;
            }
            string encoder = await PickEncoder(e);
            // The loop runs at most twice: the first success breaks out, and the catch filter only
            // matches on attempt 0.
            for (int attempt = 0; ; attempt++)
            {
                // A GPU encoder that fails with an IOException gets one retry on the software
                // encoder, and only when the user did not cancel. The half-written partial file is
                // deleted so the retry starts fresh. RenderVideo blocks while it feeds the encoder, so it runs
                // off the caller's (UI) thread, which keeps showing progress and can cancel.
                try { await Task.Run(() => RenderVideo(p, s, e, from, to, wav, partial, encoder, prog, progress, sw, ct)); break; }
                catch (IOException) when (attempt == 0 && !encoder.StartsWith("lib") && encoder != "prores_ks" && !ct.IsCancellationRequested)
                {
                    // AV1 and HEVC both fall back to libx265.
                    encoder = e.Format is "HEVC" or "AV1" ? "libx265" : "libx264";       // GPU died mid-export
                    if (File.Exists(partial)) File.Delete(partial);
                }
            }
            prog.Stage = "Finalizing";
            progress?.Report(prog);
            // The finished file is probed to make sure it contains the whole range.
            var info = await Probe.Analyze(partial, ct);
            double expSec = s.Rate.FrameToSeconds(to - from);
            // The tolerance is the larger of 0.5 s and 2%: a 60 s export may differ by 1.2 s, a 10
            // s one by only 0.5 s.
            if (Math.Abs(info.Duration - expSec) > Math.Max(0.5, expSec * 0.02))
                throw new IOException($"The exported file is {info.Duration:0.00}s instead of {expSec:0.00}s.");
            File.Move(partial, target, true);
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this only cleans up
            // failures and cancellations. Errors are swallowed so cleanup never hides the original
            // exception.
            try { if (File.Exists(partial)) File.Delete(partial); } catch { }
            try { Directory.Delete(work, true); } catch { }
        }
    }

    private static async Task RenderVideo(Project p, Sequence s, ExportSettings e, long from, long to, string wav,
        string output, string encoder, ExportProgress prog, IProgress<ExportProgress>? progress, Stopwatch sw, CancellationToken ct)
    {
        // Clearing the low bit rounds odd sizes down, for example 1921 becomes 1920.
        int W = e.Width & ~1, H = e.Height & ~1;     // yuv420p needs even dims
        var rate = s.Rate;
        var (server, pipeName) = FastPipe.Create(PipeDirection.Out);
        using var _ = server;
        // Input 0 is raw video from the pipe at W×H and the sequence rate, and input 1 is the WAV.
        // The maps take the first video stream of one and the first audio stream of the other.
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "error", "-y",
            "-f", "rawvideo", "-pix_fmt", "yuv420p", "-s", $"{W}x{H}", "-r", rate.FfRate, "-i", pipeName,
            "-i", wav, "-map", "0:v:0", "-map", "1:a:0",
        };
        // The frames are BT.709; tag them so players don't have to guess the color space.
        if (encoder != "prores_ks")
            args.AddRange(["-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709", "-color_range", "tv"]);
        args.AddRange(VideoArgs(e, encoder));
        // ProRes gets 16-bit PCM audio; the others get AAC, with faststart moving the index to the
        // front of the file.
        if (encoder == "prores_ks") args.AddRange(["-c:a", "pcm_s16le"]);
        else args.AddRange(["-c:a", "aac", "-b:a", $"{e.AudioKbps}k", "-movflags", "+faststart"]);
        // The video is capped at exactly the range length, and -shortest ends the file at the
        // shorter stream.
        args.AddRange(["-frames:v", (to - from).ToString(), "-shortest", output]);
        prog.Encoder = encoder;
        prog.Stage = "Rendering";
        using var proc = FF.Start(FF.Ffmpeg, args, stdout: false, stderr: true);
        // Stderr is read concurrently, so a chatty ffmpeg cannot stall on a full stderr buffer
        // while this method writes frames.
        var errTask = proc.StandardError.ReadToEndAsync();
        // Cancelling kills ffmpeg, which breaks the pipe and ends the write loop with an
        // IOException.
        using var stop = ct.Register(() => FF.Kill(proc));

        // Connect to the encoder's pipe (fast path) or, if it never appeared,
        // report how ffmpeg died instead of a bare "pipe broke".
        if (!FastPipe.Connect(server, proc, 20000))
        {
            string msg = await errTask;
            throw new IOException($"The encoder ({encoder}) did not start: {FF.LastLines(msg, 600)}");
        }
        var stream = server;
        // This single yuv buffer is reused for every frame.
        var frame = new byte[Yuv.FrameBytes(W, H)];

        // Render on a worker thread; hand completed frames to the encoder in order.
        using var source = new ExportSource(rate);
        var comp = new Compositor();
        // Capacity 3 keeps the producer at most three frames ahead. The pool recycles the BGRA
        // buffers, so after start-up few new frames are allocated.
        var queue = new BlockingCollection<uint[]>(3);
        var pool = new ConcurrentBag<uint[]>();
        Exception? renderError = null;
        // Cancelled when the encoder goes away, so the producer never blocks on a full queue nobody drains.
        using var stopRender = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var producer = Task.Run(() =>
        {
            try
            {
                for (long f = from; f < to; f++)
                {
                    stopRender.Token.ThrowIfCancellationRequested();
                    if (!pool.TryTake(out var bgra)) bgra = new uint[W * H];
                    comp.Compose(p, s, f, W, H, bgra, source);
                    queue.Add(bgra, stopRender.Token);
                    // The cache is trimmed every 120 frames, starting with the first frame.
                    if ((f - from) % 120 == 0) source.Trim();   // bound the decode caches during long exports
                }
            }
            catch (Exception ex) { renderError = ex; }
            finally { queue.CompleteAdding(); }
        }, ct);
        long written = 0;
        try
        {
            foreach (var bgra in queue.GetConsumingEnumerable(ct))
            {
                Yuv.FromBgra(bgra, W, H, frame);
                stream.Write(frame, 0, frame.Length);
                // Progress is reported every 6 frames and on the final frame.
                if (++written % 6 == 0 || written == prog.Total)
                {
                    prog.Done = written;
                    prog.Elapsed = sw.Elapsed;
                    // Elapsed time comes from Run's stopwatch, so it includes the audio mix. With
                    // 600 frames left at 30 fps, Remaining is 20 s.
                    prog.Fps = written / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                    prog.Remaining = TimeSpan.FromSeconds((prog.Total - written) / Math.Max(0.01, prog.Fps));
                    // The preview is cloned because the buffer goes back to the pool and will be
                    // overwritten.
                    if (written % 30 == 0) { prog.Preview = (uint[])bgra.Clone(); prog.PreviewW = W; prog.PreviewH = H; }
                    progress?.Report(prog);
                }
                pool.Add(bgra);
            }
            stream.Flush();
            stream.WaitForPipeDrain();
            // Disposing the pipe after it drains signals end of input, so ffmpeg can finish the
            // file.
            stream.Dispose();
        }
        catch (IOException) { stopRender.Cancel(); }
        await producer;
        await proc.WaitForExitAsync();
        // A user cancellation takes precedence over render and encoder errors.
        ct.ThrowIfCancellationRequested();
        // Report the real cause of a render failure, not a cancellation.
        if (renderError != null && renderError is not OperationCanceledException)
            throw new IOException($"Rendering failed: {renderError.Message}", renderError);
        // The nonzero exit code is reported with the last stderr lines, and Run treats the
        // resulting IOException as a GPU failure worth one software retry.
        if (proc.ExitCode != 0)
        {
            string msg = await errTask;
            throw new IOException($"The encoder ({encoder}) failed: {FF.LastLines(msg, 600)}");
        }
        prog.Done = written;
        progress?.Report(prog);
    }

}
