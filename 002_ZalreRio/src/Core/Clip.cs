using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreRio.Core;

public enum ClipKind { Video, Audio, Image, Title, Color, Adjustment }

/// <summary>One clip on a track. Times are frames of the owning sequence.</summary>
public class Clip
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ClipKind Kind { get; set; } = ClipKind.Video;
    /// <summary>MediaId referenced by this clip. Null for title/color/adjustment clips.</summary>
    public string? MediaId { get; set; }
    public string Name { get; set; } = "";

    /// <summary>First frame on the sequence timeline.</summary>
    public long Start { get; set; }
    /// <summary>Length on the timeline, frames.</summary>
    public long Length { get; set; } = 30;
    /// <summary>Source time, in seconds, where the clip starts.</summary>
    public double SourceIn { get; set; }

    /// <summary>1.0 = normal speed.</summary>
    public double Speed { get; set; } = 1.0;
    /// <summary>Gain in dB, 0 = unity. Ignored for clips without audio.</summary>
    public double Volume { get; set; }
    /// <summary>
    /// Muted silences audio only, while Enabled controls the whole clip.
    /// </summary>
    public bool Muted { get; set; }
    public bool Enabled { get; set; } = true;

    public double PosX { get; set; }                      // offset from canvas center, in canvas pixels
    public double PosY { get; set; }
    /// <summary>
    /// 100 means the media fills the canvas as fitted, not its native pixel size.
    /// </summary>
    public double Scale { get; set; } = 100;              // percent of the fit-to-canvas size
    public double Rotation { get; set; }                  // degrees
    public double Opacity { get; set; } = 100;            // percent

    /// <summary>Blend mode (see <see cref="BlendModes.All"/>). Normal = straight alpha over.</summary>
    public string BlendMode { get; set; } = BlendModes.Normal;

    /// <summary>Title / shape appearance (Kind == Title).</summary>
    public TitleStyle Title { get; set; } = new();

    /// <summary>Applied in order. Empty = pass-through.</summary>
    public List<Effect> Effects { get; set; } = new();

    /// <summary>Animated parameters, keyed by channel (<see cref="EditorApi.Channel"/>). Missing channel = static value.</summary>
    public Dictionary<string, List<Keyframe>> Keys { get; set; } = new();

    /// <summary>Links clips made from the same source (video + its audio).</summary>
    public string? LinkId { get; set; }

    /// <summary>
    /// Exclusive end: a clip at 10 with length 5 covers frames 10 to 14.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public long End => Start + Length;

    /// <summary>Timeline frames per underlying source frame (speed inverse).</summary>
    [System.Text.Json.Serialization.JsonIgnore] public double TimePerFrame => 1.0 / Speed;
}
