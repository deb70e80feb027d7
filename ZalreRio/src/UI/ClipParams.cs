/*
 * Maps string parameter names to clip fields or to effect parameters named "fx.<id>.<key>", and
 * reads static values, writes them, and edits per-parameter keyframe lists held in c.Keys. Set
 * sends an edit to a keyframe or to the static value depending on whether the parameter is keyed.
 * ScrubValue is a WPF number control: a horizontal drag changes the value and raises Begin,
 * Changed and End, while a click without a drag opens a text box whose parsed entry raises
 * Committed.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalreRio.Core;
using ZalreRio.Render;

namespace ZalreRio.UI;

/// <summary>Animatable clip parameters — one place for read/write/keyframe ops
/// so inspector, viewer and ✓-menu all target the same notion of "anim name".</summary>
public static class ClipParams
{
    /// Static (unkeyed) value by param name.
    public static double Static(Clip c, string param) => param switch
    {
        "posx" => c.PosX, "posy" => c.PosY, "scale" => c.Scale, "rot" => c.Rotation,
        "opacity" => c.Opacity, "volume" => c.Volume, "pan" => c.Pan,
        "ancx" => c.AnchorX, "ancy" => c.AnchorY, "scaley" => c.ScaleY,
        "cropl" => c.CropL, "cropt" => c.CropT, "cropr" => c.CropR, "cropb" => c.CropB,
        _ => FxParam(c, param, out var e, out var key) ? e.P.TryGetValue(key, out var v) ? v
             : Fx.Get(e.Type)?.Params.FirstOrDefault(q => q.key == key).def ?? 0 : 0
    };
    /// <summary>
    /// This name table mirrors Static's table, so a new parameter must be added to both; a name
    /// that matches neither table nor a resolvable effect is ignored.
    /// </summary>
    static void SetStatic(Clip c, string param, double v)
    {
        switch (param)
        {
            case "posx": c.PosX = v; break;
            case "posy": c.PosY = v; break;
            case "scale": c.Scale = v; break;
            case "rot": c.Rotation = v; break;
            case "opacity": c.Opacity = v; break;
            case "volume": c.Volume = v; break;
            case "pan": c.Pan = v; break;
            case "ancx": c.AnchorX = v; break;
            case "ancy": c.AnchorY = v; break;
            case "scaley": c.ScaleY = v; break;
            case "cropl": c.CropL = v; break;
            case "cropt": c.CropT = v; break;
            case "cropr": c.CropR = v; break;
            case "cropb": c.CropB = v; break;
            default:
                if (FxParam(c, param, out var e, out var key)) e.P[key] = v; break;
        }
    }
    /// <summary>
    /// Parses "fx.&lt;id&gt;.&lt;key&gt;", for example "fx.a1.gain" gives effect a1 and key "gain";
    /// returns false without the prefix, with any part count other than three, or when no effect
    /// has that id.
    /// </summary>
    static bool FxParam(Clip c, string param, out Effect e, out string key)
    {
        // The out parameters must be assigned on every path, including the early false returns.
        e = null!; key = null!;
        if (!param.StartsWith("fx.")) return false;
        var parts = param.Split('.');                 // "fx.<id>.<key>"
        if (parts.Length != 3) return false;
        e = c.Effects.FirstOrDefault(x => x.Id == parts[1])!; key = parts[2];
        return e != null;
    }

    /// Value at a clip-local frame.
    public static double Get(Clip c, string param, long localFrame) => c.Value(param, localFrame, Static(c, param));

    /// Inspector edit: keyed → add/replace key at frame; static → set static.
    public static void Set(Clip c, string param, double v, long localFrame)
    {
        // A keyed parameter is edited by creating or overwriting a key at the frame, and its
        // static value stays unchanged.
        if (c.IsKeyed(param)) AddKey(c, param, localFrame, v);
        else SetStatic(c, param, v);
    }
    public static void AddKey(Clip c, string param, long localFrame, double v)
    {
        // Keeps the key inside the clip, for example Length 100 and frame 150 gives 99, and Length
        // 0 gives 0.
        localFrame = Math.Clamp(localFrame, 0, Math.Max(0, c.Length - 1));
        if (!c.Keys.TryGetValue(param, out var l)) c.Keys[param] = l = [];
        var ex = l.FirstOrDefault(x => x.Frame == localFrame);
        // A key already at this frame is overwritten in place, so a list never holds two keys on
        // one frame.
        if (ex != null) { ex.Value = v; return; }
        // A new key copies the ease of the first existing key, or 0 for the first key; sorting
        // keeps the list ordered by frame.
        l.Add(new Keyframe { Frame = localFrame, Value = v, Ease = l.Count > 0 ? l[0].Ease : 0 });
        l.Sort((a, b) => a.Frame.CompareTo(b.Frame));
    }

    /// ✓ animation menu: "Animate <param>" toggle — bakes/removes keys so
    /// values stay continuous (static ↔ one key at playhead).
    public static void ToggleAnimation(Clip c, string param, long localFrame)
    {
        if (c.IsKeyed(param))
        {
            // The value at the playhead is read before the keys are removed, so the static value
            // matches what was showing and nothing jumps.
            var cur = Get(c, param, localFrame);
            c.Keys.Remove(param);
            SetStatic(c, param, cur);
        }
        else AddKey(c, param, localFrame, Static(c, param));
    }

    /// Remove keyframe exactly at frame (no-op if none).
    public static bool RemoveKeyAt(Clip c, string param, long localFrame)
    {
        if (!c.Keys.TryGetValue(param, out var l)) return false;
        var n = l.RemoveAll(k => k.Frame == localFrame);
        // An emptied list is removed, so a parameter with no keys leaves no entry in Keys.
        if (l.Count == 0) c.Keys.Remove(param);
        return n > 0;
    }
    public static bool HasKeyAt(Clip c, string param, long localFrame) => c.Keys.TryGetValue(param, out var l) && l.Any(k => k.Frame == localFrame);

    /// Nearest existing key frame in direction (for key nav).
    public static long? NeighbourKey(Clip c, string param, long localFrame, bool forward)
    {
        if (!c.Keys.TryGetValue(param, out var l) || l.Count == 0) return null;
        // DefaultIfEmpty supplies a null, so Min or Max returns null when no key lies strictly
        // beyond the frame; for example, with keys 10, 20 and 30 at frame 20, forward gives 30 and
        // backward gives 10.
        return forward ? l.Where(k => k.Frame > localFrame).Select(k => (long?)k.Frame).DefaultIfEmpty().Min()
                       : l.Where(k => k.Frame < localFrame).Select(k => (long?)k.Frame).DefaultIfEmpty().Max();
    }

    public static void Reset(Clip c, string param)
    {
        c.Keys.Remove(param);
        // Scale, scaley and opacity reset to 100 and other names to 0; effect parameters use their
        // declared default, or 0 when the effect type is unknown.
        var def = param switch { "scale" or "scaley" or "opacity" => 100.0, _ => 0.0 };
        if (param.StartsWith("fx.") && FxParam(c, param, out var e, out var key))
            def = Fx.Get(e.Type)?.Params.FirstOrDefault(q => q.key == key).def ?? 0;
        SetStatic(c, param, def);
    }

    /// Every animatable param of a clip (for the viewer panel).
    public static IEnumerable<string> AllParams(Clip c)
    {
        if (c.IsVisual) { yield return "posx"; yield return "posy"; yield return "scale"; yield return "rot"; yield return "opacity"; }
        if (c.Kind == ClipKind.Audio) { yield return "volume"; yield return "pan"; }
        // Yields one name per declared parameter of each effect; an effect whose type Fx.Get does
        // not resolve adds none.
        foreach (var e in c.Effects)
            foreach (var (k, _, _, _, _) in Fx.Get(e.Type)?.Params ?? [])
                yield return "fx." + e.Id + "." + k;
    }
}

/// <summary>Premiere-style draggable number field: drag to scrub (shift=coarse,
/// ctrl=fine), single click → text box for typed entry.</summary>
public sealed class ScrubValue : Grid
{
    readonly TextBlock _text = new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0xA0, 0xFF)),
        FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.SizeWE,
    };
    readonly TextBox _box = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(4, 1, 4, 1), FontSize = 12, MinWidth = 64 };
    /// <summary>
    /// Min and Max bound both drags and typed entry; Step is the value change per pixel dragged.
    /// </summary>
    public double Min = double.MinValue, Max = double.MaxValue, Step = 1;
    public int Decimals = 1;
    public string Suffix = "";
    double _value;
    /// <summary>
    /// Drag deltas are measured from the press point and press value, not built up move by move.
    /// </summary>
    Point _down; double _downValue; bool _dragging, _pressed;

    public event Action? Begin, End;            // scrub lifecycle
    public event Action<double>? Changed;       // live preview
    public event Action<double>? Committed;     // typed entry

    public ScrubValue()
    {
        Children.Add(_text); Children.Add(_box);
        Background = Brushes.Transparent;
        // Capturing the mouse keeps move and release events arriving after the pointer leaves the
        // text.
        _text.MouseLeftButtonDown += (_, e) => { _pressed = true; _down = e.GetPosition(this); _downValue = _value; _dragging = false; _text.CaptureMouse(); e.Handled = true; };
        _text.MouseMove += (_, e) =>
        {
            if (!_pressed) return;
            var p = e.GetPosition(this);
            double dx = p.X - _down.X;
            // A 3-pixel dead zone separates a click from a drag, so Begin fires only once the drag
            // is real.
            if (!_dragging && Math.Abs(dx) < 3) return;
            if (!_dragging) { _dragging = true; Begin?.Invoke(); }
            double mult = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10
                        : (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? 0.1 : 1;
            // For example, with Step 0.5, Shift held and dx 8, the value becomes the press value
            // plus 40, clamped to Min and Max.
            Value = Math.Clamp(_downValue + dx * Step * mult, Min, Max);
            Changed?.Invoke(_value);
        };
        _text.MouseLeftButtonUp += (_, _) =>
        {
            if (!_pressed) return;
            _pressed = false; _text.ReleaseMouseCapture();
            // A release with no drag opens the text box instead of ending a scrub.
            if (_dragging) { _dragging = false; End?.Invoke(); }
            else StartTyping();
        };
        _box.KeyDown += (_, e) =>
        {
            // Escape hides the box without parsing; the later focus loss does not commit because
            // the box is no longer visible.
            if (e.Key == Key.Enter) { Commit(); e.Handled = true; }
            else if (e.Key == Key.Escape) { StopTyping(); e.Handled = true; }
        };
        // Clicking away while the box is showing commits the typed text instead of dropping it.
        _box.LostKeyboardFocus += (_, _) => { if (_box.Visibility == Visibility.Visible) Commit(); };
    }
    public double Value
    {
        get => _value;
        // The setter only updates the display and raises no event, so code can set it without
        // feedback loops.
        set { _value = value; _text.Text = Format(value); }
    }
    /// <summary>
    /// Always shows exactly Decimals places, for example Decimals 1 with suffix "%" shows 12.34 as
    /// "12.3%".
    /// </summary>
    string Format(double v) => v.ToString(Decimals <= 0 ? "0" : "0." + new string('0', Decimals), System.Globalization.CultureInfo.InvariantCulture) + Suffix;

    void StartTyping()
    {
        // The edit text allows up to Decimals+2 optional digits, so more precision shows, for
        // example 12.3456 with Decimals 1 gives "12.346".
        _box.Text = _value.ToString(Decimals <= 0 ? "0" : "0." + new string('#', Decimals + 2), System.Globalization.CultureInfo.InvariantCulture);
        _text.Visibility = Visibility.Hidden; _box.Visibility = Visibility.Visible;
        _box.Focus(); _box.SelectAll();
    }
    void StopTyping() => (_box.Visibility, _text.Visibility) = (Visibility.Collapsed, Visibility.Visible);
    void Commit()
    {
        var suffix = Suffix.Trim();
        // The suffix is stripped, so text typed with its unit still parses.
        var s = (suffix.Length > 0 ? _box.Text.Replace(suffix, "") : _box.Text).Trim();
        // Hiding the box before ClearFocus stops the focus-loss handler from committing a second
        // time.
        StopTyping();
        // Parsing tries the invariant culture first and then the current culture; a failed parse
        // leaves the value unchanged and raises no Committed.
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ||
            double.TryParse(s, out d))
        { Value = Math.Clamp(d, Min, Max); Committed?.Invoke(_value); }
        Keyboard.ClearFocus();
    }
}
