using System.Linq;

namespace ZalreRio.Render;

// Transition library — the single source of truth for the Transition dropdown and
// the per-transition settings panel. Type = the string stored in Transition.Type
// (also the engine discriminator); Name = the friendly label; Audio = an audio-
// crossfade curve (no adjustable settings).
public static class Transitions
{
    /// <summary>
    /// Entries with Audio set to true are crossfade curves and have no settings panel. The order of
    /// this array is the order the dropdown lists them in.
    /// </summary>
    public static readonly (string Type, string Name, bool Audio)[] All =
    {
        ("CrossDissolve",  "Cross Dissolve",  false),
        ("DipToBlack",     "Dip to Black",    false),
        ("DipToWhite",     "Dip to White",    false),
        ("WipeLeft",       "Wipe Left",       false),
        ("WipeRight",      "Wipe Right",      false),
        ("PushLeft",       "Push Left",       false),
        ("PushRight",      "Push Right",      false),
        ("SlideLeft",      "Slide Left",      false),
        ("CrossZoom",      "Cross Zoom",      false),
        ("Iris",           "Iris Round",      false),
        ("ConstantPower",  "Constant Power",  true),
        ("ConstantGain",   "Constant Gain",   true),
    };

    /// <summary>
    /// An unknown type matches no entry, so the default tuple has a null Name and the raw type
    /// string is returned. A null type gives null back.
    /// </summary>
    public static string Name(string type) => All.FirstOrDefault(t => t.Type == type).Name ?? type;
}
