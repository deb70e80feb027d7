using System.Text.Json;

namespace ZalreRio.Core;

/// <summary>Timeline edit operations: razor, ripple insert/delete, roll, slip, slide, speed,
/// sync-lock, track locking, linked selection, snap targets, next/prev edit.</summary>
public static class Edit
{
    /// <summary>
    /// Lengths never go below this one-frame floor; the trim, roll, slide and speed bounds below
    /// all stop a clip at 1 frame.
    /// </summary>
    public const long MinLength = 1;

    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Deep copy through a JSON round trip, so the copy shares no keyframe lists or effects with
    /// the source. The clip and each effect get fresh ids so the two never collide.
    /// </summary>
    public static Clip Clone(Clip c)
    {
        var json = JsonSerializer.Serialize(c);
        var copy = JsonSerializer.Deserialize<Clip>(json)!;
        copy.Id = NewId();
        foreach (var e in copy.Effects)
            e.Id = Guid.NewGuid().ToString("N")[..8];
        // Effect keyframe tracks ("fx.<id>.<key>") follow their effect to its new id.
        copy.Keys = copy.Keys.ToDictionary(kv => KeyIn(c, copy, kv.Key), kv => kv.Value);
        return copy;
    }

    /// <summary>The name in <paramref name="copy"/> (a Clone of <paramref name="src"/>) of the keyframe track
    /// <paramref name="name"/> of src: "fx.&lt;id&gt;.&lt;key&gt;" takes the copied effect's id, others stay.</summary>
    static string KeyIn(Clip src, Clip copy, string name)
    {
        int i = src.Effects.FindIndex(e => name.StartsWith("fx." + e.Id + "."));
        return i < 0 ? name : "fx." + copy.Effects[i].Id + name[(3 + src.Effects[i].Id.Length)..];
    }

    /// <summary>Longest length a source clip can grow to.</summary>
    public static long MaxLength(Clip c, Project p, FrameRate rate)
    {
        // Clips without media are unbounded. A quarter of long.MaxValue leaves headroom so callers
        // can add or subtract lengths without overflow.
        if (!c.HasSource) return long.MaxValue / 4;
        var m = p.MediaById(c.MediaId);
        if (m == null) return long.MaxValue / 4;
        // Source seconds left after SourceIn, turned into timeline frames at the current speed.
        // Example: Duration 10 s, SourceIn 4 s, Speed 2, 30 fps gives 6 / 2 * 30 = 90 frames. The
        // 1e-6 stops an exact value such as 89.9999999 flooring one frame short.
        double avail = m.Duration - c.SourceIn;
        return Math.Max(MinLength, (long)Math.Floor(avail / c.Speed * rate.Fps + 1e-6));
    }

    public static Clip? Split(Track t, Clip c, long frame, FrameRate rate)
    {
        // A cut exactly on an edge, or outside the clip, would leave a zero-length half, so it
        // returns null instead.
        if (frame <= c.Start || frame >= c.End) return null;
        var right = Clone(c);
        long leftLen = frame - c.Start;
        right.Start = frame;
        right.Length = c.End - frame;
        if (c.Reverse)
        {
            // Reverse clips play backwards with SourceIn at their temporal end: the left part keeps
            // that end, the right part continues towards the source start.
            right.SourceIn = c.SourceIn;
        }
        else
        {
            // The right half starts later in the source by the left length in source seconds.
            // Example: SourceIn 2 s, leftLen 30 at 30 fps, Speed 1 gives 3 s.
            right.SourceIn = c.SourceIn + rate.FrameToSeconds(leftLen) * c.Speed;
        }
        if (c.Reverse)
        {
            // Reversed, the left half plays the later source, so its SourceIn advances by what the
            // right half now covers.
            c.SourceIn += rate.FrameToSeconds(right.Length) * c.Speed;
        }
        c.Length = leftLen;
        right.In = null;
        c.Out = null;

        // Keys are local time; each half samples its boundary value so animations stay continuous.
        right.Keys = new();
        foreach (var (name, keys) in c.Keys)
        {
            // Right-half keys are rebased to its own start. Example: leftLen 50 moves a key at 60
            // to 10.
            var rk = right.Keys[KeyIn(c, right, name)] = keys.Where(k => k.Frame >= leftLen)
                .Select(k => new Keyframe { Frame = k.Frame - leftLen, Value = k.Value, Ease = k.Ease })
                .ToList();
            // The edge value is sampled before c.Keys[name] is replaced, so it still reflects the
            // uncut animation.
            double edge = c.Value(name, leftLen, 0);
            if (rk.Count == 0 || rk[0].Frame > 0)
                rk.Insert(0, new Keyframe { Frame = 0, Value = edge });
            var keep = keys.Where(k => k.Frame <= leftLen).ToList();
            // A key already exactly at the cut is kept rather than duplicated.
            if (keep.Count == 0 || keep[^1].Frame < leftLen)
                keep.Add(new Keyframe { Frame = leftLen, Value = edge });
            c.Keys[name] = keep;
        }
        t.Clips.Add(right);
        t.Sort();
        return right;
    }

    /// <summary>
    /// Razor cut across the given unlocked tracks; the right halves cut from one link group share
    /// a fresh link id, so they stay linked to each other.
    /// </summary>
    public static int Razor(Sequence s, IEnumerable<Track> tracks, long frame)
    {
        var rate = s.Rate;
        // Maps old link id to new id, so right halves from the same group join one new group,
        // separate from the left halves.
        var done = new Dictionary<string, string>();
        int n = 0;
        foreach (var t in tracks.ToList())
        {
            if (t.Locked) continue;
            var c = t.At(frame);
            // A playhead exactly on a clip start has nothing to cut.
            if (c == null || frame == c.Start) continue;
            var right = Split(t, c, frame, rate);
            if (right == null) continue;
            n++;
            if (!string.IsNullOrEmpty(c.LinkId))
            {
                if (!done.TryGetValue(c.LinkId!, out var g)) done[c.LinkId!] = g = NewId();
                right.LinkId = g;
            }
        }
        return n;
    }

    /// <summary>Cut a time range out of a track, splitting clips at the edges (used by overwrite).
    /// Clips fully enclosed by the range are dropped unless listed in <paramref name="except"/>.</summary>
    public static void ClearRange(Track t, long from, long to, FrameRate rate,
        ICollection<Clip>? except = null)
    {
        if (to <= from) return;
        foreach (var c in t.Clips.ToList())
        {
            // Clips in except, such as the batch being moved, are never cut or removed here.
            if (except != null && except.Contains(c)) continue;
            if (c.End <= from || c.Start >= to) continue;
            if (c.Start >= from && c.End <= to) t.Clips.Remove(c);
            else if (c.Start < from && c.End > to)
            {
                // A clip straddling the whole range is split at `to` first, so the right part
                // keeps its own source offset; the left part is then cut back to `from`.
                Split(t, c, to, rate);
                c.Length = from - c.Start;
            }
            else if (c.Start < from) { c.Length = from - c.Start; c.Out = null; }
            else
            {
                long cut = to - c.Start;
                // Reversed clips keep SourceIn, because it marks their temporal end, which is
                // unchanged when the start is cut.
                if (!c.Reverse) c.SourceIn += rate.FrameToSeconds(cut) * c.Speed;
                c.Start = to;
                c.Length -= cut;
                c.In = null;
                // Keys move left with the new start, so animation stays aligned with the same
                // source frames.
                ShiftKeys(c, -cut);
            }
        }
        t.Sort();
    }

    /// <summary>Move a clip's animation by <paramref name="delta"/> frames, dropping keyframes that
    /// fell before the clip's new start.</summary>
    private static void ShiftKeys(Clip c, long delta)
    {
        foreach (var (_, keys) in c.Keys.ToList())
        {
            foreach (var k in keys) k.Frame += delta;
            // Keys before the start are dropped only while at least one key remains at 0 or later.
            // A channel whose keys are all negative keeps them all.
            keys.RemoveAll(k => k.Frame < 0 && keys.Any(o => o.Frame >= 0));
        }
    }

    /// <summary>Push everything at/after <paramref name="at"/> right by <paramref name="length"/>
    /// on the given tracks, splitting any clip crossing the point.</summary>
    public static void RippleInsert(IEnumerable<Track> tracks, long at, long length, FrameRate rate)
    {
        foreach (var t in tracks)
        {
            if (t.Locked) continue;
            // The crossing clip is split first, so its right half starts exactly at `at` and is
            // pushed with the rest.
            var cross = t.Clips.FirstOrDefault(c => c.Start < at && c.End > at);
            if (cross != null) Split(t, cross, at, rate);
            foreach (var c in t.Clips)
                if (c.Start >= at) c.Start += length;
        }
    }

    /// <summary>Overwrite with anchored clips: the new clip replaces whatever is in its range.</summary>
    public static void Overwrite(Track t, Clip c, FrameRate rate)
    {
        ClearRange(t, c.Start, c.End, rate);
        t.Clips.Add(c);
        t.Sort();
    }

    /// <summary>
    /// Drag-move clips in time and across tracks. Video and audio clips shift by their own track
    /// delta; modes: normal (the destination range is cleared), insert (the destination tracks are
    /// ripple-pushed at the drop point first) or duplicate (the originals stay and clones move
    /// instead). Returns false if the drop is invalid (left of frame 0, a locked source or target
    /// track, or a target track index out of range).
    /// </summary>
    public static bool Move(Sequence s, IList<Clip> clips, long delta, int videoTrackDelta, int audioTrackDelta, bool insert, bool duplicate = false)
    {
        var rate = s.Rate;
        var vids = s.VideoTracks.ToList(); var auds = s.AudioTracks.ToList();
        var moves = new List<(Clip clip, Track src, Track dst)>();
        foreach (var c in clips)
        {
            // Everything is validated before any mutation, so a false return leaves the sequence
            // untouched.
            var src = s.TrackOf(c); if (src == null) continue;
            var list = src.Kind == TrackKind.Video ? vids : auds;
            // Video and audio clips index their own track lists with separate deltas, so a drop
            // can move them to different track offsets.
            int i = list.IndexOf(src) + (src.Kind == TrackKind.Video ? videoTrackDelta : audioTrackDelta);
            if (i < 0 || i >= list.Count) return false;
            var dst = list[i];
            if (dst.Locked || src.Locked) return false;
            if (c.Start + delta < 0) return false;
            moves.Add((c, src, dst));
        }
        if (moves.Count == 0) return false;
        // Duplicate: keep the originals, move fresh clones instead.
        var moved = new List<Clip>();
        // moves and moved are filled in the same order; the placement loop pairs them by index.
        foreach (var (c, src, dst) in moves)
        {
            var v = c;
            if (duplicate) v = Clone(c);
            else src.Clips.Remove(c);
            v.Start += delta;
            moved.Add(v);
        }
        if (duplicate)
        {
            // A duplicated batch is a fresh link group.
            var map = new Dictionary<string, string>();
            foreach (var v in moved)
                if (!string.IsNullOrEmpty(v.LinkId))
                {
                    if (!map.TryGetValue(v.LinkId!, out var id)) map[v.LinkId!] = id = NewId();
                    v.LinkId = id;
                }
        }
        if (insert)
        {
            // The ripple width covers the whole moved batch, from the earliest new start to the
            // latest new end.
            long at = moved.Min(m => m.Start), len = moved.Max(m => m.End) - at;
            RippleInsert(moves.Select(p => p.dst).Distinct(), at, len, rate);
        }
        for (int i = 0; i < moves.Count; i++)
        {
            var dst = moves[i].dst; var v = moved[i];
            // Passing moved stops clips of the same batch from cutting each other when they land
            // on one track.
            ClearRange(dst, v.Start, v.End, rate, moved);
            dst.Clips.Add(v);
            dst.Sort();
        }
        return true;
    }

    /// <summary>
    /// Lengthen/shorten a clip edge (a trim mode). The whole link group is trimmed together by the
    /// same (clamped) delta; <paramref name="includeLinked"/>=false limits it to this clip.
    /// </summary>
    public static bool Trim(Sequence s, Project p, Clip c, bool leftEdge, long newFrame, bool ripple, bool includeLinked = true)
    {
        var rate = s.Rate;
        var group = includeLinked ? s.Linked(c).ToList() : new List<Clip> { c };
        long delta = leftEdge ? newFrame - c.Start : newFrame - c.End;
        if (delta == 0) return false;
        // Each member narrows the same delta in turn, so the final value satisfies every clip in
        // the group.
        foreach (var g in group)
        {
            var t = s.TrackOf(g);
            if (t == null || t.Locked) return false;
            if (leftEdge)
            {
                long maxShrink = g.Length - MinLength;
                long minGrow;
                // Forward media can grow left only by the source before SourceIn. Example:
                // SourceIn 1 s, Speed 1, 25 fps allows -25 frames.
                if (g.HasSource && !g.Reverse) minGrow = -(long)Math.Floor(g.SourceIn / g.Speed * rate.Fps + 1e-6);
                else if (g.HasSource) minGrow = -(MaxLength(g, p, rate) - g.Length);
                else minGrow = -(1L << 60);
                // Without ripple, the start cannot pass frame 0 or the end of the previous clip
                // outside the group.
                if (!ripple) minGrow = Math.Max(minGrow, -g.Start);
                if (!ripple)
                {
                    var prev = t.Clips.Where(x => x.End <= g.Start && x != g && !group.Contains(x))
                        .OrderByDescending(x => x.End).FirstOrDefault();
                    if (prev != null) minGrow = Math.Max(minGrow, prev.End - g.Start);
                }
                delta = Math.Clamp(delta, minGrow, maxShrink);
            }
            else
            {
                long minShrink = MinLength - g.Length;
                long maxGrow;
                if (g.HasSource && !g.Reverse) maxGrow = MaxLength(g, p, rate) - g.Length;
                else if (g.HasSource) maxGrow = (long)Math.Floor(g.SourceIn / g.Speed * rate.Fps + 1e-6);
                else maxGrow = long.MaxValue / 8;
                if (!ripple)
                {
                    var next = t.Clips.Where(x => x.Start >= g.End && x != g && !group.Contains(x))
                        .OrderBy(x => x.Start).FirstOrDefault();
                    if (next != null) maxGrow = Math.Min(maxGrow, next.Start - g.End);
                }
                delta = Math.Clamp(delta, minShrink, maxGrow);
            }
        }
        if (delta == 0) return false;
        foreach (var g in group)
        {
            var t = s.TrackOf(g);
            // oldEnd is taken before the length changes; followers are matched against the clip's
            // original end.
            long oldEnd = g.End;
            if (leftEdge)
            {
                if (ripple)
                {
                    // Ripple keeps Start fixed and shortens the clip from the front, then pulls
                    // everything after its old end left by the same delta.
                    if (g.HasSource && !g.Reverse) g.SourceIn += rate.FrameToSeconds(delta) * g.Speed;
                    g.Length -= delta;
                    ShiftKeys(g, -delta);
                    foreach (var o in t.Clips)
                        if (o != g && o.Start >= oldEnd) o.Start -= delta;
                }
                else
                {
                    if (g.HasSource && !g.Reverse) g.SourceIn += rate.FrameToSeconds(delta) * g.Speed;
                    g.Start += delta;
                    g.Length -= delta;
                    ShiftKeys(g, -delta);
                }
            }
            else
            {
                // Growing a reversed right edge reads earlier source, so SourceIn moves back by
                // the added source time.
                if (g.HasSource && g.Reverse) g.SourceIn -= rate.FrameToSeconds(delta) * g.Speed;
                g.Length += delta;
                if (ripple)
                    foreach (var o in t.Clips)
                        if (o != g && o.Start >= oldEnd) o.Start += delta;
            }
            t.Sort();
        }
        return true;
    }

    /// <summary>Roll edit: adjust the cut point between two adjacent clips on one track (total duration kept).</summary>
    public static bool Roll(Sequence s, Project p, Clip left, Clip right, long delta)
    {
        var rate = s.Rate;
        // Only clips that touch exactly can be rolled.
        if (left.End != right.Start) return false;
        long minD = MinLength - left.Length;   // left can shrink to 1, right can grow back to start
        long maxD = right.Length - MinLength;  // right can shrink to 1, left can grow back to end
        // The left clip cannot extend past its media; the right clip cannot start before its
        // source's first frame. A reversed clip reads its media the other way round.
        if (left.HasSource && !left.Reverse) maxD = Math.Min(maxD, MaxLength(left, p, rate) - left.Length);
        else if (left.HasSource) maxD = Math.Min(maxD, (long)Math.Floor(left.SourceIn / left.Speed * rate.Fps + 1e-6));
        if (right.HasSource && !right.Reverse)
            minD = Math.Max(minD, -(long)Math.Floor(right.SourceIn / right.Speed * rate.Fps + 1e-6));
        else if (right.HasSource) minD = Math.Max(minD, -(MaxLength(right, p, rate) - right.Length));
        delta = Math.Clamp(delta, minD, maxD);
        if (delta == 0) return false;
        // A reversed left clip ends on SourceIn, so growing it reads earlier source.
        if (left.HasSource && left.Reverse) left.SourceIn -= rate.FrameToSeconds(delta) * left.Speed;
        left.Length += delta;
        right.Start += delta;
        right.Length -= delta;
        if (right.HasSource && !right.Reverse) right.SourceIn += rate.FrameToSeconds(delta) * right.Speed;
        ShiftKeys(right, -delta);
        return true;
    }

    /// <summary>
    /// Slip +-: change SourceIn by <paramref name="deltaFrames"/>, clamped to the media bounds;
    /// the whole link group slips with it (A/V sync is preserved).
    /// </summary>
    public static bool Slip(Sequence s, Project p, Clip c, long deltaFrames)
    {
        if (!c.HasSource) return false;
        var rate = s.Rate;
        var m = p.MediaById(c.MediaId);
        if (m == null) return false;
        // Source seconds the clip consumes. The upper clamp bound falls to 0 when the clip is
        // longer than the media.
        double span = rate.FrameToSeconds(c.Length) * c.Speed;
        double nf = Math.Clamp(c.SourceIn + rate.FrameToSeconds(deltaFrames) * c.Speed,
            0, Math.Max(0, m.Duration - span));
        if (Math.Abs(nf - c.SourceIn) < 1e-9) return false;
        foreach (var g in s.Linked(c).ToList())
            if (g.HasSource) g.SourceIn = nf;
        return true;
    }

    /// <summary>
    /// Slide: move a clip by shrinking/growing its neighbours (duration on the track unchanged);
    /// the move is clamped by the neighbours' lengths and media limits.
    /// </summary>
    public static bool Slide(Sequence s, Project p, Clip c, long delta)
    {
        var t = s.TrackOf(c);
        var rate = s.Rate;
        // Neighbours count only when exactly adjacent; without a left neighbour, the clip can
        // slide back only to frame 0.
        var prev = t.Clips.FirstOrDefault(x => x.End == c.Start);
        var next = t.Clips.FirstOrDefault(x => x.Start == c.End);
        long minD = prev != null ? MinLength - prev.Length : -c.Start;
        long maxD = next != null ? next.Length - MinLength : long.MaxValue / 8;
        if (prev != null && prev.HasSource && !prev.Reverse) maxD = Math.Min(maxD, MaxLength(prev, p, rate) - prev.Length);
        else if (prev != null && prev.HasSource) maxD = Math.Min(maxD, (long)Math.Floor(prev.SourceIn / prev.Speed * rate.Fps + 1e-6));
        if (next != null && next.HasSource && !next.Reverse)
            minD = Math.Max(minD, -(long)Math.Floor(next.SourceIn / next.Speed * rate.Fps + 1e-6));
        else if (next != null && next.HasSource) minD = Math.Max(minD, -(MaxLength(next, p, rate) - next.Length));
        delta = Math.Clamp(delta, minD, maxD);
        if (delta == 0) return false;
        if (prev != null && prev.HasSource && prev.Reverse) prev.SourceIn -= rate.FrameToSeconds(delta) * prev.Speed;
        if (prev != null) prev.Length += delta;
        c.Start += delta;
        if (next != null)
        {
            next.Start += delta;
            next.Length -= delta;
            if (next.HasSource && !next.Reverse) next.SourceIn += rate.FrameToSeconds(delta) * next.Speed;
            ShiftKeys(next, -delta);
        }
        t.Sort();
        return true;
    }

    /// <summary>
    /// Rate stretch: stretch or squeeze the clip and its link group to exactly
    /// <paramref name="newLength"/> frames (>= 1), which retimes the media instead of trimming it
    /// (Speed updated). With <paramref name="fromLeft"/> each clip's end stays put, otherwise its
    /// start. Returns false when the stretched group would collide with another clip on its track
    /// (never overwrites), fall left of frame 0, or need a speed outside 0.01..100.
    /// </summary>
    public static bool RateStretch(Sequence s, Project p, Clip c, long newLength, bool fromLeft)
    {
        if (newLength < MinLength) return false;
        _ = s.TrackOf(c);
        var rate = s.Rate;
        double srcDur = rate.FrameToSeconds(c.Length) * c.Speed;
        var groupR = s.Linked(c).ToList();
        // Every collision and bounds check runs before any clip changes, so failure leaves the
        // group as it was.
        foreach (var g in groupR)
        {
            var t = s.TrackOf(g);
            long start = fromLeft ? g.End - newLength : g.Start, end = start + newLength;
            if (start < 0) return false;
            if (t.Clips.Any(x => x != g && !groupR.Contains(x) && x.Start < end && x.End > start))
                return false;
        }
        // The new speed keeps the same source duration. Example: 100 frames at Speed 1 stretched
        // to 50 frames gives Speed 2.
        double sp = srcDur / Math.Max(1e-9, rate.FrameToSeconds(newLength));
        if (sp < 0.01 || sp > 100) return false;
        foreach (var g in groupR)
        {
            if (fromLeft) g.Start = g.End - newLength;
            g.Speed = sp;
            g.Length = newLength;
            s.TrackOf(g).Sort();
        }
        return true;
    }

    /// <summary>Apply speed/reverse to the clicked clip and its group. Ripple shifts following clips
    /// by the length change; otherwise the clip is shortened so it doesn't run into the next one.</summary>
    public static void SetSpeed(Sequence s, Clip c, double speed, bool reverse, bool ripple)
    {
        var rate = s.Rate;
        foreach (var g in s.Linked(c).ToList())
        {
            var t = s.TrackOf(g);
            // Source duration is measured at the old speed, so the retimed clip plays the same
            // material. Example: 60 frames at Speed 1 set to 2 becomes 30 frames.
            double srcDur = rate.FrameToSeconds(g.Length) * g.Speed;
            long oldEnd = g.End;
            g.Speed = Math.Clamp(speed, 0.01, 100.0);
            g.Reverse = reverse;
            g.Length = Math.Max(MinLength, (long)Math.Round(srcDur / g.Speed * rate.Fps));
            long delta = g.End - oldEnd;
            if (ripple)
            {
                if (delta != 0)
                    foreach (var o in t.Clips)
                        if (o != g && o.Start >= oldEnd) o.Start += delta;
            }
            else
            {
                // Without ripple, only growth into the next clip is cut back; the clip never goes
                // below 1 frame.
                var next = t.Clips.Where(x => x != g && x.Start >= oldEnd).OrderBy(x => x.Start).FirstOrDefault();
                if (next != null && g.End > next.Start)
                    g.Length = Math.Max(MinLength, next.Start - g.Start);
            }
            t.Sort();
        }
    }

    /// <summary>Delete clips; ripple closes the exact gaps.</summary>
    public static void Delete(Sequence s, IList<Clip> clips, bool ripple)
    {
        // Spans are captured before removal, while each clip still reports its position.
        var spans = clips.Select(c => (c.Start, c.End)).ToList();
        foreach (var c in clips) s.TrackOf(c)?.Clips.Remove(c);
        if (!ripple || spans.Count == 0) return;
        // Ripple close: merge the deleted spans and remove each from everything downstream,
        // across all tracks.
        var merged = new List<(long, long)>();
        foreach (var sp in spans.OrderBy(x => x.Item1))
        {
            long a = sp.Item1, b = sp.Item2;
            // Overlapping or touching spans merge. Example: [10,20] and [15,30] become [10,30].
            if (merged.Count > 0 && a <= merged[^1].Item2)
                merged[^1] = (merged[^1].Item1, Math.Max(merged[^1].Item2, b));
            else merged.Add((a, b));
        }
        // Gaps close from right to left, so closing one gap never shifts the coordinates of a gap
        // still to be closed.
        foreach (var (a, b) in merged.AsEnumerable().Reverse())
            CloseGapAll(s, a, b);
    }

    /// <summary>
    /// Close [a,b] on every unlocked track that has no clip crossing it. Guarded per track (not
    /// globally) so a separate non-rippled piece of a linked group can't block shifting the others.
    /// </summary>
    private static void CloseGapAll(Sequence s, long a, long b)
    {
        long d = b - a;
        foreach (var t in s.Tracks)
            if (!t.Locked && !t.Clips.Any(c => c.Start < b && c.End > a))
                foreach (var c in t.Clips)
                    if (c.Start >= b) c.Start -= d;
    }

    /// <summary>Close the blank space on a track at a frame (no-op when frame is over a clip).</summary>
    public static bool CloseGap(Sequence s, Track t, long frame)
    {
        if (t.At(frame) != null) return false;
        // With no clip before the frame, the gap is measured from 0, so leading blank space closes
        // too.
        long prevEnd = t.Clips.Where(c => c.End <= frame).Select(c => c.End).DefaultIfEmpty(0).Max();
        var next = t.Clips.Where(c => c.Start > frame).OrderBy(c => c.Start).FirstOrDefault();
        if (next == null) return false;
        long d = next.Start - prevEnd;
        foreach (var c in t.Clips) if (c.Start >= next.Start) c.Start -= d;
        return true;
    }

    /// <summary>Lift (extract=false) or extract (extract=true) the In-Out range.</summary>
    public static void ClearInOut(Sequence s, long a, long b, bool extract)
    {
        foreach (var t in s.Tracks.Where(t => t.Targeted && !t.Locked).ToList())
            ClearRange(t, a, b, s.Rate);
        if (extract) CloseGapAll(s, a, b);
    }

    // ---- Linking and tracks ----

    public static void Link(IEnumerable<Clip> clips)
    {
        var id = NewId();
        foreach (var c in clips) c.LinkId = id;
    }

    public static void Unlink(IEnumerable<Clip> clips)
    {
        foreach (var c in clips) c.LinkId = null;
    }

    public static Track AddTrack(Sequence s, TrackKind kind)
    {
        var t = new Track { Kind = kind, Targeted = false };
        // The new track goes after the last track of its kind. When there is none, FindLastIndex
        // returns -1 and it goes first.
        int last = s.Tracks.FindLastIndex(x => x.Kind == kind);
        s.Tracks.Insert(last + 1, t);
        s.RenameTracks();
        return t;
    }

    public static bool DeleteTrack(Sequence s, Track t)
    {
        // At least one track of each kind is always kept.
        if (s.Tracks.Count(x => x.Kind == t.Kind) <= 1) return false;
        s.Tracks.Remove(t);
        s.RenameTracks();
        return true;
    }

    // ---- Snapping & navigation ----

    /// <summary>All snap candidate frames in the sequence (optionally excluding some clips).</summary>
    public static IEnumerable<long> SnapPoints(Sequence s, ICollection<Clip>? exclude)
    {
        yield return 0;
        yield return s.Playhead;
        if (s.InPoint is { } i) yield return i;
        if (s.OutPoint is { } o) yield return o;
        foreach (var m in s.Markers) yield return m.Frame;
        foreach (var c in s.AllClips)
        {
            if (exclude != null && (exclude.Contains(c))) continue;
            yield return c.Start;
            yield return c.End;
        }
    }

    public static long Snap(long frame, IEnumerable<long> points, double threshold, out bool snapped)
    {
        snapped = false; long best = frame; double bd = threshold;
        foreach (var p in points)
        {
            double d = Math.Abs(p - frame);
            // The threshold is inclusive, and a later point at equal distance replaces an earlier
            // one.
            if (d <= bd) { bd = d; best = p; snapped = true; }
        }
        return best;
    }

    /// <summary>Next/previous edit point (clip start/end) from a frame.</summary>
    public static long? NextEdit(Sequence s, long from, bool forward)
    {
        var pts = s.AllClips.SelectMany(c => new long[] { c.Start, c.End }).Distinct();
        if (!forward)
            return pts.Where(p => p < from).Select(p => (long?)p).DefaultIfEmpty(null).Max();
        return pts.Where(p => p > from).Select(p => (long?)p).DefaultIfEmpty(null).Min();
    }

    /// <summary>Clips to drop onto the timeline for a media item (AV pair when it has audio).</summary>
    public static List<Clip> ClipsFor(MediaItem m, FrameRate rate, long start, double srcIn = 0, double srcOut = -1)
    {
        var list = new List<Clip>();
        // Images have no duration, so they default to 5 seconds from srcIn.
        if (srcOut < 0) srcOut = m.Kind == MediaKind.Image ? srcIn + 5 : m.Duration;
        long len = Math.Max(MinLength, rate.SecondsToFrameFloor(srcOut - srcIn));
        // Video with audio gets one shared link id so the two clips move and trim together.
        string? link = m.Kind == MediaKind.Video && m.HasAudio ? NewId() : null;
        if (m.Kind == MediaKind.Video)
            list.Add(new Clip { MediaId = m.Id, Name = m.Name, Kind = ClipKind.Video, Start = start, Length = len, SourceIn = srcIn, LinkId = link });
        if (m.Kind == MediaKind.Image)
            list.Add(new Clip { MediaId = m.Id, Name = m.Name, Kind = ClipKind.Image, Start = start, Length = len });
        if (m.HasAudio && m.Kind != MediaKind.Image)
            list.Add(new Clip { MediaId = m.Id, Name = m.Name, Kind = ClipKind.Audio, Start = start, Length = len, SourceIn = srcIn, LinkId = link });
        return list;
    }
}
