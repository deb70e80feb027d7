using System.Globalization;

namespace ZalreRio.Render;

/// <summary>One entry of the effect library.</summary>
public sealed class FxDef
{
    /// <summary>Internal id, the string stored in Effect.Type.</summary>
    public required string Type { get; init; }
    /// <summary>Display name.</summary>
    public required string Name { get; init; }
    /// <summary>Menu group.</summary>
    public required string Category { get; init; }
    /// <summary>The effect reads Effect.Color (a key colour picker is shown).</summary>
    public bool HasColor { get; init; }
    /// <summary>Animatable parameters; key is the last part of the "fx.&lt;id&gt;.&lt;key&gt;" anim name.</summary>
    public (string key, string label, double min, double max, double def)[] Params { get; init; } = [];
}

// Effect library — the single source of truth for the Effects panel, the Apply Effect menus and
// Effect Controls. Geometric effects (flips, crop) are not filters: the Compositor reads them and
// folds them into the clip's transform and crop. Everything else runs through Apply on the
// clip's straight-alpha BGRA source before it is drawn.
public static class Fx
{
    /// <summary>The order of this array is the order the menus list the effects in.</summary>
    public static readonly FxDef[] All =
    {
        new() { Type = "FlipH", Name = "Horizontal Flip", Category = "Transform" },
        new() { Type = "FlipV", Name = "Vertical Flip", Category = "Transform" },
        new() { Type = "Crop", Name = "Crop", Category = "Transform", Params =
        [
            ("left", "Left", 0, 100, 0), ("top", "Top", 0, 100, 0),
            ("right", "Right", 0, 100, 0), ("bottom", "Bottom", 0, 100, 0),
        ] },
        new() { Type = "ChromaKey", Name = "Chroma Key", Category = "Keying", HasColor = true, Params =
        [
            ("similarity", "Similarity", 0, 100, 40), ("softness", "Softness", 0, 100, 20),
        ] },
    };

    /// <summary>Null for an unknown type.</summary>
    public static FxDef? Get(string type) => All.FirstOrDefault(f => f.Type == type);

    /// <summary>Drawn by the Compositor as part of the clip's geometry rather than applied to pixels.</summary>
    public static bool IsGeometric(string type) => type is "FlipH" or "FlipV" or "Crop";

    /// <summary>
    /// Runs a filter on straight-alpha BGRA pixels in place. <paramref name="param"/> gives each
    /// parameter's value at the current frame, <paramref name="color"/> is Effect.Color and
    /// <paramref name="k"/> is canvas pixels per sequence pixel. An unknown or geometric type
    /// changes nothing.
    /// </summary>
    public static void Apply(string type, Func<string, double> param, string? color, uint[] px, int w, int h, double k)
    {
        switch (type)
        {
            case "ChromaKey":
                ChromaKey(px, w, h, ParseArgb(color) ?? 0xFF00B140u, param("similarity") / 100, param("softness") / 100);
                break;
        }
    }

    /// <summary>
    /// Keys on chroma (BT.601 Cb/Cr) and not on brightness, so a lighter or darker part of the screen
    /// still lands near the key. The distance is measured in units of the key colour's own chroma,
    /// so a grey (distance 1) always stays.
    /// Below similarity a pixel is removed, above similarity + softness it is kept, and in between
    /// its alpha ramps up.
    /// </summary>
    static void ChromaKey(uint[] px, int w, int h, uint key, double similarity, double softness)
    {
        var (kb, kr) = Chroma(key);
        double reach = Math.Max(1, Math.Sqrt(kb * kb + kr * kr));
        Parallel.For(0, h, y =>
        {
            for (int i = y * w, end = i + w; i < end; i++)
            {
                uint p = px[i];
                if (p >> 24 == 0) continue;
                var (cb, cr) = Chroma(p);
                double d = Math.Sqrt((cb - kb) * (cb - kb) + (cr - kr) * (cr - kr)) / reach;
                double keep = softness > 0 ? Math.Clamp((d - similarity) / softness, 0, 1) : d > similarity ? 1 : 0;
                if (keep >= 1) continue;
                px[i] = (uint)Math.Round((p >> 24) * keep) << 24 | (p & 0xFFFFFF);
            }
        });
    }

    static (double cb, double cr) Chroma(uint p)
    {
        double r = (p >> 16) & 255, g = (p >> 8) & 255, b = p & 255;
        return (-0.168736 * r - 0.331264 * g + 0.5 * b, 0.5 * r - 0.418688 * g - 0.081312 * b);
    }

    /// <summary>"#AARRGGBB" or "#RRGGBB" (alpha FF) as 0xAARRGGBB; null when unreadable.</summary>
    static uint? ParseArgb(string? hex)
    {
        var s = hex?.TrimStart('#');
        if (s is not { Length: 6 or 8 } || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return null;
        return s.Length == 6 ? 0xFF000000u | v : v;
    }
}
