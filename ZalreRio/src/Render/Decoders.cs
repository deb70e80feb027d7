using System.Diagnostics;
using System.IO;
using ZalreRio.Core;
using ZalreRio.Media;

namespace ZalreRio.Render;

/// <summary>Records what a composite needs instead of drawing it: the compositor is run against this to learn
/// which clips, sequence frames and decode sizes a frame depends on.</summary>
internal sealed class CollectSource : IFrameSource
{
    public readonly List<(Clip, MediaItem, long, int, int)> Needed = new();

    public uint[]? Video(Clip c, MediaItem m, long seqFrame, int w, int h)
    {
        Needed.Add((c, m, seqFrame, w, h));
        return null;
    }
}

/// <summary>Live FFmpeg decoders for playback and export: each one streams a clip forward at the sequence rate, so
/// consecutive frames come off a running process instead of a seek per frame. Clips are replaced by copies on
/// every edit, so a decoder is found by clip id plus everything that maps sequence frames to its pixels.
/// Thread-safe; bounded both in processes and in frames buffered per process.</summary>
public sealed class DecoderSet : IFrameSource, IDisposable
{
    public FrameRate Rate = new(30, 1);
    /// <summary>How long <see cref="Video"/> waits for a frame, ms; on a timeout the decoder's newest frame is
    /// returned instead.</summary>
    public int Timeout = 45;
    /// <summary>Frames a decoder may decode ahead of the one last asked for.</summary>
    public int Capacity = 6;
    /// <summary>Passed to <see cref="BlurSpec.For"/>: optical-flow blur is rendered only where this is set.</summary>
    public bool AllowFlow;

    /// <summary>Frames ahead a running decoder decodes through rather than being restarted at the request.</summary>
    private const int Reach = 48;
    /// <summary>Processes at most: starting another ends the least recently used (scrubbing parks one per move).</summary>
    private const int MaxLive = 32;
    private readonly Dictionary<string, LiveDecoder> _live = new();
    private long _tick;
    private bool _disposed;

    private string Key(Clip c, MediaItem m, BlurSpec? b, int w, int h)
        => $"{c.Id}|{m.Id}|{m.Path}|{c.SourceIn:R}|{c.Start}|{c.Speed:R}|{c.Reverse}|{b?.Key}|{w}x{h}|{Rate.FfRate}";

    private double SrcTime(Clip c, MediaItem m, long frame)
        => Math.Clamp(c.SourceTimeAt(frame, Rate, m.Duration), 0, Math.Max(0, m.Duration - 0.001));

    public uint[]? Video(Clip c, MediaItem m, long seqFrame, int w, int h)
    {
        var blur = BlurSpec.For(c, m, Rate, AllowFlow);
        // Reversed clips run backward through the source, which a forward stream can't: one grab per frame.
        if (c.Reverse) return Assets.GrabFrame(m, SrcTime(c, m, seqFrame), w, h, default, blur, c.Speed).GetAwaiter().GetResult();
        var d = Find(c, m, w, h);
        if (d == null || !d.CanServe(seqFrame, Math.Max(Reach, Capacity))) d = Start(c, m, seqFrame, w, h, blur);
        return d.Get(seqFrame, Timeout) ?? d.Newest;
    }

    /// <summary>The running decoder for this clip, mapping and size, or null.</summary>
    public LiveDecoder? Find(Clip c, MediaItem m, int w, int h)
    {
        var key = Key(c, m, BlurSpec.For(c, m, Rate, AllowFlow), w, h);
        lock (_live)
        {
            if (!_live.TryGetValue(key, out var d)) return null;
            d.LastUse = ++_tick;
            return d;
        }
    }

    /// <summary>Non-blocking: makes sure a decoder exists that can reach <paramref name="seqFrame"/>, restarting it
    /// there otherwise. Reversed clips are grabbed per frame, so nothing is started for them.</summary>
    public void Ensure(Clip c, MediaItem m, long seqFrame, int w, int h)
    {
        if (c.Reverse) return;
        var d = Find(c, m, w, h);
        if (d == null || !d.CanServe(seqFrame, Math.Max(Reach, Capacity)))
            Start(c, m, seqFrame, w, h, BlurSpec.For(c, m, Rate, AllowFlow));
    }

    /// <summary>Starts a decoder at <paramref name="seqFrame"/> in place of the one with the same key. The
    /// filters are those of <see cref="Assets.GrabFrame"/>, so a streamed frame is the frame a grab gives.</summary>
    private LiveDecoder Start(Clip c, MediaItem m, long seqFrame, int w, int h, BlurSpec? blur)
    {
        // Frames before the source's start (a transition's lead-in) hold the first frame the stream gives; it
        // starts at the first of them that reaches the source, so the frames after keep their times.
        long hold = (long)Math.Ceiling(Math.Max(0, -c.SourceTimeAt(seqFrame, Rate, m.Duration) / c.Speed * Rate.Fps) - 1e-6);
        double t = SrcTime(c, m, seqFrame + hold), seek = t;
        string fps = "fps=" + Rate.FfRate + (hold > 0 ? $",tpad=start={hold}:start_mode=clone" : ""), filter;
        if (blur != null)
        {
            seek = Math.Max(0, t - blur.Lead * c.Speed);
            filter = BlurSpec.Chain(blur, c.Speed, (t - seek) / c.Speed, $"scale={w}:{h}", fps);
        }
        else filter = $"setpts=PTS/{FF.N(c.Speed)},scale={w}:{h},{fps}";
        var key = Key(c, m, blur, w, h);
        var d = new LiveDecoder(m.Path, seek, filter, seqFrame, w, h, Capacity);
        var ended = new List<LiveDecoder>();
        lock (_live)
        {
            if (_live.Remove(key, out var old)) ended.Add(old);
            d.LastUse = ++_tick;
            _live[key] = d;
            // After Dispose (a frame still being composed on another thread) nothing is left running.
            while (_live.Count > (_disposed ? 0 : MaxLive)) ended.Add(TakeOldest());
        }
        foreach (var e in ended) e.Dispose();
        return d;
    }

    private LiveDecoder TakeOldest()
    {
        var oldest = _live.MinBy(kv => kv.Value.LastUse);
        _live.Remove(oldest.Key);
        return oldest.Value;
    }

    /// <summary>Ends the least recently used decoders beyond <paramref name="keep"/>.</summary>
    public void Trim(int keep)
    {
        var ended = new List<LiveDecoder>();
        lock (_live) while (_live.Count > Math.Max(0, keep)) ended.Add(TakeOldest());
        foreach (var e in ended) e.Dispose();
    }

    public void Dispose()
    {
        List<LiveDecoder> all;
        lock (_live) { _disposed = true; all = _live.Values.ToList(); _live.Clear(); }
        foreach (var d in all) d.Dispose();
    }
}

/// <summary>One FFmpeg process streaming a clip's frames for sequence frames F0, F0+1… (opaque BGRA at the decode
/// size) into a buffer of a few frames; its reader waits while the buffer is full.</summary>
public sealed class LiveDecoder : IDisposable
{
    internal long LastUse;
    private readonly int _w, _h, _capacity;
    private readonly object _lock = new();
    private readonly Queue<(long frame, uint[] px)> _ahead = new();
    private readonly Process? _proc;
    private long _next;          // the sequence frame the next decoded frame stands for
    private uint[]? _newest;     // the latest decoded frame
    private bool _ended, _disposed;

    /// <summary>Null while healthy; why the decoder failed otherwise.</summary>
    public string? Error { get; private set; }

    internal LiveDecoder(string path, double seek, string filter, long startFrame, int w, int h, int capacity)
    {
        _next = startFrame; _w = w; _h = h; _capacity = Math.Max(1, capacity);
        try
        {
            _proc = FF.Start(FF.Ffmpeg, new[]
            {
                "-hide_banner", "-loglevel", "error", "-nostdin", "-ss", FF.N(seek), "-i", path,
                "-an", "-sn", "-vf", filter, "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1"
            });
        }
        catch (Exception ex) { Error = ex.Message; _ended = true; return; }
        var err = _proc.StandardError.ReadToEndAsync();
        new Thread(() => Pump(_proc, err)) { IsBackground = true, Name = "decoder" }.Start();
    }

    /// <summary>Reads frames off FFmpeg's stdout until it ends or the decoder is disposed.</summary>
    private void Pump(Process proc, Task<string> err)
    {
        long first = _next;
        var buf = new byte[_w * _h * 4];
        var stream = proc.StandardOutput.BaseStream;
        try
        {
            while (true)
            {
                int got = 0, n;
                while (got < buf.Length && (n = stream.Read(buf, got, buf.Length - got)) > 0) got += n;
                if (got < buf.Length) break;
                var px = new uint[_w * _h];
                Buffer.BlockCopy(buf, 0, px, 0, buf.Length);
                // Opaque, as the single-frame grab gives it.
                for (int i = 0; i < px.Length; i++) px[i] |= 0xFF000000u;
                lock (_lock)
                {
                    while (_ahead.Count >= _capacity && !_disposed) Monitor.Wait(_lock);
                    if (_disposed) break;
                    _ahead.Enqueue((_next++, px));
                    _newest = px;
                    Monitor.PulseAll(_lock);
                }
            }
        }
        catch (Exception ex) { lock (_lock) if (!_disposed) Error ??= ex.Message; }
        if (!proc.WaitForExit(2000)) FF.Kill(proc);
        string log = err.Wait(1000) ? err.Result : "";
        lock (_lock)
        {
            _ended = true;
            if (!_disposed && Error == null)
            {
                if (proc.HasExited && proc.ExitCode != 0) Error = $"The decoder failed: {FF.LastLines(log, 300)}";
                else if (_next == first) Error = "No frame could be decoded here.";
            }
            Monitor.PulseAll(_lock);
        }
        proc.Dispose();
    }

    /// <summary>The latest decoded frame: what <see cref="DecoderSet.Video"/> shows when the asked-for one is late.</summary>
    internal uint[]? Newest { get { lock (_lock) return _newest; } }

    /// <summary>True when the frame is the one held or lies ahead within <paramref name="reach"/> of what is
    /// decoded; past the end of a finished stream its last frame holds.</summary>
    public bool CanServe(long seqFrame, int reach)
    {
        lock (_lock)
        {
            if (Error != null || _disposed) return false;
            long first = _ahead.Count > 0 ? _ahead.Peek().frame : _next;
            return seqFrame >= first && (_ended || seqFrame < _next + reach);
        }
    }

    /// <summary>The frame for <paramref name="seqFrame"/>, waiting up to <paramref name="timeoutMs"/> for it; frames
    /// before it are dropped. Null when late, behind this decoder, or failed.</summary>
    public uint[]? Get(long seqFrame, int timeoutMs)
    {
        long until = Environment.TickCount64 + timeoutMs;
        lock (_lock)
        {
            while (true)
            {
                while (_ahead.Count > 0 && _ahead.Peek().frame < seqFrame) { _ahead.Dequeue(); Monitor.PulseAll(_lock); }
                if (_ahead.Count > 0) return _ahead.Peek().frame == seqFrame ? _ahead.Peek().px : null;
                if (_ended || _disposed) return !_disposed && Error == null && seqFrame >= _next ? _newest : null;
                long left = until - Environment.TickCount64;
                if (left <= 0) return null;
                Monitor.Wait(_lock, (int)left);
            }
        }
    }

    /// <summary>Ends the process; the reader then stops.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _ahead.Clear();
            Monitor.PulseAll(_lock);
        }
        FF.Kill(_proc);
    }
}
