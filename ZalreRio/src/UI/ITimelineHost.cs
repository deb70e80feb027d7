using System.Collections.Generic;
using System.Windows.Controls;
using ZalreRio.Core;

namespace ZalreRio.UI;

/// <summary>The active timeline editing tool.</summary>
public enum EditTool
{
    Select,         // V: rubber-band, click, drag moves clips
    /// <summary>
    /// Letters in these comments are the keyboard shortcuts for each tool.
    /// </summary>
    TrackSelect,    // A: click/shift-click selects the edit runs under the playhead
    Ripple,         // B: drags an edit and closes/opens the gap, moving downstream clips
    Roll,           // N: extends the left clip and trims the right clip by the same amount
    RateStretch,    // R: changes clip duration and speed by moving an outer edge
    Razor,          // C: splits clips on click
    Slip,           // Y: moves the source window, timeline position and length unchanged
    Slide,          // U: moves an interior clip between its neighbours, changing their durations to match
    Hand,           // H: drag to pan the time ruler / timeline
    Zoom,           // Z: click or drag-select to zoom in/out
    Type,           // T: click empty timeline space to add a title
}

/// <summary>
/// None means no on-canvas handle is being dragged.
/// </summary>
public enum Grab { None, Move, Scale, Rotate }

/// <summary>
/// What a timeline panel needs from the editor. Both the Media Browser's mini-timeline and the sequence
/// timelines implement this, so one panel class serves both roles.
/// </summary>
public interface ITimelineHost
{
    Project Project { get; }
    Sequence Seq { get; }
    EditTool Tool { get; }
    bool Snapping { get; }
    bool LinkedSelection { get; }
    /// <summary>
    /// Holds clip ids; callers change it in place and then call SelectionChanged.
    /// </summary>
    HashSet<string> Selection { get; }

    void SelectionChanged();
    /// <summary>Move the playhead. <paramref name="scrubbing"/>: during a drag (cheap path, no polish).</summary>
    void SeekTo(long frame, bool scrubbing = false);

    /// <summary>Start a live edit whose end result is recorded once as an undo entry.</summary>
    void BeginLive(string name);
    /// <summary>
    /// The delegate edits the sequence during a live edit; its bool reports whether anything
    /// changed.
    /// </summary>
    void UpdateLive(System.Func<Sequence, bool> apply);
    /// <summary>
    /// commit false cancels the live edit without an undo entry.
    /// </summary>
    void EndLive(bool commit = true);

    /// <summary>Timeline structure changed (added/removed clips or tracks): rebuild and re-render.</summary>
    void TracksChanged();

    /// <summary>
    /// Files or media-bin items dragged onto a track. <paramref name="insert"/> = ripple insert at the
    /// drop frame, otherwise overwrite (replace the range, trim overlapped clips at the edges).
    /// </summary>
    void DropMedia(IList<MediaItem> items, Track track, long frame, bool insert);
    /// <summary>An effect dragged from the Effects panel, dropped on a clip (<paramref name="clip"/>) or empty track space (<paramref name="track"/>).</summary>
    void DropEffect(string format, string type, Clip? clip, Track? track, long frame);

    ContextMenu ClipMenu(Clip c);
    /// <summary>
    /// frame is the timeline position under the pointer when the menu opened.
    /// </summary>
    ContextMenu TrackMenu(Track t, long frame);
    void OpenClip(Clip c);
    void Status(string text);
}
