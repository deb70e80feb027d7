/*
 * Turns projects into JSON text and back, and reads and writes them on disk. Deserialize reads the
 * JSON once as a node tree to choose a path: old filmstrip-style files go through Legacy.Convert,
 * everything else is deserialized directly. Both paths end in Normalize, which repairs nulls,
 * track layout, clip values, frame size and the active sequence id. Save writes through a
 * temporary file. Load then points missing media at same-named files in the project's folder. The
 * gain/dB helpers convert volumes, including the old linear volumes during legacy import.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalreRio.Core;

/// <summary>Reads and writes project files (JSON, .skyedit).</summary>
public static class ProjectIO
{
    public const string Ext = ".skyedit";
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
    /// <summary>
    /// Opts is also used for reading, where indentation has no effect; Compact is picked by passing
    /// indented false to Serialize.
    /// </summary>
    static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    public static string Serialize(Project p, bool indented = true)
        => JsonSerializer.Serialize(p, indented ? Opts : Compact);

    public static Project Deserialize(string json)
    {
        var node = JsonNode.Parse(json) ?? throw new InvalidDataException("Empty project file.");
        var version = node["Version"]?.GetValue<int>() ?? 1;
        // Both tests are needed: a file at version 1 or below without a Clips array, or a newer
        // file that has one, is deserialized normally. Convert runs Normalize itself.
        if (version <= 1 && node["Clips"] != null)
            return Legacy.Convert(node);
        var p = JsonSerializer.Deserialize<Project>(json, Opts)
                ?? throw new InvalidDataException("Empty project file.");
        Normalize(p);
        return p;
    }

    /// <summary>Guarantee fixed tracks and valid references after loading or editing.</summary>
    public static void Normalize(Project p)
    {
        // The ??= lines cover collections left null by the JSON, such as an explicit null
        // property.
        p.Media ??= new();
        p.Sequences ??= new();
        foreach (var s in p.Sequences)
        {
            s.Tracks ??= new();
            s.Markers ??= new();
            if (!s.Tracks.Any(t => t.Kind == TrackKind.Video)) s.Tracks.Insert(0, new Track { Kind = TrackKind.Video });
            if (!s.Tracks.Any(t => t.Kind == TrackKind.Audio)) s.Tracks.Add(new Track { Kind = TrackKind.Audio });
            // Order: all video tracks first, then all audio tracks.
            s.Tracks = s.Tracks.Where(t => t.Kind == TrackKind.Video)
                .Concat(s.Tracks.Where(t => t.Kind == TrackKind.Audio)).ToList();
            s.RenameTracks();
            foreach (var t in s.Tracks)
            {
                t.Clips ??= new();
                foreach (var c in t.Clips)
                {
                    c.Effects ??= new();
                    c.Keys ??= new();
                    // Speed must be finite and positive because Edit.MaxLength divides by it.
                    if (c.Speed <= 0 || !double.IsFinite(c.Speed)) c.Speed = 1;
                    // Length is in frames and is kept at 1 or more. Negative starts are clamped to
                    // frame 0.
                    if (c.Length < 1) c.Length = 1;
                    if (c.Start < 0) c.Start = 0;
                }
                // Sorting comes after the clamps because moving a Start to 0 can change the clip
                // order.
                t.Sort();
            }
            // If either side is out of range, both are reset. For example, 4000x20000 becomes
            // 1920x1080.
            if (s.Width < 16 || s.Height < 16 || s.Width > 8192 || s.Height > 8192) { s.Width = 1920; s.Height = 1080; }
            // Clearing the low bit rounds down to even: 1081 becomes 1080, and 17 becomes 16, so
            // the 16 minimum still holds.
            s.Width &= ~1;  // encoder requires even dimensions
            s.Height &= ~1;
            if (s.PixelsPerFrame <= 0 || !double.IsFinite(s.PixelsPerFrame)) s.PixelsPerFrame = 4;
        }

        // This sequence is added after the loop, so it gets none of the per-sequence repairs
        // above.
        if (p.Sequences.Count == 0) p.Sequences.Add(Sequence.Create("Sequence 01", 1920, 1080, "30/1"));
        // A null or stale ActiveSequenceId also falls back to the first sequence.
        if (p.Sequences.All(s => s.Id != p.ActiveSequenceId)) p.ActiveSequenceId = p.Sequences[0].Id;
    }

    /// <summary>
    /// Writes to a unique temp file and replaces the target, so a failed write can't
    /// truncate the project.
    /// </summary>
    public static void Save(Project p, string path)
    {
        var full = Path.GetFullPath(path);
        // The temp name is the full target path plus 8 GUID hex digits and ".tmp", so it sits in
        // the same folder as the target.
        var tmp = full + "." + System.Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            // If writing fails, the target is untouched and finally removes the partial temp file.
            // After a successful Move the temp file is gone, so finally does nothing.
            File.WriteAllText(tmp, Serialize(p));
            File.Move(tmp, full, overwrite: true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    public static Project Load(string path)
    {
        var p = Deserialize(File.ReadAllText(path));

        // Media may have moved with the project folder; try to relocate by file name.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        foreach (var m in p.Media)
        {
            // Only paths that do not exist are relocated; existing files keep their stored path.
            if (File.Exists(m.Path)) continue;
            var candidate = Path.Combine(folder, Path.GetFileName(m.Path));
            if (File.Exists(candidate)) m.Path = candidate;
        }
        return p;
    }

    /// <summary>dB ↔ gain factor (1.0 = 0 dB). -60 dB and below counts as silence.</summary>
    public static double GainToDb(double g) => g <= 0.001 ? -60 : 20 * System.Math.Log10(g);
    /// <summary>
    /// -6 dB gives about 0.501. Anything at or below -60 dB becomes 0, so very small gains
    /// round-trip to silence.
    /// </summary>
    public static double DbToGain(double db) => db <= -60 ? 0 : System.Math.Pow(10, db / 20);

    /// <summary>Pre-sequence JSON: <c>Assets</c>, <c>Clips</c> (filmstrip) and <c>Layers</c> (overlays).</summary>
    static class Legacy
    {
        public static Project Convert(JsonNode n)
        {
            // Missing fields fall back to 1920x1080 at 30 fps, and the integer rate is written as
            // "fps/1".
            int w = n["Width"]?.GetValue<int>() ?? 1920, h = n["Height"]?.GetValue<int>() ?? 1080, fps = n["Fps"]?.GetValue<int>() ?? 30;
            var p = new Project { Name = n["Name"]?.GetValue<string>() ?? "Imported project" };
            var seq = Sequence.Create(p.Name, w, h, $"{fps}/1");
            var rate = seq.Rate;

            // Old assets become media items, looked up by their id.
            var byRef = new Dictionary<string, MediaItem>();
            foreach (var a in n["Assets"]?.AsArray() ?? new JsonArray())
            {
                // Any kind other than "audio" or "image", or a missing kind, becomes Video.
                var kindStr = a["Kind"]?.GetValue<string>() ?? "video";
                var m = new MediaItem
                {
                    Id = a["Id"]?.GetValue<string>() ?? System.Guid.NewGuid().ToString("N"),
                    Path = a["Path"]?.GetValue<string>() ?? "",
                    Duration = a["Duration"]?.GetValue<double>() ?? 5,
                    Width = a["Width"]?.GetValue<int>() ?? 0,
                    Height = a["Height"]?.GetValue<int>() ?? 0,
                    HasAudio = a["HasAudio"]?.GetValue<bool>() ?? false,
                    Kind = kindStr == "audio" ? MediaKind.Audio : kindStr == "image" ? MediaKind.Image : MediaKind.Video,
                    FrameRate = $"{fps}/1"
                };
                m.Name = Path.GetFileName(m.Path);
                m.HasVideo = m.Kind != MediaKind.Audio;
                // Audio-only assets are always marked as having audio so they land on A1 below.
                if (m.Kind == MediaKind.Audio) m.HasAudio = true;
                p.Media.Add(m);
                // If ids repeat, both items go into Media, but lookups find the last one.
                byRef[m.Id] = m;
            }

            // First throws if the created sequence has no tracks with these names.
            var v1 = seq.Tracks.First(t => t.Name == "V1");
            var a1 = seq.Tracks.First(t => t.Name == "A1");
            // t0 is the running frame cursor, so filmstrip clips are laid end to end on V1/A1.
            long t0 = 0;
            foreach (var c in n["Clips"]?.AsArray() ?? new JsonArray())
            {
                // Clips whose asset is unknown are skipped and do not advance t0.
                if (!byRef.TryGetValue(c["AssetId"]?.GetValue<string>() ?? "", out var m)) continue;
                double src = c["In"]?.GetValue<double>() ?? 0, dout = c["Out"]?.GetValue<double>() ?? m.Duration;
                double speed = c["Speed"]?.GetValue<double>() ?? 1, vol = c["Volume"]?.GetValue<double>() ?? 1;
                // Timeline time is source time divided by speed. For example, In 2, Out 8, Speed 2
                // gives 3 seconds, converted to frames with a minimum of 1.
                long len = System.Math.Max(1, rate.SecondsToFrame((dout - src) / speed));
                // The video and audio halves share one LinkId, which is only created when the
                // media has audio.
                string? link = m.HasAudio ? System.Guid.NewGuid().ToString("N") : null;
                if (m.Kind != MediaKind.Audio)
                    v1.Clips.Add(new Clip { MediaId = m.Id, Name = m.Name,
                    Kind = m.Kind == MediaKind.Image ? ClipKind.Image : ClipKind.Video,
                    Start = t0, Length = len, SourceIn = src, Speed = speed, LinkId = link });
                if (m.HasAudio)
                    a1.Clips.Add(new Clip { MediaId = m.Id, Name = m.Name, Kind = ClipKind.Audio,
                        Start = t0, Length = len, SourceIn = src, Speed = speed, LinkId = link, Volume = GainToDb(vol) });
                t0 += len;
            }

            // Layers go onto the tracks above the first one of their kind.
            var videoLanes = seq.VideoTracks.ToList();
            var audioLanes = seq.AudioTracks.ToList();
            foreach (var l in n["Layers"]?.AsArray() ?? new JsonArray())
            {
                var lk = l["Kind"]?.GetValue<string>() ?? "image";
                int trackNo = l["Track"]?.GetValue<int>() ?? 1;
                double start = l["Start"]?.GetValue<double>() ?? 0, dur = l["Duration"]?.GetValue<double>() ?? 5;
                double lin = l["In"]?.GetValue<double>() ?? 0;
                double x = l["X"]?.GetValue<double>() ?? 0.1, y = l["Y"]?.GetValue<double>() ?? 0.1;
                double scale = l["Scale"]?.GetValue<double>() ?? 0.5, opacity = l["Opacity"]?.GetValue<double>() ?? 1;
                double lvol = l["Volume"]?.GetValue<double>() ?? 1;

                // The old opacity is a fraction; clips store a percentage, so 0.8 becomes 80.
                var clip = new Clip { Start = rate.SecondsToFrame(start),
                    Length = System.Math.Max(1, rate.SecondsToFrame(dur)), Opacity = opacity * 100 };
                if (lk == "audio")
                {
                    if (!byRef.TryGetValue(l["AssetId"]?.GetValue<string>() ?? "", out var m)) continue;
                    clip.Kind = ClipKind.Audio; clip.MediaId = m.Id; clip.Name = m.Name;
                    clip.SourceIn = lin; clip.Volume = GainToDb(lvol);
                    // Old track numbers are shifted by 2 and clamped to at least index 1, so
                    // layers never land on the first audio track. For example, Track 5 with two
                    // audio lanes gives 3, which clamps to 1.
                    audioLanes[System.Math.Clamp(trackNo - 2, 1, audioLanes.Count - 1)].Clips.Add(clip);
                    continue;
                }
                if (lk == "text")
                {
                    double fs = l["FontSize"]?.GetValue<double>() ?? 56;
                    clip.Kind = ClipKind.Title;
                    clip.Title = new TitleStyle { Text = l["Text"]?.GetValue<string>() ?? "Title", Size = fs, Align = 0, Bold = false };
                    clip.Name = clip.Title.Text;
                    // The stored position is measured from the frame centre. For example, x = 0.1
                    // at width 1920 gives -768. PosY is lowered by half the font size: y 0.1, h
                    // 1080, fs 56 gives -404.
                    clip.PosX = (x - 0.5) * w;
                    clip.PosY = (y - 0.5) * h + fs / 2;
                }
                else
                {
                    if (!byRef.TryGetValue(l["AssetId"]?.GetValue<string>() ?? "", out var m)) continue;
                    clip.Kind = ClipKind.Image; clip.MediaId = m.Id; clip.Name = m.Name;
                    // fit is the scale at which the media fits inside the frame. For example,
                    // 1000x1000 in 1920x1080 gives min(1.92, 1.08) = 1.08.
                    double fit = m.Width > 0 && m.Height > 0 ? System.Math.Min((double)w / m.Width, (double)h / m.Height) : 1;
                    double footW = w * scale;
                    // Scale is a percentage of the fitted size. With layer scale 0.5, footW is
                    // 960, so Scale is 960 / 1080 × 100, about 88.9.
                    clip.Scale = m.Width > 0 ? footW / (m.Width * fit) * 100 : scale * 100;
                    double footH = m.Width > 0 ? footW * m.Height / m.Width : h * scale;
                    // This turns the old top-left fraction into a centre offset. In the same
                    // example, 192 + 480 - 960 gives -288.
                    clip.PosX = x * w + footW / 2 - w / 2;
                    clip.PosY = y * h + footH / 2 - h / 2;
                }
                // Video layers use their track number as the lane index, clamped to at least 1, so
                // they never land on V1.
                videoLanes[System.Math.Clamp(trackNo, 1, videoLanes.Count - 1)].Clips.Add(clip);
            }
            // Layers were appended out of time order, so every track is sorted before Normalize.
            foreach (var t in seq.Tracks) t.Sort();

            p.Sequences.Add(seq);
            p.ActiveSequenceId = seq.Id;
            Normalize(p);
            return p;
        }
    }
}
