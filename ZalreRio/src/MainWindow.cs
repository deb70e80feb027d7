/*
 * Timeline editing commands for the main window: razor cuts, nudges, deletes, lift/extract, ripple
 * trims, gap closing, clipboard copy and paste, enable and link toggles, and speed changes. Most
 * commands build their clip list from the current selection through SelectedClips, skipping locked
 * tracks. They then pass a label and a lambda to Do, and the lambda returns whether anything
 * changed. Playhead, Seq, Selection and _clipboard are shared state, and Paste reads the clip
 * offsets and track indices that Copy stores. Several commands move the playhead with SeekTo after
 * the edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalreRio.Core;
using ZalreRio.UI;

namespace ZalreRio;

public partial class MainWindow : ITimelineHost
{
    int _previewMode;
    Sequence _srcSeq;
    (double in_, double out_, bool video, bool audio)? _pendingSourceRange;
    Button _resButton;
    public string ProjectPath;
    bool _dirty;
    /// <summary>
    /// Builds a fresh list on each call, in Seq.AllClips order, so a lambda that runs later sees
    /// the clips as they are at that point.
    /// </summary>
    List<Clip> SelectedClips()
    {
        return Seq.AllClips.Where(c => Selection.Contains(c.Id)).ToList();
    }

    void AddEdit(bool allTracks = false)
    {
        // The frame is captured before Do so the cut lands where the playhead stood when the
        // command was issued.
        long f = Playhead;
        Do("Add Edit", () =>
        {
            // Only selected clips that strictly straddle the frame count; a clip starting or
            // ending exactly at f has nothing to cut.
            List<Clip> onTc = SelectedClips().Where(c => c.Start < f && c.End > f).ToList();
            // Track priority: every unlocked track when allTracks; otherwise the tracks of the
            // straddling selected clips; otherwise the targeted unlocked tracks.
            IEnumerable<Track> pool = allTracks ? Seq.Tracks.Where(t => !t.Locked)
                : onTc.Count > 0 ? onTc.Select(c => Seq.TrackOf(c)).Distinct() : Seq.Tracks.Where(t => t.Targeted && !t.Locked);
            List<Track> targets = pool.ToList();
            if (targets.Count == 0)
            {
                targets = Seq.Tracks.Where(t => !t.Locked).ToList();
            }
            // Reports a change only when Razor returns a count above zero.
            return Edit.Razor(Seq, targets, f) > 0;
        });
    }

    void Nudge(int frames)
    {
        List<Clip> sel = SelectedClips().Where(c => !Seq.TrackOf(c).Locked).ToList();
        if (sel.Count == 0)
        {
            return;
        }
        // Refuses a leftward nudge that would push the earliest selected clip before frame 0: a
        // start of 3 with frames -5 gives -2, so nothing moves.
        if (frames < 0 && sel.Min(c => c.Start) + frames < 0)
        {
            return;
        }
        Do("Nudge", () => Edit.Move(Seq, sel, frames, 0, 0, false, false));
    }

    void DeleteSelection(bool ripple)
    {
        List<Clip> sel = SelectedClips().Where(c => !Seq.TrackOf(c).Locked).ToList();
        // With nothing selected, a ripple delete closes the gap under the playhead on the first
        // targeted, unlocked track that has no clip there.
        if (sel.Count == 0)
        {
            if (ripple)
            {
                Track trk = Seq.Tracks.FirstOrDefault(x => x.Targeted && !x.Locked && x.At(Playhead) == null);
                if (trk != null)
                {
                    Do("Ripple Delete Gap", () => Edit.CloseGap(Seq, trk, Playhead));
                }
            }
            return;
        }
        Do(ripple ? "Ripple Delete" : "Clear", () =>
        {
            Edit.Delete(Seq, sel, ripple);
            return true;
        });
        // The deleted clips' ids would otherwise stay in Selection.
        Selection.Clear();
        SelectionChanged();
    }

    void LiftExtract(bool extract)
    {
        // At least one mark is required; a missing in point becomes 0 and a missing out point
        // becomes the sequence duration.
        if (!Seq.InPoint.HasValue && !Seq.OutPoint.HasValue)
        {
            Status("Mark in and out points first (I / O)");
            return;
        }
        long a = Seq.InPoint ?? 0;
        long b = Seq.OutPoint ?? Seq.Duration;
        if (b <= a)
        {
            return;
        }
        Do(extract ? "Extract" : "Lift", () =>
        {
            Edit.ClearInOut(Seq, a, b, extract);
            // Extract clears the out point after the range is removed, while lift leaves it as it
            // was.
            Seq.OutPoint = extract ? null : Seq.OutPoint;
            if (extract)
            {
                Seq.OutPoint = null;
            }
            return true;
        });
        // After an extract, the playhead moves to the old in point, which is where the following
        // material now begins.
        if (extract)
        {
            SeekTo(a, false);
        }
    }

    void RippleTrimToPlayhead(bool head)
    {
        long f = Playhead;
        // Prefers the clip under the playhead on a targeted unlocked track, then falls back to any
        // unlocked track.
        Clip c = Seq.Tracks.Where(t => t.Targeted && !t.Locked).Select(t => t.At(f)).FirstOrDefault(x => x != null)
              ?? Seq.Tracks.Where(t => !t.Locked).Select(t => t.At(f)).FirstOrDefault(x => x != null);
        // f equal to c.Start would give an empty range. For a clip at 100–200 with the playhead at
        // 140, head clears 100–140 and tail clears 140–200.
        if (c == null || f <= c.Start)
        {
            Status("Put the playhead over a clip");
            return;
        }
        long a = head ? c.Start : f;
        long b = head ? f : c.End;
        Do(head ? "Ripple Trim Previous Edit" : "Ripple Trim Next Edit", () =>
        {
            // Clears the range only on unlocked tracks whose overlapping clip is c itself or
            // shares c's LinkId.
            foreach (Track trk in Seq.Tracks.Where(t => !t.Locked && t.Clips.Any(x => x.Start < b && x.End > a && (x == c || (c.LinkId != null && x.LinkId == c.LinkId)))).ToList())
            {
                Edit.ClearRange(trk, a, b, Seq.Rate, null);
            }
            long len = b - a;
            foreach (Track trk in Seq.Tracks)
            {
                if (trk.Locked)
                {
                    continue;
                }
                // Tracks that still hold material inside a..b after clearing are left in place;
                // the others have every clip at or after b pulled left by len.
                if (trk.Clips.Any(x => x.Start < b && x.End > a))
                {
                    continue;
                }
                foreach (Clip x in trk.Clips)
                {
                    if (x.Start >= b)
                    {
                        x.Start -= len;
                    }
                }
            }
            // All markers at or after b shift left by the removed length, whatever track they
            // relate to.
            foreach (Marker mk in Seq.Markers)
            {
                if (mk.Frame >= b)
                {
                    mk.Frame -= len;
                }
            }
            return true;
        });
        if (head)
        {
            SeekTo(a, false);
        }
    }

    void CloseAllGaps()
    {
        Do("Close All Gaps", () =>
        {
            // Holes are found across clips on every track, locked ones included; reach is the
            // furthest end seen so far. Spans (0,10), (5,20) and (30,40) give reach 10, then 20,
            // and the single hole (20,30).
            List<(long s, long e)> spans = Seq.AllClips.Select(c => (c.Start, c.End)).OrderBy(x => x.Item1).ToList();
            if (spans.Count == 0)
            {
                return false;
            }
            var holes = new List<(long, long)>();
            // Because reach starts at 0, empty space before the first clip also counts as a hole.
            long reach = 0;
            foreach ((long start, long end) in spans)
            {
                if (start > reach)
                {
                    holes.Add((reach, start));
                }

                reach = Math.Max(reach, end);
            }
            if (holes.Count == 0)
            {
                return false;
            }
            // Holes are closed from last to first, so shifting later clips never moves a hole that
            // has not been processed yet. With holes (20,30) and (50,60), clips at 60 or later
            // move first, then clips at 30 or later.
            foreach ((long s, long e) in holes.AsEnumerable().Reverse())
            {
                long len = e - s;
                // Only clips on unlocked tracks move, but every marker past the hole moves.
                foreach (Clip c in Seq.Tracks.Where(t => !t.Locked).SelectMany(t => t.Clips))
                {
                    if (c.Start >= e)
                    {
                        c.Start -= len;
                    }
                }
                foreach (Marker mk in Seq.Markers)
                {
                    if (mk.Frame >= e)
                    {
                        mk.Frame -= len;
                    }
                }
            }
            return true;
        });
    }

    void DeleteEmptyTracks()
    {
        Do("Delete Empty Tracks", () =>
        {
            bool any = false;
            // The list is copied first so the loop does not enumerate Seq.Tracks while DeleteTrack
            // works on it.
            foreach (Track t in Seq.Tracks.Where(t => t.Clips.Count == 0).ToList())
            {
                if (Edit.DeleteTrack(Seq, t))
                {
                    any = true;
                }
            }
            return any;
        });
    }

    // ---------- copy / paste ----------

    void Copy()
    {
        List<Clip> clips = SelectedClips();
        if (clips.Count == 0)
        {
            return;
        }
        // Starts are stored relative to the earliest clip, so clips at 120 and 150 are stored at 0
        // and 30.
        long origin = clips.Min(c => c.Start);
        _clipboard = clips.Select(c =>
        {
            Track t = Seq.TrackOf(c);
            List<Track> same = (t.Kind == TrackKind.Video ? Seq.VideoTracks : Seq.AudioTracks).ToList();
            Clip d = Edit.Clone(c);
            d.Id = c.Id;
            d.Start = c.Start - origin;
            // The track is stored as an index among tracks of the same kind, so a paste lands on
            // the matching video or audio track.
            return (d, same.IndexOf(t), t.Kind);
        }).ToList();
        Status($"Copied {clips.Count} clip{(clips.Count == 1 ? "" : "s")}");
    }

    void Cut()
    {
        Copy();
        DeleteSelection(false);
    }

    void Paste(bool insert)
    {
        if (_clipboard.Count == 0)
        {
            Status("Clipboard is empty");
            return;
        }
        long at = Playhead;
        // The block length is the furthest stored end, which is the span of the whole pasted
        // group.
        long len = _clipboard.Max(x => x.Item1.End);
        Do(insert ? "Paste Insert" : "Paste", () =>
        {
            var remap = new Dictionary<string, string>();
            if (insert)
            {
                // Insert mode first opens a gap of len at the playhead on unlocked tracks, and the
                // clips are then overwritten into that gap.
                Edit.RippleInsert(Seq.Tracks.Where(t => !t.Locked), at, len, Seq.Rate);
            }

            Selection.Clear();
            foreach ((Clip c, int ti, TrackKind kind) in _clipboard)
            {
                Clip d = Edit.Clone(c);
                d.Start = at + c.Start;
                // Each old LinkId maps to one new id per paste, so pasted clips stay linked to
                // each other but not to the originals.
                if (c.LinkId != null)
                {
                    if (!remap.TryGetValue(c.LinkId, out string nid))
                    {
                        remap[c.LinkId] = nid = Guid.NewGuid().ToString("N");
                    }

                    d.LinkId = nid;
                }
                List<Track> same = (kind == TrackKind.Video ? Seq.VideoTracks : Seq.AudioTracks).ToList();
                // Adds tracks of the needed kind until index ti exists.
                while (same.Count <= ti)
                {
                    Edit.AddTrack(Seq, kind);
                    same = (kind == TrackKind.Video ? Seq.VideoTracks : Seq.AudioTracks).ToList();
                }
                Edit.Overwrite(same[ti], d, Seq.Rate);
                Selection.Add(d.Id);
            }
            return true;
        });
        SeekTo(at + len, false);
    }

    void ToggleEnable()
    {
        List<Clip> clips = SelectedClips();
        if (clips.Count == 0)
        {
            return;
        }
        // Enables every selected clip if any of them is disabled; the clips are disabled only when
        // all are already enabled.
        bool to = !clips.All(c => c.Enabled);
        Do(to ? "Enable" : "Disable", () =>
        {
            foreach (Clip c in SelectedClips())
            {
                c.Enabled = to;
            }
            return true;
        });
    }

    void ToggleLink()
    {
        List<Clip> clips = SelectedClips();
        if (clips.Count == 0)
        {
            return;
        }
        // Any linked clip in the selection turns the command into Unlink, and linking needs at
        // least two clips.
        if (clips.Any(c => c.LinkId != null))
        {
            Do("Unlink", () =>
            {
                Edit.Unlink(SelectedClips());
                return true;
            });
        }
        else if (clips.Count > 1)
        {
            Do("Link", () =>
            {
                Edit.Link(SelectedClips());
                return true;
            });
        }
    }

    // ============================================================== speed

    public void SpeedDialog()
    {
        Clip c = PrimarySelected;
        if (c == null || !c.HasSource)
        {
            Status("Select a video or audio clip first");
            return;
        }
        if (!Dialogs.SpeedDuration(this, c, Seq.Rate, out double speed, out bool reverse, out bool ripple))
        {
            return;
        }
        SetSpeed(speed, reverse, ripple);
    }

    public void SetSpeed(double speed, bool reverse, bool ripple = true)
    {
        if (SelectedClips().Where(c => c.HasSource).ToList().Count == 0)
        {
            return;
        }
        // Speed is clamped to the range 0.01 to 100 before any clip is changed.
        speed = Math.Clamp(speed, 0.01, 100);
        Do("Speed / Duration", () =>
        {
            bool any = false;
            var done = new HashSet<string>();
            // Clips are processed from latest to earliest start, so a ripple caused by one clip
            // only shifts clips already handled.
            foreach (Clip c in SelectedClips().Where(c => c.HasSource).OrderByDescending(c => c.Start))
            {
                if (!done.Add(c.Id))
                {
                    continue;
                }
                // A clip is changed only when its speed differs by at least 1e-9 or its reverse
                // flag differs. Its linked clips are marked done so they are not processed again.
                if (!(Math.Abs(c.Speed - speed) < 1e-9) || c.Reverse != reverse)
                {
                    foreach (Clip l in Seq.Linked(c))
                    {
                        done.Add(l.Id);
                    }

                    Edit.SetSpeed(Seq, c, speed, reverse, ripple);
                    any = true;
                }
            }
            return any;
        });
    }
}
