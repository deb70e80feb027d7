using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using ZalreRio.Core;
using ZalreRio.Media;

namespace ZalreRio.Render;

/// <summary>Scrubbing/draft source backed by a memory cache: grabs the exact frame once (seek+decode), cached
/// both as the draft-chain input and for instant reuse when the user seeks back. Resolution follows the preview
/// divisor, and the cache is flushed when that changes so draft quality is consistent.</summary>
internal sealed class ScrubSource : IFrameSource
{
    private readonly Dictionary<string, uint[]> _cache = new();
    private readonly System.Collections.Generic.LinkedList<string> _order = new();
    private long _bytes;
    private const long MaxBytes = 320L << 20;
    private readonly ConcurrentDictionary<string, long> _lastReq = new();   // per clip: previous request, for motion detection

    /// <summary>Decoders kept alive at the playhead — scrubbing consults them first, so dragging the handle
    /// grabs frames off an always-warm live decoder instead of spawning a seek-and-decode for every pixel
    /// moved, which is what beach-balls under that load.</summary>
    public DecoderSet? Parked;
    public FrameRate Rate;   // this source's own timebase — shared source files are decoded per consumer rate
    public bool QuickOnly;   // true while the still-from-filmstrip placeholder is being produced

    /// <summary>Result key: frame number (stable across sub-frame scrub positions), source, preview size, and the
    /// settings that change the result (blur strength and speed for motion-compensated frames).</summary>
    private string Key(Clip c, MediaItem m, double t, int w, int h)
    {
        var b = Blur(c, m);
        // Keying on the rounded source frame number makes sub-frame scrub positions share one
        // entry. Speed is part of the key only when a blur spec exists, because only then does it
        // change the pixels.
        return $"{m.Id}|{Math.Round(t * m.Rate.Fps)}|{w}x{h}|{b?.Key}|{(b != null ? c.Speed.ToString("R") : "")}";
    }

    private BlurSpec? Blur(Clip c, MediaItem m) => BlurSpec.For(c, m, Rate, allowFlow: true);
    private double SrcTime(Clip c, MediaItem m, long frame)
        => Math.Clamp(c.SourceTimeAt(frame, Rate, m.Duration), 0, Math.Max(0, m.Duration - 0.001));

    public bool Has(Clip c, MediaItem m, long frame, int w, int h)
    {
        lock (_cache) return _cache.ContainsKey(Key(c, m, SrcTime(c, m, frame), w, h));
    }

    private void Put(string key, uint[] px)
    {
        lock (_cache)
        {
            // A key that is already present is left alone. The first array stays cached and its
            // bytes are never counted twice.
            if (_cache.ContainsKey(key)) return;
            _cache[key] = px; _order.AddFirst(key); _bytes += px.Length * 4L;
            // Evicts oldest-first until the total is under 320 MiB. The newest entry always
            // survives, even if it alone exceeds the budget.
            while (_bytes > MaxBytes && _order.Count > 1)
            {
                var k = _order.Last!.Value; _order.RemoveLast();
                if (_cache.Remove(k, out var v)) _bytes -= v.Length * 4L;
            }
        }
    }
    public void Clear() { lock (_cache) { _cache.Clear(); _order.Clear(); _bytes = 0; } }

    public uint[]? Video(Clip c, MediaItem m, long frame, int w, int h)
    {
        var t = SrcTime(c, m, frame);
        var key = Key(c, m, t, w, h);
        var blur = Blur(c, m);
        lock (_cache) if (_cache.TryGetValue(key, out var hit)) return hit;

        // Placeholder pass: serve the filmstrip sample at this source time, scaled to the preview size.
        if (QuickOnly)
        {
            var strip = m.Rt.Strip;
            if (strip == null) return null;
            var (px, sw, sh) = strip.PixelsAt(t);
            return px == null ? null : Upscale(px, sw, sh, w, h);
        }

        // A live decoder parked near this frame serves it cheaply — with a wider reach while the requests move
        // forward in small steps. Flow-blur frames always take the single-frame grab below.
        var movingForward = _lastReq.TryGetValue(c.Id, out var prev) && frame > prev && frame - prev <= 120;
        _lastReq[c.Id] = frame;
        var live = blur is { Flow: true } ? null : Parked?.Find(c, m, w, h);
        // A parked decoder may serve frames up to 75 ahead while playback moves forward, and only
        // 8 otherwise. This keeps random seeks from waiting on a long decode-through.
        if (live is { Error: null } && live.CanServe(frame, movingForward ? 75 : 8))
            if (live.Get(frame, 600) is { } got)
            { var clone = (uint[])got.Clone(); Put(key, clone); return clone; }

        // No live decoder could serve it: grab the frame directly, and while the requests move forward park a
        // decoder at this frame so the next ones come off it.
        var dec = Assets.GrabFrame(m, t, w, h, default, blur, c.Speed).GetAwaiter().GetResult();
        if (dec != null) Put(key, dec);
        if (movingForward && Parked != null && !c.Reverse && blur is not { Flow: true })
            try { Parked.Ensure(c, m, frame, w, h); } catch { }
        return dec;
    }

    /// <summary>Decode missing items ahead of compositing — in parallel when there are several (split screen,
    /// picture-in-picture), so total prefetch time is the slowest source rather than their sum.</summary>
    public void Fetch(IEnumerable<(Clip, MediaItem, long, int, int)> items)
    {
        var missing = items.Where(i => !Has(i.Item1, i.Item2, i.Item3, i.Item4, i.Item5)).ToList();
        if (missing.Count == 0) return;
        // A single missing item is decoded on the calling thread, which avoids Parallel.ForEach
        // overhead. Several items run with at most 4 decodes at once.
        if (missing.Count == 1) { var i = missing[0]; Video(i.Item1, i.Item2, i.Item3, i.Item4, i.Item5); return; }
        Parallel.ForEach(missing, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i => Video(i.Item1, i.Item2, i.Item3, i.Item4, i.Item5));
    }

    /// <summary>Bilinear resample of opaque BGRA (placeholder frames scaled to preview size).</summary>
    private static uint[] Upscale(uint[] src, int sw, int sh, int w, int h)
    {
        var dst = new uint[w * h];
        // Source step per destination pixel. For example, sw = 160 and w = 640 give kx = 0.25.
        // Pixel centres are aligned with (x + 0.5) * k - 0.5.
        var kx = sw / (double)w; var ky = sh / (double)h;
        Parallel.For(0, h, y =>
        {
            // Weights are 8-bit fixed point (0..256). Rows past the bottom edge clamp to the last
            // row.
            var fy = Math.Max(0.0, (y + 0.5) * ky - 0.5); int y0 = Math.Min(sh - 1, (int)fy), y1 = Math.Min(sh - 1, y0 + 1); int wy = (int)((fy - y0) * 256);
            for (int x = 0; x < w; x++)
            {
                // Example with kx = 0.25: x = 3 gives fx = 0.375, so x0 = 0, x1 = 1 and wx = 96. x
                // = 0 gives a negative value, which clamps to 0.
                var fx = Math.Max(0.0, (x + 0.5) * kx - 0.5); int x0 = Math.Min(sw - 1, (int)fx), x1 = Math.Min(sw - 1, x0 + 1); int wx = (int)((fx - x0) * 256);
                var p00 = src[y0 * sw + x0]; var p01 = src[y0 * sw + x1]; var p10 = src[y1 * sw + x0]; var p11 = src[y1 * sw + x1];
                uint outpx = 0;
                // All four byte lanes are blended, alpha included, each by the same weights.
                for (int shift = 0; shift < 32; shift += 8)
                {
                    int top = (int)((p00 >> shift & 255) * (256 - wx) + (p01 >> shift & 255) * wx);
                    int bot = (int)((p10 >> shift & 255) * (256 - wx) + (p11 >> shift & 255) * wx);
                    // The horizontal and vertical weights each sum to 256. The product therefore
                    // carries a 65536 scale, which the shift by 16 removes.
                    outpx |= (uint)(((top * (256 - wy) + bot * wy) >> 16 & 255) << shift);
                }
                dst[y * w + x] = outpx;
            }
        });
        return dst;
    }
}

/// <summary>The sequence's mix as a NAudio source: the audio device pulls samples here, and the fed position is
/// what the transport clock follows — audio and video share one clock.</summary>
internal sealed class TimelineAudio : ISampleProvider
{
    private readonly PlaybackEngine _e;
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(AudioMixer.Rate, 2);
    public long Pos;                       // playhead in output samples
    private float[] _tmp = new float[8192];

    public TimelineAudio(PlaybackEngine e) { _e = e; }

    public int Read(float[] buffer, int offset, int count)
    {
        // The format is interleaved stereo, so count is in floats and frames is count / 2.
        int frames = count / 2;
        if (_tmp.Length < count) _tmp = new float[count];
        var (p, s) = _e.Content;
        // Content is read once per chunk, so a SetContent happening concurrently cannot split one
        // buffer between two sequences.
        try { _e.Mixer.Mix(p, s, Pos, _tmp, frames); }
        catch { Array.Clear(_tmp, 0, frames * 2); }
        Array.Copy(_tmp, 0, buffer, offset, frames * 2);
        Pos += frames;
        _e.AudioFed(Pos);   // handoff target for the visual clock
        // The timeline has no "end" mid-stream: always return what was asked (silence on a mix failure), so the
        // samples counted by the transport are the samples the device plays.
        return frames * 2;
    }
}

/// <summary>Transport + compositor + live decoders + audio device output.
/// Transport clock: audio device (when present) → Stopwatch fallback.</summary>
public sealed class PlaybackEngine : IDisposable
{
    // ---- content ----
    private Project? _p; private Sequence? _s;
    private readonly Compositor _comp = new();
    private readonly DecoderSet _play = new();
    private readonly ScrubSource _scrub = new();
    public readonly AudioMixer Mixer = new();
    public bool LoopPlayback;   // loop on body playback — single mechanism, no restart seam

    // ---- transport ----
    private volatile bool _playing;
    public double Speed { get; private set; } = 1;

    /// <summary>Edit-surface throttle: composite at W/divisor x H/divisor.</summary>
    public int PreviewDivisor = 1;
    private long _frame;
    public long Frame => Interlocked.Read(ref _frame);
    private readonly Stopwatch _clock = new();
    private long _audioStartSample;   // output-rate sample at start
    private long _clockStartFrame;    // frame number at Play()
    private TimelineAudio? _audio;
    private WasapiOut? _out;
    private bool _useAudioClock;
    private const double AudioLatency = 0.06;
    private long _lastScrubTick;
    private long _requested = -1, _lastRendered = -1, _inflight = -1;
    private long _fedPos, _fedTick;   // audio fed watermark + its timestamp — closes the last handoff gap
    private double _lastClock;        // last applied audio clock, so the playhead never steps back between ticks
    private Task? _fetch; private const int QuickPreviewDelayMs = 450;
    private bool _parked = true;
    private long _lastPublishTick;
    private readonly object _contentLock = new();
    /// <summary>
    /// The project is asserted non-null. Callers check the sequence first, and a non-null sequence
    /// implies SetContent has run.
    /// </summary>
    public (Project, Sequence?) Content { get { lock (_contentLock) return (_p!, _s); } }

    // ---- render target (owned here, consumer copies via callback) ----
    public int W { get; private set; } = 960;
    public int H { get; private set; } = 540;
    private uint[]? _front; private int _frontW, _frontH;
    public volatile bool NewFrame;
    public string Status { get; private set; } = "";
    /// <summary>Composite cost of the last frame, ms.</summary>
    public double RenderMs { get; private set; }
    public event Action<long>? FrameChanged;
    public event Action<bool>? PlayingChanged;
    public bool Playing => _playing;

    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _thread;
    private volatile bool _disposed;

    public PlaybackEngine()
    {
        _scrub.Parked = _play;
        _thread = new Thread(Loop) { IsBackground = true, Name = "playback", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void SetContent(Project p, Sequence? s, bool clearCache)
    {
        // The rates and the size are updated under the same lock as the content, so the render
        // loop never composites a new sequence at the old timebase or size.
        lock (_contentLock) { _p = p; _s = s; if (s != null) { _play.Rate = s.Rate; _scrub.Rate = s.Rate; UpdateSize(); } }
        if (clearCache) _scrub.Clear();
        // Resetting _lastRendered forces a redraw even if the frame number is unchanged.
        _lastRendered = -1; if (!_playing) RequestFrame(Frame);
    }

    public void SetPreviewDivisor(int d)
    {
        // The divisor is clamped to 1..8.
        PreviewDivisor = Math.Clamp(d, 1, 8);
        lock (_contentLock) UpdateSize();
        _scrub.Clear();   // the scrub cache keys by preview size, so a divisor change refills at the new size
        _lastRendered = -1; if (!_playing) RequestFrame(Frame);
    }

    private void UpdateSize()
    {
        if (_s == null) return;
        // Dimensions are rounded down to even and are at least 2. For example, 1920 / 3 gives 640,
        // and 1080 / 7 = 154 stays 154.
        W = Math.Max(2, (_s.Width / PreviewDivisor) & ~1);
        H = Math.Max(2, (_s.Height / PreviewDivisor) & ~1);
    }

    /// <summary>The latest frame (UI thread); clears <see cref="NewFrame"/>.</summary>
    public (uint[]? px, int w, int h) TakeFrame()
    {
        // Shares _outLock with Publish, so the UI never reads a half-copied buffer or mismatched
        // dimensions.
        lock (_outLock) { NewFrame = false; return (_front, _frontW, _frontH); }
    }
    private readonly object _outLock = new();

    /// <summary>Scrub: ask the render thread for frame <paramref name="frame"/>. Latest-wins: only the newest
    /// request is kept.</summary>
    public void RequestFrame(long frame)
    {
        // Overwrites any pending request, so only the latest scrub position is rendered. Negative
        // frames become 0.
        Interlocked.Exchange(ref _requested, Math.Max(0, frame));
        _wake.Set();
    }

    public void Seek(long frame)
    {
        frame = Math.Max(0, frame);
        // Seeking during playback restarts the transport at the new frame, so both the clock
        // anchor and the audio position move with it.
        if (_playing) { Pause(); Interlocked.Exchange(ref _frame, frame); Play(1); return; }
        Interlocked.Exchange(ref _frame, frame); RequestFrame(frame);
    }

    public void Toggle() { if (_playing) Pause(); else Play(1); }

    /// <summary>Start playback from the current frame; at or past the last frame it restarts from the beginning.</summary>
    public void Play(double speed = 1)
    {
        var (p, s) = Content;
        if (s == null || _disposed) return;
        // A repeat Play at the same speed is a no-op, so a running audio device and clock are not
        // torn down.
        if (_playing && Math.Abs(speed - Speed) < 1e-9) return;
        if (_playing) Pause();
        Speed = speed;
        long start = Frame;
        long dur = Math.Max(1, s.Duration);
        // Within the last frame counts as the end. With dur = 100, a start of 99 or later replays
        // from 0. Reverse play keeps its position.
        if (start >= dur - 1 && speed > 0) start = 0;         // replay from the beginning instead of dying instantly
        Interlocked.Exchange(ref _frame, start);

        // Decode + warm the whole first-frame dependency set UP FRONT, before the clock starts.
        // Must run while _playing is STILL false — the decode loop must not rush-idle/trim these live decoders.
        if (speed > 0)
        {
            var need = new CollectSource();
            // A throwaway composite whose only purpose is to record which decoders and frames the
            // start frame needs.
            _comp.Compose(p, s, start, W, H, new uint[W * H], need);
            var t0 = Stopwatch.StartNew();
            foreach (var (c, m, seqFrame, w, h) in need.Needed) _play.Ensure(c, m, seqFrame, w, h);   // start ALL decoders first: concurrent pre-roll
            foreach (var (c, m, seqFrame, w, h) in need.Needed)
                _play.Find(c, m, w, h)?.Get(seqFrame, Math.Max(10, 900 - (int)t0.ElapsedMilliseconds));   // ..then pay for the warm-up in parallel
        }

        // Clock starts NOW, anchored at the start frame.
        _clockStartFrame = start; _useAudioClock = false; _lastClock = 0;
        // Audio device output at 1x only; other rates play silent on the Stopwatch clock.
        if (Math.Abs(speed - 1.0) < 1e-9)
        {
            try
            {
                // Audio starts at the sample matching the start frame. For example, frame 48 at 24
                // fps is 2 s, which gives 96000 at 48 kHz.
                _audio = new TimelineAudio(this) { Pos = (long)Math.Round(s.Rate.FrameToSeconds(start) * AudioMixer.Rate) };
                _audioStartSample = _audio.Pos;
                // Seeds the watermark so ClockFrame does not read a stale position from a previous
                // play.
                Interlocked.Exchange(ref _fedPos, _audio.Pos);
                // Shared mode with event sync and a 60 ms buffer. AudioLatency mirrors this lead.
                _out = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, true, 60);
                _out.Init(_audio); _out.Play();
                _useAudioClock = true;
            }
            catch { DisposeAudio(); }   // no device/exclusive lock → Stopwatch clock
        }

        // The clock restarts after the pre-roll, so decoder warm-up time does not count as played
        // time.
        _clock.Restart();
        _playing = true;
        _parked = false;
        _wake.Set();
        PlayingChanged?.Invoke(true);
    }

    public void Pause()
    {
        if (!_playing) return;
        _playing = false;
        DisposeAudio();
        _clock.Stop();
        Speed = 1;
        // Marks recent activity so the park step waits 250 ms before placing decoders.
        _lastScrubTick = Environment.TickCount64; _parked = false;
        PlayingChanged?.Invoke(false);
        RequestFrame(Frame);   // settle on a full-quality frame
    }

    private void DisposeAudio()
    {
        // Each teardown step is guarded separately, so a failing Stop still lets Dispose run.
        try { _out?.Stop(); } catch { }
        try { _out?.Dispose(); } catch { }
        _out = null; _audio = null;
    }

    /// <summary>Called from TimelineAudio.Read (audio thread) after each chunk — just a watermark store with its
    /// timestamp.</summary>
    internal void AudioFed(long pos) { Interlocked.Exchange(ref _fedPos, pos); Interlocked.Exchange(ref _fedTick, Stopwatch.GetTimestamp()); }

    /// <summary>Clock readback = _clockStartFrame + elapsed play time, taken from the audio fed to the device when
    /// audio is running and from the Stopwatch otherwise.</summary>
    private long ClockFrame(Sequence s)
    {
        // Clock = samples the device has PLAYED (fed minus the device's buffered-ahead latency, a fixed lead),
        // extended by the time since the last feed up to that latency.
        double sec = _clock.Elapsed.TotalSeconds * Speed;
        if (_useAudioClock)
        {
            var fed = Interlocked.Read(ref _fedPos);
            if (fed > _audioStartSample)
            {
                // Example: 48000 samples fed past the start with sinceFed = 0.01 s gives 1.0 -
                // 0.06 + 0.01 = 0.95 s.
                double playedSec = (fed - _audioStartSample) / (double)AudioMixer.Rate;
                double sinceFed = (Stopwatch.GetTimestamp() - Interlocked.Read(ref _fedTick)) / (double)Stopwatch.Frequency;
                sec = Math.Max(0, playedSec - AudioLatency + Math.Min(sinceFed, AudioLatency));
                // Starvation: the device hasn't pulled for half a second. Never freeze the picture to match it.
                if (sinceFed > 0.5) sec = _clock.Elapsed.TotalSeconds;
            }
            else if (_clock.Elapsed.TotalSeconds < 0.4)
                sec = 0;   // open/pre-roll; after 0.4s of nothing, the device is actually unavailable
            else
            {
                Status = "Audio device isn't taking audio — check Windows sound output";
            }
            // With audio running, the clock never returns less than its last value, so switching
            // between feed-based and Stopwatch time cannot move the picture backwards.
            sec = Math.Max(sec, _lastClock);   // the playhead never steps backwards at a handoff
        }
        _lastClock = sec;
        // The epsilon keeps float error just below a frame boundary from dropping a frame. For
        // example, 0.95 s at 24 fps floors to frame 22.
        return _clockStartFrame + (long)Math.Floor(sec * s.Rate.Fps + 1e-6);
    }

    private void Publish(uint[] canvas, int w, int h, long frame)
    {
        lock (_outLock)
        {
            // Each frame gets a fresh front buffer, so one the UI took is never overwritten.
            _front = (uint[])canvas.Clone();
            _frontW = w; _frontH = h; NewFrame = true; _lastPublishTick = Environment.TickCount64;
        }
        // Raised outside the lock, so handlers cannot block Publish or TakeFrame.
        FrameChanged?.Invoke(frame);
    }

    private void Loop()
    {
        uint[]? canvas = null;
        long lastTrim = 0;
        while (!_disposed)
        {
            try
            {
                var (p, s) = Content;
                if (s == null) { _wake.WaitOne(100); continue; }
                _comp.Draft = _playing;
                int w = W, h = H;
                // The canvas is reused across iterations and reallocated only when the preview
                // size changes.
                if (canvas == null || canvas.Length != w * h) canvas = new uint[w * h];

                if (_playing)
                {
                    // With looping on, the Out point (when set) ends the loop; otherwise play runs to the end.
                    long end = Math.Max(1, s.Duration);
                    // The Out point bounds playback only while looping.
                    if (s.OutPoint is { } o && LoopPlayback) end = o;
                    long f = ClockFrame(s);
                    // Reverse play counts back from the start frame on the Stopwatch; passing frame 0 pauses below.
                    if (Speed < 0) f = _clockStartFrame - (long)Math.Floor(_clock.Elapsed.TotalSeconds * s.Rate.Fps * -Speed);
                    // _playing is cleared before Play so Play does not run Pause, which would
                    // raise events and request a scrub frame. Play then restarts from the In point
                    // with a fresh clock and audio.
                    if (f >= end) { if (LoopPlayback) { Interlocked.Exchange(ref _frame, s.InPoint ?? 0); _playing = false; DisposeAudio(); Play(Speed); continue; } Interlocked.Exchange(ref _frame, end); Pause(); continue; }
                    if (f < 0) { Interlocked.Exchange(ref _frame, 0); Pause(); continue; }
                    if (f != _lastRendered)
                    {
                        var sw = Stopwatch.StartNew();
                        // At 1x, live decoders get a 45 ms fetch timeout per frame.
                        if (Math.Abs(Speed - 1) < 1e-9) { _play.Timeout = 45; _comp.Compose(p, s, f, w, h, canvas, _play); }
                        else { _scrub.QuickOnly = false; _comp.Compose(p, s, f, w, h, canvas, _scrub); }   // non-1x play goes through the scrub path
                        RenderMs = sw.Elapsed.TotalMilliseconds;
                        _lastRendered = f; Interlocked.Exchange(ref _frame, f);
                        Publish(canvas, w, h, f);
                        // Read-ahead (full speed only): warm decoders for the cuts coming up in the next 2 s.
                        if (Math.Abs(Speed - 1) < 1e-9 && f % 8 == 0) Prefetch(p, s, f, w, h);
                    }
                    // Every 3 s the live decoder set is trimmed with a limit of 24.
                    if (Environment.TickCount64 - lastTrim > 3000) { _play.Trim(24); lastTrim = Environment.TickCount64; }
                    Thread.Sleep(2);   // frame-level rate control — don't spin the core
                    continue;
                }

                // Taking the request clears it, so a newer RequestFrame during this render shows
                // up as >= 0 below.
                long req = Interlocked.Exchange(ref _requested, -1);
                if (req >= 0)
                {
                    // Scrub path. Cached frames are instant; missing ones pay the decode. An in-flight decode is
                    // waited out (bounded) rather than discarded.
                    var need = new CollectSource();
                    _comp.Compose(p, s, req, w, h, canvas, need);
                    // A frame counts as ready when it is either cached or reachable within 8
                    // frames of a live decoder.
                    bool cached = need.Needed.All(n => _scrub.Has(n.Item1, n.Item2, n.Item3, n.Item4, n.Item5)
                        || (_play.Find(n.Item1, n.Item2, n.Item4, n.Item5)?.CanServe(n.Item3, 8) ?? false));
                    if (!cached && need.Needed.Count > 0)
                    {
                        if (_fetch != null && _inflight >= 0)
                        {
                            // Wait for the in-flight decode before touching the shared scrub cache — Fetch reads and
                            // writes that cache from its own thread. If it finished for an older position, show it.
                            // A fetch that failed is observed and dropped; waiting on it again would rethrow forever.
                            if (_fetch.IsFaulted) _ = _fetch.Exception;
                            else if (_fetch.Wait(250) && _inflight != req)
                            { _comp.Compose(p, s, _inflight, w, h, canvas, _scrub); Publish(canvas, w, h, _inflight); }
                            _inflight = -1;
                        }
                        var needed = need.Needed.ToList();
                        _inflight = req;
                        // A copy of the list is taken so the background Fetch does not enumerate
                        // the CollectSource.
                        _fetch = Task.Run(() => _scrub.Fetch(needed));
                        var waited = Stopwatch.StartNew();
                        bool showed = false, preempted = false;
                        while (!_fetch.Wait(10))
                        {
                            if (Interlocked.Read(ref _requested) >= 0) { preempted = true; break; }   // user moved on — don't make them wait this frame out
                            // Until the decode lands, show the filmstrip placeholder once — right away when nothing
                            // is on screen yet, otherwise after QuickPreviewDelayMs.
                            if (!showed && (_front == null || waited.ElapsedMilliseconds > QuickPreviewDelayMs))
                            {
                                QuickPreview(p, s, req, w, h, canvas); showed = true;
                            }
                        }
                        // After preemption _inflight stays set, so the next request waits on this
                        // decode before starting another.
                        if (!preempted) _inflight = -1;
                        if (preempted)
                        {
                            // Nothing published for a while and the decode still running: show the placeholder before
                            // re-aiming.
                            if (Environment.TickCount64 - _lastPublishTick > 300 && !_fetch.IsCompleted) QuickPreview(p, s, req, w, h, canvas);
                            continue;   // discard this frame, re-aim at the newest position
                        }
                    }
                    // Covers the case where QuickPreview's reset was raced by an earlier pass.
                    _scrub.QuickOnly = false;   // full draft now — the placeholder (if any) was just replaced
                    var swS = Stopwatch.StartNew();
                    _comp.Compose(p, s, req, w, h, canvas, _scrub);
                    RenderMs = swS.Elapsed.TotalMilliseconds;
                    _lastRendered = req;
                    Publish(canvas, w, h, req);
                    _lastScrubTick = Environment.TickCount64; _parked = false;
                    continue;
                }

                // Parked: after 250 ms of scrub inactivity, put a live decoder at the playhead so the next
                // seek is warm. Done once per idle stretch — never on the hot path.
                if (!_parked && Environment.TickCount64 - _lastScrubTick > 250)
                {
                    _parked = true;
                    var need = new CollectSource();
                    long f = Frame;
                    _comp.Compose(p, s, f, w, h, canvas, need);
                    foreach (var (c, m, seqFrame, cw, ch) in need.Needed) _play.Ensure(c, m, seqFrame, cw, ch);
                }
                _wake.WaitOne(30);
            }
            catch (Exception ex) { Status = ex.Message; Thread.Sleep(20); }
        }
    }

    /// <summary>Read-ahead during 1x play: for each enabled media clip whose cut (less half of the preceding
    /// clip's transition) falls within the next 2 s, start a live decoder at that cut.</summary>
    private void Prefetch(Project p, Sequence s, long frame, int w, int h)
    {
        var look = (long)(s.Rate.Fps * 2);
        foreach (var tr in s.VideoTracks)
        {
            if (tr.Hidden) continue;
            foreach (var c in tr.Clips)
            {
                if (c.Kind != ClipKind.Video || !c.Enabled) continue;
                // Walk back to the cut that starts this front (transition overlap still counts).
                long cutStart = c.Start - (c.In?.Frames ?? 0);
                var prev = tr.Clips.FirstOrDefault(x => x.End == c.Start && x.Out != null);
                // An adjoining previous clip with an Out transition replaces that: the cut starts
                // half of it earlier. For example, an Out of 24 frames gives 12 frames before
                // Start.
                if (prev != null) cutStart = c.Start - prev.Out!.Frames / 2;
                // Only cuts strictly ahead of the playhead and within 2 s are warmed.
                if (cutStart <= frame || cutStart > frame + look) continue;
                var m = p.MediaById(c.MediaId);
                if (m == null || m.Missing) continue;
                var need = new CollectSource();
                // Composites at a frame inside the clip so it appears in Needed, then parks its
                // decoder at the earlier cut start.
                _comp.Compose(p, s, Math.Max(cutStart, c.Start), w, h, new uint[w * h], need);
                foreach (var it in need.Needed.Where(n => n.Item1.Id == c.Id)) _play.Ensure(it.Item1, it.Item2, cutStart, it.Item4, it.Item5);
            }
        }
    }

    /// <summary>The filmstrip placeholder for one scrub request: no blur draft, no seek-and-decode — composited
    /// and published while the real decode is still running.</summary>
    private void QuickPreview(Project p, Sequence s, long frame, int w, int h, uint[] canvas)
    {
        _scrub.QuickOnly = true;
        try { _comp.Compose(p, s, frame, w, h, canvas, _scrub); }
        finally { _scrub.QuickOnly = false; }
        Publish(canvas, w, h, frame);
    }

    /// <summary>Still frame for export verification / posters: full scrub path (no live decoders involved).</summary>
    public uint[] RenderStill(Project p, Sequence s, long frame, int w, int h)
    {
        var canvas = new uint[w * h];
        // A private source with no parked decoders, so the playback cache and live decoders are
        // untouched.
        var scrub = new ScrubSource { Rate = s.Rate };
        var need = new CollectSource();
        // Its own compositor too: the render thread's pools its buffers and may be mid-frame.
        var comp = new Compositor();
        comp.Compose(p, s, frame, w, h, canvas, need);
        scrub.Fetch(need.Needed);
        comp.Compose(p, s, frame, w, h, canvas, scrub);
        return canvas;
    }

    public void Dispose()
    {
        // Set before waking, so the loop exits on its next check instead of waiting.
        _disposed = true;
        _wake.Set();
        DisposeAudio();
        _play.Dispose();
    }
}
