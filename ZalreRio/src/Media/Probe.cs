/*
 * Runs ffprobe for JSON stream and format data, then fills a MediaItem from the first video stream
 * that is not cover art and the first audio stream. The item is classed as a still image, video or
 * audio. Duration comes from the format block, or else from the video or audio stream. Small
 * helpers read JSON fields with empty or zero defaults, so a missing key never throws here. Checks
 * at the end reject files with no streams, no usable duration or no readable video size.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using ZalreRio.Core;

namespace ZalreRio.Media;

public static class Probe
{
    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".jfif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".ico" };

    /// <summary>Read a file's real streams, colour, frame rate and have a still image accepted too.</summary>
    public static async Task<MediaItem> Analyze(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("File not found.", path);
        var json = await FF.Run(FF.Ffprobe, new[]
        {
            "-v", "error", "-show_streams", "-show_format", "-of", "json", path
        }, ct);

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var streams = root.TryGetProperty("streams", out var sj) ? sj.EnumerateArray().ToList() : new List<JsonElement>();
        var ext = Path.GetExtension(path);

        JsonElement? video = null, audio = null;
        foreach (var s in streams)
        {
            var type = s.TryGetProperty("codec_type", out var tj) ? tj.GetString() : "";
            // The attached_pic disposition marks embedded artwork, so an audio file with a cover
            // picture is not taken as video.
            var pic = s.TryGetProperty("disposition", out var dj) && dj.TryGetProperty("attached_pic", out var ap) && ap.GetInt32() == 1;
            if (type == "video" && !pic && video == null) video = s;
            if (type == "audio" && audio == null) audio = s;
        }
        if (video == null && audio == null)
            throw new InvalidDataException("No video or audio streams were found in this file.");

        var item = new MediaItem
        {
            Path = Path.GetFullPath(path),
            Name = Path.GetFileName(path),
            FileSize = new FileInfo(path).Length
        };

        double dur = 0;
        // If the value is missing or unparsable, dur stays 0 and the stream durations below are
        // tried instead.
        if (root.TryGetProperty("format", out var fj) && fj.TryGetProperty("duration", out var dj2))
            double.TryParse(dj2.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out dur);

        // A known image extension is enough. Otherwise a lone video stream counts as a still only
        // if it is near-zero length or uses a still-picture codec, and has at most one frame. A
        // missing nb_frames counts as 1 and does not block this.
        bool isImage = ImageExt.Contains(ext) ||
            (video != null && audio == null &&
             (dur <= 0.05 ||
              Str(video.Value, "codec_name") is "png" or "mjpeg" or "bmp" or "tiff" or "webp") &&
             FramesCount(video.Value) <= 1);

        if (video != null)
        {
            var v = video.Value;
            item.HasVideo = true;
            item.Width = Int(v, "width");
            item.Height = Int(v, "height");
            item.VideoCodec = Str(v, "codec_name");
            item.ColorSpace = Str(v, "color_space");
            var rot = Rotation(v);
            // Values of 90, -90 and 270 all give 90 here, so width and height are swapped to match
            // how the picture is displayed.
            if (Math.Abs(rot) % 180 == 90) (item.Width, item.Height) = (item.Height, item.Width);

            // Rates of 0 or above 240 count as unreadable. For example, avg "0/0" parses to 0, so
            // r_frame_rate is tried next, then 30.
            double fps = ParseRate(Str(v, "avg_frame_rate"));
            if (fps <= 0 || fps > 240) fps = ParseRate(Str(v, "r_frame_rate"));
            if (fps <= 0 || fps > 240) fps = 30;
            item.FrameRate = FrameRate.FromDouble(fps).FfRate;
            if (dur <= 0 && v.TryGetProperty("duration", out var vd))
                double.TryParse(vd.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out dur);
        }
        if (audio != null)
        {
            var a = audio.Value;
            item.HasAudio = true;
            item.AudioChannels = Int(a, "channels");
            // sample_rate arrives as text, and 48000 is used if it cannot be parsed.
            item.SampleRate = int.TryParse(Str(a, "sample_rate"), out var sr) ? sr : 48000;
            item.AudioCodec = Str(a, "codec_name");
            if (dur <= 0 && a.TryGetProperty("duration", out var ad))
                double.TryParse(ad.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out dur);
        }

        if (isImage)
        {
            item.Kind = MediaKind.Image;
            item.HasAudio = false;
            item.Duration = 3600;   // an image has no length; the clip sets it
        }
        else
        {
            item.Kind = item.HasVideo ? MediaKind.Video : MediaKind.Audio;
            // This also rejects NaN or infinity parsed from the probe output.
            if (!double.IsFinite(dur) || dur <= 0)
                throw new InvalidDataException("This file has no usable duration.");
            item.Duration = dur;
        }

        if (item.HasVideo && (item.Width <= 0 || item.Height <= 0))
            throw new InvalidDataException("The video size could not be read.");

        return item;
    }

    /// <summary>
    /// A missing or non-numeric frame count counts as a single frame.
    /// </summary>
    private static int FramesCount(JsonElement v) => int.TryParse(Str(v, "nb_frames"), out var n) ? n : 1;

    /// <summary>
    /// Non-string values, such as numbers, come back as their JSON text, so callers can parse
    /// either form.
    /// </summary>
    private static string Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var p) ? (p.ValueKind == JsonValueKind.String ? p.GetString()! : p.ToString()) : "";

    private static int Int(JsonElement e, string k) => e.TryGetProperty(k, out var p) && p.TryGetInt32(out var i) ? i : 0;

    /// <summary>Display rotation, recorded either as side data or as a rotate tag.</summary>
    private static int Rotation(JsonElement v)
    {
        if (v.TryGetProperty("side_data_list", out var sd))
        {
            foreach (var d in sd.EnumerateArray())
                if (d.TryGetProperty("rotation", out var r) && r.TryGetInt32(out var deg)) return deg;
        }
        if (v.TryGetProperty("tags", out var tags) && tags.TryGetProperty("rotate", out var rt)
            && int.TryParse(rt.GetString(), out var rot)) return rot;
        return 0;
    }

    /// <summary>A rate comes back as a rational ("30000/1001") or a plain number; anything unreadable gives 0.</summary>
    public static double ParseRate(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        var parts = s.Split('/');
        // "30000/1001" gives about 29.97. A zero denominator such as "1/0" fails here and also
        // fails the plain parse below, so it gives 0. "25" skips this branch and is parsed
        // directly.
        if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0) return n / d;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
