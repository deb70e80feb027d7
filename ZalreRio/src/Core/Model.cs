/*
 * Holds the saved project model for an editing timeline: a Project lists media items and
 * sequences, each Sequence holds tracks of clips plus markers, and each clip carries source
 * timing, transform, audio, effect and keyframe settings. Frame rates are stored as strings and
 * turned into FrameRate values on each read through FrameRate.Parse, which falls back to 30/1 on
 * bad input. Timecode converts between frame counts and H:M:S:F text using the rounded nominal
 * rate, with no drop-frame adjustment. Members marked JsonIgnore are either computed from stored
 * fields or, like MediaRuntime, kept in memory only.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Serialization;

namespace ZalreRio.Core;

/// <summary>Frame rate as a rational number. 30 fps is 30/1, 29.97 is 30000/1001.</summary>
public readonly record struct FrameRate(int Num, int Den)
{
    public double Fps => (double) Num / Den;
    /// <summary>
    /// Converts with Den/Num, so frame 30 at 30000/1001 gives 30 * 1001 / 30000 = 1.001 seconds.
    /// </summary>
    public double FrameToSeconds(double frame) => frame * Den / Num;
    public long SecondsToFrame(double seconds) => (long) Math.Round(seconds * Num / Den);
    /// <summary>
    /// The 1e-6 nudge keeps a product such as 2.9999999 from floating-point error counting as frame
    /// 3 rather than dropping to 2.
    /// </summary>
    public long SecondsToFrameFloor(double seconds) => (long) Math.Floor(seconds * Num / Den + 1e-6);
    /// <summary>
    /// Rounded whole rate: 29.97 gives 30 and 23.976 gives 24; Timecode uses this as the number of
    /// frames in one timecode second.
    /// </summary>
    public int Nominal => (int) Math.Round(Fps);
    /// <summary>
    /// Gives the "Num/Den" text, e.g. "30000/1001", which Parse reads back exactly.
    /// </summary>
    public string FfRate => $"{Num}/{Den}";
    /// <summary>
    /// Whole rates print as the integer; others print with up to three decimals in invariant
    /// culture, so 30000/1001 prints "29.97".
    /// </summary>
    public override string ToString() => Den == 1 ? $"{Num}" : Fps.ToString("0.###", CultureInfo.InvariantCulture);

    public static readonly FrameRate[] Common =
    [
        new(24000, 1001), new(24, 1), new(25, 1), new(30000, 1001), new(30, 1),
        new(50, 1), new(60000, 1001), new(60, 1), new(120, 1)
    ];

    /// <summary>
    /// Checks in order: input that is non-finite or not positive gives 30/1; a value within 0.005
    /// of a /1001 rate snaps to it (29.97 becomes 30000/1001); a value within 0.01 of an integer
    /// becomes that integer clamped to 1..240; anything else is kept to thousandths, so 12.5
    /// becomes 12500/1000.
    /// </summary>
    public static FrameRate FromDouble(double fps)
    {
        if (!double.IsFinite(fps) || fps <= 0) return new(30, 1);
        foreach (var (n, d) in new[] { (24000, 1001), (30000, 1001), (60000, 1001), (120000, 1001) })
            if (Math.Abs(fps - (double) n / d) < 0.005) return new(n, d);
        var near = (int) Math.Round(fps);
        if (Math.Abs(fps - near) < 0.01) return new(Math.Clamp(near, 1, 240), 1);
        return new((int) Math.Round(fps * 1000), 1000);
    }

    /// <summary>
    /// Accepts "n/d" with both parts positive integers, else a plain decimal read in invariant
    /// culture and passed to FromDouble, else 30/1. "25/0" fails the d &gt; 0 test and also fails
    /// as a decimal, so it yields 30/1.
    /// </summary>
    public static FrameRate Parse(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return new(30, 1);
        var parts = s.Split('/');
        if (parts.Length == 2 && int.TryParse(parts[0], out var n) && int.TryParse(parts[1], out var d) && n > 0 && d > 0)
            return new(n, d);
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return FromDouble(v);
        return new(30, 1);
    }
}

/// <summary>Timecode between frames and the H:M:S:F form.</summary>
public static class Timecode
{
    /// <summary>
    /// Formats the absolute value and prefixes "-" for negatives; hours are not wrapped at 24. At
    /// 25 fps, frame 3725 splits into 149 seconds and 0 frames, giving "00:02:29:00".
    /// </summary>
    public static string Format(long frame, FrameRate rate)
    {
        var neg = frame < 0;
        frame = Math.Abs(frame);
        var nominal = Math.Max(1, rate.Nominal);
        var f = frame % nominal; var total = frame / nominal;
        var s = $"{total / 3600:00}:{(total / 60) % 60:00}:{total % 60:00}:{f:00}";
        return neg ? "-" + s : s;
    }

    /// <summary>
    /// Negative or non-finite input counts as zero. Under an hour it gives "m:ss" (65 s gives
    /// "1:05"); from an hour up it gives "h:mm:ss" (3725 s gives "1:02:05").
    /// </summary>
    public static string Short(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        var t = TimeSpan.FromSeconds(seconds);
        return t.TotalHours >= 1 ? $"{(int) t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>
    /// ';' and '.' are treated as ':', and a leading '#' takes the rest as a raw frame number. One
    /// field is seconds, two are s:f, three m:s:f, four h:m:s:f; at 25 fps "1:02:05" gives
    /// (1*60+2)*25+5 = 1555. Fields are not range-checked, and frame stays 0 when parsing fails.
    /// </summary>
    public static bool TryParse(string? s, FrameRate rate, out long frame)
    {
        frame = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim().Replace(';', ':').Replace('.', ':');
        if (s.StartsWith('#')) return long.TryParse(s[1..], out frame);
        var parts = s.Split(':');
        var nums = new long[parts.Length];
        for (var i = 0; i < parts.Length; i++) if (!long.TryParse(parts[i], out nums[i])) return false;
        var nominal = Math.Max(1, rate.Nominal);
        long f;
        switch (nums.Length)
        {
            case 1: f = nums[0] * nominal; break;
            case 2: f = nums[0] * nominal + nums[1]; break;
            case 3: f = ((nums[0] * 60 + nums[1]) * nominal) + nums[2]; break;
            case 4: f = ((nums[0] * 3600 + nums[1] * 60 + nums[2]) * nominal) + nums[3]; break;
            default: return false;
        }
        frame = f;
        return true;
    }
}

public sealed class MediaItem
{
    /// <summary>
    /// A 32-hex-digit GUID; clips point back to it through MediaId, resolved by Project.MediaById.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public MediaKind Kind { get; set; }
    public double Duration { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string FrameRate { get; set; } = "30/1";
    public bool HasVideo { get; set; }
    public bool HasAudio { get; set; }
    public int AudioChannels { get; set; }
    public int SampleRate { get; set; }
    public string VideoCodec { get; set; } = "";
    public string AudioCodec { get; set; } = "";
    public long FileSize { get; set; }
    public string ColorSpace { get; set; } = "";
    /// <summary>Media bin path, '/'-separated, e.g. "Footage/Day 1".</summary>
    public string Bin { get; set; } = "";

    /// <summary>
    /// Parsed again on every read, so editing the FrameRate string takes effect at once.
    /// </summary>
    [JsonIgnore] public FrameRate Rate => Core.FrameRate.Parse(FrameRate);
    /// <summary>
    /// Queries the file system on every read.
    /// </summary>
    [JsonIgnore] public bool Missing => !File.Exists(Path);
    /// <summary>
    /// Audio shows duration and rate in kHz (44100 gives "44.1 kHz"), images show only their size,
    /// and every other kind shows size, rate and duration.
    /// </summary>
    [JsonIgnore] public string Info => Kind == MediaKind.Audio
        ? $"{Timecode.Short(Duration)}  ·  {SampleRate / 1000.0:0.#} kHz"
        : Kind == MediaKind.Image ? $"{Width} × {Height}"
        : $"{Width} × {Height}  ·  {Rate} fps  ·  {Timecode.Short(Duration)}";

    // Runtime state — lives on the object, memory only.
    [JsonIgnore] public MediaRuntime Rt { get; } = new();
}

/// <summary>
/// Per-item in-memory data: thumbnail, filmstrip, audio peaks and decoded image pixels. Ready is
/// volatile so a write to it on one thread is seen by reads on others.
/// </summary>
public sealed class MediaRuntime
{
    public System.Windows.Media.Imaging.BitmapSource? Thumb;
    public volatile bool Ready;
    public string Status = "";
    public Media.Filmstrip? Strip;
    public Media.AudioPeaks? Peaks;
    public string? ConformPath;
    public uint[]? ImagePixels;
    public int ImageW, ImageH;
}

public sealed class Track
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public TrackKind Kind { get; set; }
    public bool Locked { get; set; }
    public bool Hidden { get; set; }
    public bool Solo { get; set; }
    public double Volume { get; set; }
    public bool Targeted { get; set; } = true;
    public double Height { get; set; } = 54;
    public List<Clip> Clips { get; set; } = [];

    public void Sort() => Clips.Sort((a, b) => a.Start.CompareTo(b.Start));
    /// <summary>
    /// Linear scan over the half-open range [Start, End): a clip with Start 10 and Length 5 covers
    /// frames 10 through 14 but not 15.
    /// </summary>
    public Clip? At(long frame) => Clips.FirstOrDefault(c => c.Start <= frame && frame < c.End);
}

public sealed class Keyframe
{
    public long Frame { get; set; }       // at clip-local frames
    public double Value { get; set; }
    /// <summary>0 = linear, 1 = bezier (smoothstep), 2 = hold.</summary>
    public int Ease { get; set; }
}

/// <summary>The values of <see cref="Keyframe.Ease"/>.</summary>
public static class Interp
{
    public const int Linear = 0, Smooth = 1, Hold = 2;
}

public sealed class Effect
{
    /// <summary>
    /// Only the first 8 hex digits of a GUID, giving a shorter id than the one used by other
    /// objects.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    /// <summary>Internal id of the effect.</summary>
    public string Type { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Effect parameter values by parameter name.
    /// </summary>
    public Dictionary<string, double> P { get; set; } = [];
    public string? Color { get; set; }
}

public sealed class Transition
{
    public string Type { get; set; } = "CrossDissolve";
    public long Frames { get; set; } = 30;
}

public sealed class TitleStyle
{
    public string Text { get; set; } = "Title";
    public string Font { get; set; } = "Segoe UI";
    public double Size { get; set; } = 120;
    public bool Bold { get; set; } = true;
    public bool Italic { get; set; }
    public string Color { get; set; } = "#FFFFFFFF";
    public string StrokeColor { get; set; } = "#FF000000";
    public double StrokeWidth { get; set; }
    public bool Shadow { get; set; } = true;
    public bool Box { get; set; }
    public string BoxColor { get; set; } = "#CC000000";
    public int Align { get; set; } = 1;
    /// <summary>
    /// A memberwise copy is independent here because every member is a string or a value type.
    /// </summary>
    public TitleStyle Clone() => (TitleStyle) MemberwiseClone();
    /// <summary>
    /// Joins every style property with '|' into one string, so two styles with equal values give
    /// equal keys.
    /// </summary>
    public string Key => $"{Text}|{Font}|{Size}|{Bold}|{Italic}|{Color}|{StrokeColor}|{StrokeWidth}|{Shadow}|{BoxColor}|{Box}|{Align}";
}

public sealed class Clip
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? MediaId { get; set; }
    public ClipKind Kind { get; set; }
    public string Name { get; set; } = "";
    public string? Label { get; set; }

    // Timeline (sequence frames)
    public long Start { get; set; }
    /// <summary>
    /// Counted in sequence frames; End = Start + Length is exclusive.
    /// </summary>
    public long Length { get; set; }

    // Source
    /// <summary>Source seconds at the head of the clip (after speed).</summary>
    public double SourceIn { get; set; }
    public double Speed { get; set; } = 1;
    public bool Reverse { get; set; }
    public bool Enabled { get; set; } = true;
    public string? LinkId { get; set; }

    // Video
    public double Scale { get; set; } = 100;
    /// <summary>Non-uniform scale height percent when <see cref="UniformScale"/> is off.</summary>
    public double ScaleY { get; set; } = 100;
    public bool UniformScale { get; set; } = true;
    public double Opacity { get; set; } = 100;
    public string Blend { get; set; } = "Normal";
    public double PosX { get; set; }
    public double PosY { get; set; }
    public double Rotation { get; set; }
    public double AnchorX { get; set; }
    public double AnchorY { get; set; }
    public double CropL { get; set; }
    public double CropT { get; set; }
    public double CropR { get; set; }
    public double CropB { get; set; }
    public bool MotionBlur { get; set; }
    public double MotionBlurAmount { get; set; } = 50;
    public int MotionBlurQuality { get; set; } = 1;
    public bool OpticalFlow { get; set; }

    // Audio
    public double Volume { get; set; }
    public double Pan { get; set; }
    public bool Mute { get; set; }

    public string? Color { get; set; } = "#FF1E2230";
    public TitleStyle? Title { get; set; }

    // Effects and motion
    public List<Effect> Effects { get; set; } = [];
    /// <summary>param -> keyframes, frames are local to the clip.</summary>
    public Dictionary<string, List<Keyframe>> Keys { get; set; } = [];

    // Transitions
    public Transition? In { get; set; }
    public Transition? Out { get; set; }

    [JsonIgnore] public long End => Start + Length;
    [JsonIgnore] public bool IsVisual => Kind != ClipKind.Audio;
    [JsonIgnore] public bool HasSource => Kind is ClipKind.Video or ClipKind.Audio;

    /// <summary>
    /// Seconds into the clip are scaled by Speed and added to SourceIn, or taken back from the far
    /// end when reversed. With Start 100, Length 60, 30/1, Speed 2 and SourceIn 5, frame 115 gives
    /// 5 + 1 = 6 s forward, or 5 + 4 - 1 = 8 s reversed.
    /// </summary>
    public double SourceTimeAt(double seqFrame, FrameRate rate, double mediaDuration)
    {
        var localSeconds = rate.FrameToSeconds(seqFrame - Start) * Speed;
        var span = rate.FrameToSeconds(Length) * Speed;
        return Reverse ? SourceIn + span - localSeconds : SourceIn + localSeconds;
    }

    /// <summary>
    /// End of the used source span; in the example above this is 5 + 2 * 2 = 9 s.
    /// </summary>
    public double SourceOut(FrameRate rate) => SourceIn + rate.FrameToSeconds(Length) * Speed;

    /// <summary>
    /// Takes the first and last keys as the bounds, so it expects each list ordered by Frame;
    /// outside them the end values hold. A Hold key keeps its value up to the next key, and Smooth
    /// on either key of a pair applies smoothstep. With keys 0→0 and 10→100, frame 2.5 gives 25
    /// linear and 15.625 smoothed (u = 0.25 becomes 0.15625).
    /// </summary>
    public double Value(string param, double localFrame, double staticValue)
    {
        if (Keys is null || !Keys.TryGetValue(param, out var list) || list.Count == 0) return staticValue;
        if (localFrame <= list[0].Frame) return list[0].Value;
        if (localFrame >= list[^1].Frame) return list[^1].Value;
        for (var i = 0; i < list.Count - 1; i++)
        {
            var a = list[i]; var b = list[i + 1];
            if (localFrame < a.Frame || localFrame > b.Frame) continue;
            if (a.Ease == Interp.Hold) return a.Value;
            // Max(1, ...) keeps two keys on the same frame from dividing by zero.
            var u = (localFrame - a.Frame) / Math.Max(1, b.Frame - a.Frame);
            if (a.Ease == Interp.Smooth || b.Ease == Interp.Smooth) u = u * u * (3 - 2 * u);
            return a.Value + (b.Value - a.Value) * u;
        }
        // Reached when no adjacent pair brackets the frame, as with keys out of order.
        return staticValue;
    }

    public bool IsKeyed(string param) => Keys is not null && Keys.TryGetValue(param, out var l) && l.Count > 0;
}

public sealed class Marker
{
    public long Frame { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#FF2ED47A";
}

/// <summary>
/// Besides content, it saves view state: playhead, scroll and zoom in pixels per frame.
/// </summary>
public sealed class Sequence
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Sequence 01";
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public string FrameRate { get; set; } = "30/1";
    public int SampleRate { get; set; } = 48000;
    public List<Track> Tracks { get; set; } = [];
    public List<Marker> Markers { get; set; } = [];
    public long? InPoint { get; set; }
    public long? OutPoint { get; set; }
    public long Playhead { get; set; }
    public double Scroll { get; set; }
    public double PixelsPerFrame { get; set; } = 4;

    [JsonIgnore] public FrameRate Rate => Core.FrameRate.Parse(FrameRate);
    [JsonIgnore] public IEnumerable<Track> VideoTracks => Tracks.Where(t => t.Kind == TrackKind.Video);
    [JsonIgnore] public IEnumerable<Track> AudioTracks => Tracks.Where(t => t.Kind == TrackKind.Audio);
    /// <summary>
    /// Largest clip end over all tracks, or 0 when there are no clips.
    /// </summary>
    [JsonIgnore] public long Duration => Tracks.SelectMany(t => t.Clips).Select(c => c.End).DefaultIfEmpty(0).Max();
    [JsonIgnore] public IEnumerable<Clip> AllClips => Tracks.SelectMany(t => t.Clips);
    /// <summary>One line for headers: name, frame size and rate.</summary>
    [JsonIgnore] public string Summary => $"{Name}  ·  {Width}×{Height}  ·  {Rate} fps";
    /// <summary>
    /// List.Contains falls back to reference equality for Clip, so this finds the track holding
    /// that very object.
    /// </summary>
    public Track? TrackOf(Clip c) => Tracks.FirstOrDefault(t => t.Clips.Contains(c));
    public Clip? Find(string id) => AllClips.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Without a LinkId the clip stands alone; otherwise every clip sharing its LinkId is returned,
    /// itself included when it belongs to this sequence.
    /// </summary>
    public IEnumerable<Clip> Linked(Clip c) =>
        string.IsNullOrEmpty(c.LinkId) ? new[] { c } : AllClips.Where(x => x.LinkId == c.LinkId);

    /// <summary>
    /// Adds the video tracks first, then the audio tracks, and targets only the first track of each
    /// kind.
    /// </summary>
    public static Sequence Create(string name, int w, int h, string rate, int videoTracks = 3, int audioTracks = 3)
    {
        var s = new Sequence { Name = name, Width = w, Height = h, FrameRate = rate };
        for (var i = 1; i <= videoTracks; i++) s.Tracks.Add(new Track { Name = $"V{i}", Kind = TrackKind.Video, Targeted = i == 1 });
        for (var i = 1; i <= audioTracks; i++) s.Tracks.Add(new Track { Name = $"A{i}", Kind = TrackKind.Audio, Targeted = i == 1 });
        return s;
    }

    /// <summary>
    /// Renumbers in list order, so V1, V2 and so on follow the track order; any track whose Kind is
    /// not Video gets an A name.
    /// </summary>
    public void RenameTracks()
    {
        var v = 1; var a = 1;
        foreach (var t in Tracks) t.Name = t.Kind == TrackKind.Video ? $"V{v++}" : $"A{a++}";
    }
}

public sealed class Project
{
    public int Version { get; set; } = 2;
    public string App { get; set; } = "ZalreRio";
    public string Name { get; set; } = "Untitled";
    public List<MediaItem> Media { get; set; } = [];
    public List<Sequence> Sequences { get; set; } = [];
    public string? ActiveSequenceId { get; set; }

    /// <summary>
    /// A null id gives null without searching.
    /// </summary>
    public MediaItem? MediaById(string? id) => id is null ? null : Media.FirstOrDefault(m => m.Id == id);
}
