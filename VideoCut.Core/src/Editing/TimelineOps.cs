using VideoCut.Core.Model;

namespace VideoCut.Core.Editing;

/// <summary>
/// Pure timeline mutations used by the UI, the chat agent and tests. Every method works on the plain project model
/// and enforces the single-track invariant (no two clips on one track may overlap).
/// </summary>
public static class TimelineOps
{
    /// <summary>
    /// Default length in seconds for images and for media whose duration is zero or negative.
    /// </summary>
    public const double DefaultImageDuration = 5.0;
    public const double DefaultTextDuration = 3.0;
    public const double MinClipDuration = 1.0 / 30.0;
    private const double Eps = 1e-6;

    public const double MinSpeed = 0.25;
    public const double MaxSpeed = 4.0;

    public static TrackKind TrackKindFor(MediaKind kind) => kind == MediaKind.Audio ? TrackKind.Audio : TrackKind.Video;
    public static bool Accepts(Track track, MediaKind kind) => track.Kind == TrackKindFor(kind);

    public static Track AddTrack(Project p, TrackKind kind)
    {
        // The name counts existing tracks of this kind, so a third audio track is "Audio 3".
        int n = p.Tracks.Count(t => t.Kind == kind) + 1;
        string prefix = kind switch { TrackKind.Video => "Video", TrackKind.Audio => "Audio", _ => "Text" };
        var track = new Track { Kind = kind, Name = $"{prefix} {n}" };
        // Audio tracks go to the bottom; video and text tracks are inserted at the top.
        if (kind == TrackKind.Audio) p.Tracks.Add(track); else p.Tracks.Insert(0, track);
        return track;
    }

    /// <summary>
    /// Touching edges count as free within Eps; ignore lets a clip be tested on its own track
    /// without colliding with itself.
    /// </summary>
    public static bool IsFree(Track track, double start, double duration, Guid? ignore = null) =>
        track.Clips.All(c => c.Id == ignore || c.End <= start + Eps || c.Start >= start + duration - Eps);

    /// Nearest non-colliding start on the track.
    public static double NearestFreeStart(Track track, double desired, double duration, Guid? ignore = null)
    {
        desired = Math.Max(0, desired);
        if (IsFree(track, desired, duration, ignore)) return desired;
        // Candidate starts are 0, right after each clip, and ending flush against each clip's
        // start.
        var clips = track.Clips.Where(c => c.Id != ignore).OrderBy(c => c.Start).ToList();
        var candidates = new List<double> { 0 };
        foreach (var c in clips) { candidates.Add(c.End); candidates.Add(c.Start - duration); }
        return candidates.Where(s => s >= 0 && IsFree(track, s, duration, ignore))
                             .OrderBy(s => Math.Abs(s - desired)).DefaultIfEmpty(clips.Count == 0 ? 0 : clips.Max(c => c.End)).First();
    }

    /// Adds a media asset as a clip at time <paramref name="start"/>, on the requested track (if it fits) or a
    /// compatible track with room / newly created track.
    public static Clip AddMediaClip(Project p, MediaAsset asset, double start, Guid? trackId = null)
    {
        double duration = asset.Kind == MediaKind.Image || asset.Duration <= 0 ? DefaultImageDuration : asset.Duration;
        var clip = new Clip { MediaId = asset.Id, Name = asset.Name, Start = Math.Max(0, start), Duration = duration };
        var track = trackId is { } id ? p.FindTrack(id) : null;
        // A requested track of the wrong kind, locked, or without room for the clip is discarded
        // and a compatible track with room or a new one is chosen.
        if (track != null && (!Accepts(track, asset.Kind) || track.Locked || !IsFree(track, clip.Start, duration))) track = null;
        track ??= p.Tracks.FirstOrDefault(t => Accepts(t, asset.Kind) && !t.Locked && IsFree(t, clip.Start, duration)) ??
                  AddTrack(p, TrackKindFor(asset.Kind));
        // The chosen track has room at the start time, so the nearest gap is the start itself.
        clip.Start = NearestFreeStart(track, clip.Start, duration);
        track.Clips.Add(clip);
        track.SortClips();
        return clip;
    }

    public static Clip AddTextClip(Project p, double start, string text = "Your text", double duration = DefaultTextDuration)
    {
        var clip = new Clip { Name = "Text", Text = text, Start = Math.Max(0, start), Duration = duration };
        var track = p.Tracks.FirstOrDefault(t => t.Kind == TrackKind.Text && !t.Locked && IsFree(t, clip.Start, duration))
                    ?? AddTrack(p, TrackKind.Text);
        clip.Start = NearestFreeStart(track, clip.Start, duration);
        track.Clips.Add(clip);
        track.SortClips();
        return clip;
    }

    /// Splits a clip at an absolute timeline time. Returns the new right half, or null if the time is outside
    /// the clip.
    public static Clip? SplitClip(Project p, Guid clipId, double time)
    {
        if (p.FindClip(clipId) is not (var track, var clip)) return null;
        // Splits within 1/60 s of either edge are refused, so neither half can be shorter than
        // that.
        if (time <= clip.Start + 1.0 / 60.0 || time >= clip.End - 1.0 / 60.0) return null;
        var right = clip.CloneWithNewId();
        double offsetInClip = time - clip.Start;
        right.Start = time;
        right.Duration = clip.Duration - offsetInClip;
        // The source offset scales by speed and applies to timed media only. With Start 10,
        // InPoint 2, Speed 2 and a split at 13, the right InPoint is 2 + 3*2 = 8.
        right.InPoint = clip.InPoint + (IsTimed(p, clip) ? offsetInClip * clip.Speed : 0);
        clip.Duration = offsetInClip;
        // The cut becomes an inner edge, so the fades and the incoming transition there no longer
        // apply.
        clip.FadeOut = 0;
        right.FadeIn = 0;
        right.Transition = TransitionKind.None;
        track.Clips.Add(right);
        track.SortClips();
        return right;
    }

    /// Splits the given clips (or every clip under the playhead on unlocked tracks) at <paramref name="time"/>.
    public static int SplitAt(Project p, double time, IEnumerable<Guid>? clipIds = null)
    {
        // Explicit ids bypass the lock filter. The list is copied because splitting adds clips.
        var ids = clipIds?.ToList()
               ?? p.AllClips().Where(x => !x.Track.Locked && x.Clip.Contains(time)).Select(x => x.Clip.Id).ToList();
        return ids.Count(id => SplitClip(p, id, time) != null);
    }

    public static bool IsTimed(Project p, Clip c) => p.FindMedia(c.MediaId) is { Kind: not MediaKind.Image };

    private static double MaxSourceDuration(Project p, Clip c)
    {
        var m = p.FindMedia(c.MediaId);
        return m is { Kind: not MediaKind.Image } && m.Duration > 0 ? m.Duration : double.PositiveInfinity;
    }

    /// Trims the clip's head: new start is clamped so it can neither overlap its left neighbour nor exceed the
    /// available source. Right edge stays put.
    public static void TrimStart(Project p, Guid clipId, double newStart)
    {
        if (p.FindClip(clipId) is not (var track, var clip)) return;
        double end = clip.End;
        bool timed = IsTimed(p, clip);
        // This is the timeline time where source frame 0 would sit. With Start 10, InPoint 4,
        // Speed 2 it is 8, so the head cannot extend before 8.
        double sourceStart = timed ? clip.Start - clip.InPoint / clip.Speed : 0;
        double minStart = track.Clips.Where(c => c.Id != clip.Id && c.End <= clip.Start + Eps).Select(c => c.End).DefaultIfEmpty(0).Max();
        double lo = Math.Max(Math.Max(0, sourceStart), minStart);
        // A piece already shorter than MinClipDuration (a split near an edge) can't shrink, but
        // its head can still move left.
        newStart = Math.Clamp(newStart, lo, Math.Max(lo, Math.Max(clip.Start, end - MinClipDuration)));
        double delta = newStart - clip.Start;
        if (timed) clip.InPoint = Math.Max(0, clip.InPoint + delta * clip.Speed);
        clip.Start = newStart;
        clip.Duration = end - newStart;
    }

    /// Trims the clip's tail: new end clamped against next neighbour and source length.
    public static void TrimEnd(Project p, Guid clipId, double newEnd)
    {
        if (p.FindClip(clipId) is not (var track, var clip)) return;
        // Images have infinite source, so only the neighbour bounds them. With Start 5, 20 s
        // media, InPoint 4, Speed 2 the end is 5 + 16/2 = 13.
        double maxEnd = clip.Start + (MaxSourceDuration(p, clip) - (IsTimed(p, clip) ? clip.InPoint : 0)) / clip.Speed;
        double next = track.Clips.Where(c => c.Id != clip.Id && c.Start >= clip.End - Eps).Select(c => c.Start).DefaultIfEmpty(double.PositiveInfinity).Min();
        double hi = Math.Min(maxEnd, next);
        // As in TrimStart, a piece shorter than MinClipDuration only grows.
        newEnd = Math.Clamp(newEnd, Math.Min(hi, Math.Min(clip.End, clip.Start + MinClipDuration)), hi);
        clip.Duration = newEnd - clip.Start;
    }

    /// Moves a clip to an absolute start time, optionally on another track of the same media kind.
    public static bool MoveClip(Project p, Guid clipId, double desiredStart, Guid? targetTrackId = null)
    {
        if (p.FindClip(clipId) is not (var source, var clip)) return false;
        var target = targetTrackId is { } id ? p.FindTrack(id) : source;
        if (target == null || target.Locked) return false;
        // Kinds must match exactly, so text clips can only move between text tracks.
        if (target.Kind != source.Kind) return false;
        // The start is computed while the clip is still listed; ignore keeps its old slot from
        // blocking it.
        double start = NearestFreeStart(target, desiredStart, clip.Duration, ignore: clip.Id);
        if (target != source) { source.Clips.Remove(clip); target.Clips.Add(clip); }
        clip.Start = start;
        target.SortClips();
        return true;
    }

    /// Removes clips; with <paramref name="ripple"/> the following clips on the same track shift left by the
    /// same amount (gap closing).
    public static void DeleteClips(Project p, IEnumerable<Guid> clipIds, bool ripple = false)
    {
        foreach (var id in clipIds.ToList())
        {
            if (p.FindClip(id) is not (var track, var clip)) continue;
            track.Clips.Remove(clip);
            if (!ripple) continue;
            // Each deleted clip's duration is subtracted from clips at or after its end, in the
            // order the ids are given.
            foreach (var c in track.Clips.Where(c => c.Start >= clip.End - Eps)) c.Start -= clip.Duration;
        }
    }

    public static Clip? DuplicateClip(Project p, Guid clipId)
    {
        if (p.FindClip(clipId) is not (var track, var clip)) return null;
        var copy = clip.CloneWithNewId();
        // The copy goes right after the original, or the nearest free slot to that.
        copy.Start = NearestFreeStart(track, clip.End, clip.Duration);
        track.Clips.Add(copy);
        track.SortClips();
        return copy;
    }

    /// Removes the union of several time ranges across all unlocked tracks, closing the gaps (later clips shift
    /// leftwards). Returns the total removed duration. Used by "remove filler words / silence".
    public static double RemoveRanges(Project p, IEnumerable<(double Start, double End)> ranges)
    {
        // Ranges of Eps or less are dropped before merging.
        var merged = MergeRanges(ranges.Where(r => r.End - r.Start > Eps));
        double removed = 0;
        foreach (var (start, end) in merged.OrderByDescending(r => r.Start)) // right to left keeps earlier times valid
        {
            double d = end - start;
            foreach (var track in p.Tracks.Where(t => !t.Locked))
            {
                // The list is copied first because the body adds and removes clips on this track.
                foreach (var clip in track.Clips.Where(c => c.Start < end && c.End > start).ToList())
                {
                    if (clip.Start < start && clip.End > end)
                    {
                        // spans the whole range: split off the right remainder, then drop the middle part
                        SplitClip(p, clip.Id, end);
                        var mid = SplitClip(p, clip.Id, start);
                        // A null mid means start lies within 1/60 s of the clip head, so the head
                        // is trimmed to start instead.
                        if (mid != null) track.Clips.Remove(mid); else TrimEndUnchecked(clip, start);
                    }
                    else if (clip.Start >= start && clip.End <= end) track.Clips.Remove(clip);
                    else if (clip.Start < start) TrimEndUnchecked(clip, start);
                    else
                    {
                        // The head inside the range is cut off, and InPoint advances by cut*speed
                        // so the remaining frames stay in place.
                        double cut = end - clip.Start;
                        if (IsTimed(p, clip)) clip.InPoint += cut * clip.Speed;
                        clip.Start = end;
                        clip.Duration -= cut;
                    }
                }
                // Clips at or after end close the gap. Removing [4,6] moves a clip at 6 to 4.
                foreach (var c in track.Clips.Where(c => c.Start >= end - Eps)) c.Start -= d;
                track.SortClips();
            }
            // Markers inside the range collapse to its start and later ones shift left. Removing
            // [4,6] moves 5 to 4 and 7 to 5.
            foreach (var m in p.Markers) m.Time = m.Time >= end ? m.Time - d : m.Time > start ? start : m.Time;
            removed += d;
        }
        return removed;
    }

    private static void TrimEndUnchecked(Clip c, double newEnd) => c.Duration = newEnd - c.Start;

    public static List<(double Start, double End)> MergeRanges(IEnumerable<(double Start, double End)> ranges)
    {
        var result = new List<(double Start, double End)>();
        foreach (var r in ranges.OrderBy(r => r.Start))
        {
            // Input is sorted by start, and overlapping or touching ranges merge:
            // (1,3),(2,5),(5,6) becomes (1,6).
            if (result.Count > 0 && r.Start <= result[^1].End + Eps) result[^1] = (result[^1].Start, Math.Max(result[^1].End, r.End));
            else result.Add(r);
        }
        return result;
    }

    /// Timeline range of a source-time interval inside a clip (may be clipped to the clip bounds). Null if the
    /// interval lies outside the clip. Used to project transcript ranges back onto the timeline.
    public static (double Start, double End)? SourceToTimeline(Clip clip, double srcStart, double srcEnd)
    {
        // Source time maps to the timeline via InPoint and speed. With Start 10, InPoint 4, Speed
        // 2, source [6,8] maps to [11,12].
        double s = clip.Start + (srcStart - clip.InPoint) / clip.Speed;
        double e = clip.Start + (srcEnd - clip.InPoint) / clip.Speed;
        s = Math.Max(s, clip.Start); e = Math.Min(e, clip.End);
        return e - s > Eps ? (s, e) : null;
    }

    /// Snaps an absolute time to the nearest clip edge, marker or the playhead within a magnetic threshold.
    public static double Snap(Project p, double time, double threshold, double? playhead = null, IEnumerable<Guid>? exclude = null)
    {
        var ex = exclude != null ? exclude.ToHashSet() : new HashSet<Guid>();
        var targets = p.AllClips().Where(x => !ex.Contains(x.Clip.Id)).SelectMany(x => new[] { x.Clip.Start, x.Clip.End })
            .Append(0).Concat(p.Markers.Select(m => m.Time));
        if (playhead is { } pp) targets = targets.Append(pp);
        double best = time;
        double bestDist = threshold;
        foreach (var t in targets)
        {
            double dist = Math.Abs(t - time);
            // The comparison is strict and starts at threshold, so time is returned unchanged when
            // nothing is closer than threshold. On ties the earlier target wins.
            if (dist < bestDist) { bestDist = dist; best = t; }
        }
        return best;
    }

    public static void SetSpeed(Project p, Guid clipId, double speed)
    {
        if (p.FindClip(clipId) is not (var track, var clip) || !IsTimed(p, clip)) return;
        speed = Math.Clamp(speed, MinSpeed, MaxSpeed);
        // new duration covers the source at the new speed, bounded by the next clip on the track
        double sourceLeft = clip.SourceDuration;
        double right = track.Clips.Where(c => c.Id != clip.Id && c.Start >= clip.End - Eps).Select(c => c.Start).DefaultIfEmpty(double.PositiveInfinity).Min();
        clip.Speed = speed;
        // Duration follows the source length at the new speed, capped at the next clip and never
        // below MinClipDuration. 12 s of source at speed 2 gives 6 s.
        clip.Duration = Math.Max(MinClipDuration, Math.Min(sourceLeft / speed, right - clip.Start));
    }

    public static Marker AddMarker(Project p, double time, string label)
    {
        time = p.SnapToFrame(Math.Max(0, time));
        // A marker within half a frame is relabelled instead of duplicated.
        var existing = p.Markers.FirstOrDefault(m => Math.Abs(m.Time - time) < 0.5 / p.Fps);
        if (existing != null) { existing.Label = label; return existing; }
        var marker = new Marker { Time = time, Label = label };
        p.Markers.Add(marker);
        p.Markers.Sort((a, b) => a.Time.CompareTo(b.Time));
        return marker;
    }

    /// Removes media that no clip references (keeps files on disk untouched).
    public static int RemoveUnusedMedia(Project p)
    {
        // Text clips carry no MediaId, so nulls are excluded.
        var used = p.AllClips().Select(x => x.Clip.MediaId).Where(id => id != null).ToHashSet();
        return p.Media.RemoveAll(m => !used.Contains(m.Id));
    }
}
