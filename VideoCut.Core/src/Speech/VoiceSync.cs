using VideoCut.Core.Ai;
using VideoCut.Core.Editing;
using VideoCut.Core.Model;

namespace VideoCut.Core.Speech;

/// <summary>
/// Sentence-level placement of a recorded voiceover: its recognised words are grouped into
/// sentences, and each sentence is laid on the timeline as its own clip at a target time.
/// </summary>
public static class VoiceSync
{
    #region Building blocks

    /// <summary>
    /// Speech segments from timed words: a new one after a pause longer than
    /// <paramref name="pauseBreak"/>, after a sentence-ending mark, or when a segment would
    /// grow past <paramref name="maxLength"/> seconds.
    /// </summary>
    public static List<SpeechSegment> Sentences(
        IReadOnlyList<TimedWord> words, double pauseBreak = 0.45, double maxLength = 12)
    {
        List<SpeechSegment> result = [];
        List<TimedWord> current = [];

        void Flush()
        {
            // An empty run adds no segment, so empty input gives an empty list.
            if (current.Count == 0) return;
            result.Add(new SpeechSegment(current[0].Start, current[^1].End,
                string.Join(' ', current.Select(w => w.Text.Trim())).Trim()));
            current.Clear();
        }

        foreach (TimedWord word in words.OrderBy(w => w.Start))
        {
            // Break on a long pause, or when the segment would run past maxLength.
            if (current.Count > 0
                && (word.Start - current[^1].End > pauseBreak
                    || word.End - current[0].Start > maxLength))
                Flush();
            current.Add(word);

            // A sentence-ending mark closes the segment.
            string t = word.Text.TrimEnd();
            if (t.EndsWith('.') || t.EndsWith('!') || t.EndsWith('?')
                || t.EndsWith('…') || t.EndsWith('。') || t.EndsWith('！') || t.EndsWith('？'))
                Flush();
        }
        Flush();
        return result;
    }

    /// <summary>
    /// Segments for <paramref name="wanted"/> pieces: starts from <see cref="Sentences"/> and,
    /// while there are fewer than wanted, splits a segment at the word boundary with the
    /// longest pause, favouring boundaries after punctuation. Segments are never merged.
    /// </summary>
    public static List<SpeechSegment> SplitInto(IReadOnlyList<TimedWord> words, int wanted)
    {
        List<TimedWord> ordered = [.. words.OrderBy(m => m.Start)];
        List<SpeechSegment> sentences = Sentences(ordered);
        List<(int First, int Last)> ranges = [];
        int at = 0;
        foreach (SpeechSegment s in sentences)
        {
            // Word counts from each sentence's joined text give its index range in ordered, so one
            // word's text must make exactly one space-free token.
            int count = s.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            ranges.Add((at, at + count - 1)); at += count;
        }

        while (ranges.Count < wanted)
        {
            (int Range, int Cut, double Score) best = (-1, -1, double.NegativeInfinity);
            for (int r = 0; r < ranges.Count; r++)
            {
                var (first, last) = ranges[r];
                // Cut ranges from first+1 to last-2, so each half keeps at least two words and
                // only ranges of four or more words can split.
                for (int cut = first + 1; cut < last - 1; cut++) // each half keeps at least two words
                {
                    double gap = ordered[cut + 1].Start - ordered[cut].End;
                    string t = ordered[cut].Text.TrimEnd();
                    // A pause after a comma-like mark gets 0.25 extra and after a sentence end
                    // 0.5, so a 0.3 s gap after a comma (0.55) beats a bare 0.5 s gap.
                    double score = gap + (t.EndsWith(',') || t.EndsWith(';') || t.EndsWith(':') ? 0.25 : 0)
                                       + (t.EndsWith('.') || t.EndsWith('!') || t.EndsWith('?') ? 0.5 : 0);
                    if (score > best.Score) best = (r, cut, score);
                }
            }
            // No range can split any more, so the result may hold fewer than wanted.
            if (best.Range < 0) break;
            (int First, int Last) split = ranges[best.Range];
            ranges[best.Range] = (split.First, best.Cut);
            ranges.Insert(best.Range + 1, (best.Cut + 1, split.Last));
        }
        return [.. ranges.Select(r => new SpeechSegment(ordered[r.First].Start, ordered[r.Last].End,
            string.Join(' ', ordered.Skip(r.First).Take(r.Last - r.First + 1).Select(w => w.Text.Trim()))))];
    }

    /// <summary>
    /// Lay segments out on one track in order, each as close to its target as possible without
    /// overlapping the one before it. A segment that would run into the next target is sped up,
    /// never past <paramref name="maxSpeedUp"/>.
    /// </summary>
    public static List<PlacedPiece> Place(
        Project p, Track track, IReadOnlyList<SpeechItem> items, double maxSpeedUp = 1.25, double gap = 0.04)
    {
        List<PlacedPiece> placed = [];
        // Negative infinity lets the first segment start at its own target.
        double cursor = double.NegativeInfinity; // end of the previously placed segment
        for (int i = 0; i < items.Count; i++)
        {
            SpeechItem seg = items[i];
            double src = seg.Length;
            double start = Math.Max(seg.Target, cursor + gap);
            // Snapping can move start before zero, hence the clamp.
            start = Math.Max(0, p.SnapToFrame(start));
            double budget = (i + 1 < items.Count ? items[i + 1].Target : double.PositiveInfinity) - gap - start;
            // Speed up only when the source overruns the room before the next target: 5 s into 4 s
            // gives 1.25, capped at maxSpeedUp. With no room left, speed stays 1.
            double speed = budget > 0 && src / budget > 1 ? Math.Min(maxSpeedUp, src / budget) : 1;

            Clip clip = new()
            {
                MediaId = seg.Media.Id, Name = seg.Media.Name,
                Start = start, InPoint = seg.InPoint, Speed = Math.Round(speed, 3), Duration = src / Math.Round(speed, 3),
            };
            track.Clips.Add(clip);
            placed.Add(new PlacedPiece(clip.Id, seg.Target, start, start + clip.Duration, clip.Speed, seg.Text));
            cursor = start + clip.Duration;
        }
        // Pieces were appended, so the track's clip order is restored here.
        track.SortClips();
        return placed;
    }

    #endregion

    /// <summary>
    /// Split a voiceover clip into one piece per sentence, place each piece at its target and
    /// report where the pieces went.
    /// </summary>
    public static SyncReport AlignClip(
        Project p, Guid clipId, IReadOnlyList<SpeechSegment> sentences, IReadOnlyList<double> targets,
        double maxSpeedUp = 1.2, double lead = 0.08, double tail = 0.15)
    {
        (Track track, Clip clip) = p.FindClip(clipId) ?? throw new ArgumentException("Clip not found.");
        MediaAsset media = p.FindMedia(clip.MediaId) ?? throw new ArgumentException("The clip has no media.");

        double srcStart = clip.InPoint, srcEnd = clip.InPoint + clip.SourceDuration;
        List<SpeechSegment> uncovered = [.. sentences.Where(s => s.End > srcStart && s.Start < srcEnd).OrderBy(s => s.Start)];
        if (uncovered.Count == 0) throw new InvalidOperationException("No speech found in the voiceover clip.");

        List<SpeechItem> items = [];
        for (int i = 0; i < uncovered.Count; i++)
        {
            SpeechSegment sentence = uncovered[i];
            // Budgets meet at the midpoint between neighbouring sentences, so widened windows
            // never overlap.
            double budgetStart = i == 0 ? srcStart : (uncovered[i - 1].End + sentence.Start) / 2;
            double budgetEnd = i == uncovered.Count - 1 ? srcEnd : (sentence.End + uncovered[i + 1].Start) / 2;
            double windowStart = Math.Max(budgetStart, sentence.Start - lead), windowEnd = Math.Min(budgetEnd, sentence.End + tail);
            double target = i < targets.Count ? targets[i]
                : items.Count > 0 ? items[^1].Target + (windowStart - items[^1].InPoint)
                : clip.Start;
            items.Add(new SpeechItem(media, windowStart, windowEnd - windowStart, target, sentence.Text));
        }

        // Take the clip out first so the pieces never collide with it.
        // Keep the clip's own volume and mute state on the pieces.
        double volume = clip.Volume;
        bool wasMuted = clip.Muted;
        // Removed before the trial so the free-space checks do not count the original clip as
        // occupying the track.
        track.Clips.Remove(clip);

        // Stay on the same track when it is unlocked and the pieces fit there; otherwise use an
        // unlocked synced voiceover track with room for them, or make one.
        Track destination = track;
        List<(double Start, double Length)> trial = Simulate(p, items, maxSpeedUp);
        if (track.Locked || trial.Any(x => !TimelineOps.IsFree(track, x.Start, x.Length)))
            destination = p.Tracks.FirstOrDefault(t =>
                t.Name == "Voiceover (synced)" && t.Kind == TrackKind.Audio && !t.Locked
                && trial.All(x => TimelineOps.IsFree(t, x.Start, x.Length)))
                    ?? NewTrack(p, TrackKind.Audio, "Voiceover (synced)");

        List<PlacedPiece> pieces = Place(p, destination, items, maxSpeedUp);
        foreach (PlacedPiece piece in pieces)
            if (p.FindClip(piece.ClipId) is { } found)
            {
                found.Clip.Volume = volume;
                found.Clip.Muted = wasMuted;
            }
        return new SyncReport(pieces, destination.Name);
    }

    /// <summary>Where the pieces would land if placed — a dry run on a scratch project at
    /// <paramref name="p"/>'s frame rate.</summary>
    static List<(double Start, double Length)> Simulate(Project p, IReadOnlyList<SpeechItem> items, double maxSpeedUp)
    {
        Project scratch = new() { Fps = p.Fps };
        Track track = new() { Kind = TrackKind.Audio };
        scratch.Tracks.Add(track);
        return [.. Place(scratch, track, items, maxSpeedUp).Select(x => (x.Start, x.End - x.Start))];
    }

    /// <summary>A new track of the given kind with the given name.</summary>
    public static Track NewTrack(Project p, TrackKind kind, string name)
    {
        Track track = TimelineOps.AddTrack(p, kind);
        track.Name = name;
        return track;
    }

    /// <summary>
    /// Timeline-space sentences for the *current* timeline: each recognized speech span of
    /// the source, mapped through every unmuted clip of that source on an unmuted track.
    /// </summary>
    public static List<SpeechSegment> TimelineSentences(Project p, Guid mediaId, IReadOnlyList<TimedWord> sourceWords)
    {
        List<Clip> clips = [.. p.AllClips()
            .Where(x => x.Clip.MediaId == mediaId && !x.Track.Muted && !x.Clip.Muted)
            .Select(x => x.Clip)];
        List<SpeechSegment> lines = [];
        foreach (SpeechSegment span in Sentences(sourceWords))
            foreach (Clip clip in clips)
                if (TimelineOps.SourceToTimeline(clip, span.Start, span.End) is (double fromTl, double toTl))
                    lines.Add(new SpeechSegment(fromTl, toTl, span.Text));
        return [.. lines.OrderBy(s => s.Start)];
    }
}
