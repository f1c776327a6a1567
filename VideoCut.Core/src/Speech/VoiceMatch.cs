using VideoCut.Core.Ai;
using VideoCut.Core.Editing;
using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;

namespace VideoCut.Core.Speech;

/// <summary>Rebuilds a corrected voiceover recording so that it follows the timing of the original one.
/// Both recordings are transcribed and their words are lined up. The original is cut into sentences, and each stretch of corrected speech starts where
/// its original sentence started. A stretch is sped up only when it would otherwise run into the next one, and never beyond the current limit. The limit
/// is raised step by step, up to MaxTempo, until no sentence starts more than MaxLate seconds late and the whole fits the original length.</summary>
public static class VoiceMatch
{
    public const double MinTempo = 1.0, MaxTempo = 2.0, WarnFast = 1.25, MaxLate = 0.5;
    public const string MatchedTrack = "Voiceover (matched)";
    const string NeedsSpeech = "Matching needs both recordings transcribed: install speech recognition once at the top of the Audio tab (free, runs on this PC), then press Match again.";

    /// <summary>Keeps only letters and digits, in lower case, so that case and punctuation do not keep two transcripts' words apart.</summary>
    public static string Norm(string word)
    {
        var sb = new System.Text.StringBuilder();
        // Composing first keeps an accented letter whole; in decomposed form its combining mark is
        // not a letter and would be dropped.
        foreach (char c in word.Normalize(System.Text.NormalizationForm.FormC))
        {
            if (!char.IsLetterOrDigit(c)) continue;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>Two words count as the same when they are equal, or when both have at least four characters and at least three quarters of them agree
    /// by edit distance.</summary>
    static bool Similar(string a, string b) =>
        a.Length != 0 && b.Length != 0 && (a == b || Math.Min(a.Length, b.Length) >= 4 && 1.0 - (double)Levenshtein(a, b) / Math.Max(a.Length, b.Length) >= 0.75);

    static int Levenshtein(string a, string b)
    {
        var row = new int[b.Length + 1];
        var next = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) row[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            next[0] = i;
            for (int j = 1; j <= b.Length; j++)
                next[j] = Math.Min(Math.Min(next[j - 1] + 1, row[j] + 1), row[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (row, next) = (next, row);
        }
        // After the last swap the finished row is in row; with an empty a this is b's length.
        return row[b.Length];
    }

    /// <summary>Lines two word lists up word for word and returns the pairs (originalIndex, correctedIndex) of words that count as the same.
    /// A match scores 3, a mismatch or a skipped word -1.</summary>
    public static List<(int orig, int corr)> AlignWords(IReadOnlyList<string> original, IReadOnlyList<string> corrected)
    {
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        var vocab = new List<string>();
        int Id(string w)
        {
            string n = Norm(w);
            if (!ids.TryGetValue(n, out int id)) { ids[n] = id = vocab.Count; vocab.Add(n); }
            return id;
        }
        int[] a = original.Select(Id).ToArray();
        int[] b = corrected.Select(Id).ToArray();
        int n = a.Length, m = b.Length;
        // The direction table takes one byte per cell, so this bounds it at about 400 MB.
        if ((long)(n + 1) * (m + 1) > 400_000_000) throw new InvalidOperationException("These recordings are too long to line up in one go. Split them into parts of up to about an hour and match each part.");

        // Whether two vocabulary words count as the same is asked many times, so each answer is kept: in a table while the vocabulary is small enough,
        // otherwise in a dictionary.
        int size = vocab.Count; byte[]? table = (long)size * size <= 64_000_000 ? new byte[size * size] : null;
        var cache = table is null ? new Dictionary<long, bool>() : null;
        bool Same(int x, int y)
        {
            // A word made only of punctuation normalizes to empty and never matches, even itself.
            if (x == y) return vocab[x].Length > 0;
            if (table is not null)
            {
                ref byte c = ref table[x * size + y];
                // 0 means not yet asked, 1 different, 2 the same.
                if (c == 0) c = Similar(vocab[x], vocab[y]) ? (byte)2 : (byte)1;
                return c == 2;
            }
            // Packs both ids into one key.
            long k = ((long)x << 32) | (uint)y;
            if (!cache!.TryGetValue(k, out bool s)) cache[k] = s = Similar(vocab[x], vocab[y]);
            return s;
        }

        // Only two rows of scores are kept; the directions are kept for every cell for the traceback.
        var dir = new byte[(n + 1) * (m + 1)];
        var prev = new int[m + 1]; var cur = new int[m + 1];
        // Skipping the first j corrected words costs -j; direction 2 means a step left, 1 up, 0
        // diagonal.
        for (int j = 1; j <= m; j++) { prev[j] = j * -1; dir[j] = 2; }
        for (int i = 1; i <= n; i++)
        {
            cur[0] = i * -1; dir[i * (m + 1)] = 1;
            int row = i * (m + 1);
            for (int j = 1; j <= m; j++)
            {
                int d = prev[j - 1] + (Same(a[i - 1], b[j - 1]) ? 3 : -1), up = prev[j] - 1, left = cur[j - 1] - 1;
                if (d >= up && d >= left) { cur[j] = d; dir[row + j] = 0; }
                else if (up >= left) { cur[j] = up; dir[row + j] = 1; }
                else { cur[j] = left; dir[row + j] = 2; }
            }
            (prev, cur) = (cur, prev);
        }
        var pairs = new List<(int, int)>();
        int x = n, y = m;
        // The walk stops at the first edge; words left over there are unmatched anyway. The pairs
        // rise in both indices.
        while (x > 0 && y > 0)
            switch (dir[x * (m + 1) + y])
            {
                // A diagonal step is also taken for a mismatch, because scoring -1 beats two skips
                // at -1 each, so only cells whose words are the same become pairs.
                case 0: if (Same(a[x - 1], b[y - 1])) pairs.Add((x - 1, y - 1)); x--; y--; break;
                case 1: x--; break;
                default: y--; break;
            }
        pairs.Reverse();
        return pairs;
    }

    /// <summary>Sentences from timed words: a sentence ends at a word ending . ! ? … 。 ！ or ？, before a pause longer than pauseBreak seconds, or before
    /// the word that would make it longer than maxLength seconds. Returns (startWordIndex, endWordIndexInclusive).</summary>
    public static List<(int, int)> SentenceRanges(IReadOnlyList<TimedWord> words, double pauseBreak = 0.45, double maxLength = 12)
    {
        var ranges = new List<(int, int)>();
        int start = -1;
        for (int i = 0; i < words.Count; i++)
        {
            if (start >= 0 && (words[i].Start - words[i - 1].End > pauseBreak || words[i].End - words[start].Start > maxLength))
            {
                ranges.Add((start, i - 1));
                start = -1;
            }
            if (start < 0) start = i;
            string t = words[i].Text.TrimEnd();
            if (t.EndsWith('.') || t.EndsWith('!') || t.EndsWith('?') || t.EndsWith('…') || t.EndsWith('。') || t.EndsWith('！') || t.EndsWith('？'))
            {
                ranges.Add((start, i));
                start = -1;
            }
        }
        if (start >= 0) ranges.Add((start, words.Count - 1));
        return ranges;
    }

    public static MatchPlan Plan(IReadOnlyList<TimedWord> original, double length, IReadOnlyList<TimedWord> corrected, double corrStart, double corrEnd, double lead = 0.06, double tail = 0.14)
    {
        var sorted = original.OrderBy(w => w.Start).ToList();
        var o = sorted.Where(w => w.End > 0 && w.Start < length).ToList();
        var c = corrected.Where(w => w.End > corrStart && w.Start < corrEnd).OrderBy(w => w.Start).ToList();
        if (o.Count == 0) throw new InvalidOperationException("No speech found in the original voiceover.");
        if (c.Count == 0) throw new InvalidOperationException("No speech found in the corrected voiceover.");

        // When the original has words outside the clip's window, all of its words are lined up with the corrected ones to find which part of the
        // corrected recording belongs to the clip. The corrected words outside that part are dropped, cutting at the widest pause next to it.
        int before = sorted.Count(w => w.End <= 0), after = sorted.Count(w => w.Start >= length);
        if (before > 0 || after > 0)
        {
            var setA = AlignWords(sorted.Select(w => w.Text).ToList(), c.Select(w => w.Text).ToList());
            // The clip's part starts after the last corrected word matched to original words
            // before the clip, and ends before the first one matched to words after it.
            int lo = setA.Where(x => x.orig < before).Select(x => x.corr + 1).DefaultIfEmpty(0).Max();
            int hi = setA.Where(x => x.orig >= before + o.Count).Select(x => x.corr - 1).DefaultIfEmpty(c.Count - 1).Min();
            var hidden = setA.Where(x => x.orig >= before && x.orig < before + o.Count && x.corr >= lo && x.corr <= hi).Select(x => x.corr).ToList();
            if (hidden.Count > 0)
            {
                int hMin = hidden.Min(), hMax = hidden.Max();
                // Moves the cut to the widest pause from just before lo up to the first word
                // matched to the clip.
                if (lo > 0) { int bestG = lo - 1; for (int k = lo; k < hMin; k++) if (c[k + 1].Start - c[k].End > c[bestG + 1].Start - c[bestG].End) bestG = k; lo = bestG + 1; }
                // Likewise after the last word matched to the clip; hi + 1 exists here, so
                // starting at hi is valid.
                if (hi < c.Count - 1) { int bestG = hi; for (int k = hMax; k < hi; k++) if (c[k + 1].Start - c[k].End > c[bestG + 1].Start - c[bestG].End) bestG = k; hi = bestG; }
            }
            // Trims only when the part is not empty and actually shorter than the list.
            if (hi >= lo && (lo > 0 || hi < c.Count - 1))
            {
                if (lo > 0) corrStart = Math.Max(corrStart, (c[lo - 1].End + c[lo].Start) / 2);
                if (hi < c.Count - 1) corrEnd = Math.Min(corrEnd, (c[hi].End + c[hi + 1].Start) / 2);
                c = c.GetRange(lo, hi - lo + 1);
            }
        }

        var pairs = AlignWords(o.Select(w => w.Text).ToList(), c.Select(w => w.Text).ToList());
        var anchorOf = Enumerable.Repeat(-1, o.Count).ToArray();
        foreach (var (orig, corr) in pairs) anchorOf[orig] = corr;

        // A boundary between two original sentences is kept when both have matched words; the corrected recording is cut there at its widest pause.
        var mSent = SentenceRanges(o);
        var ranges = new List<(int, int, int, int)>();
        int sIdx = 0, cLo = 0, kept = 0;
        for (int s = 0; s + 1 < mSent.Count; s++)
        {
            var beforeSent = Enumerable.Range(mSent[s].Item1, mSent[s].Item2 - mSent[s].Item1 + 1).Select(i => anchorOf[i]).Where(x => x >= 0).ToList();
            var afterSent = Enumerable.Range(mSent[s + 1].Item1, mSent[s + 1].Item2 - mSent[s + 1].Item1 + 1).Select(i => anchorOf[i]).Where(x => x >= 0).ToList();
            if (beforeSent.Count == 0 || afterSent.Count == 0) continue;
            // The cut is never placed before the end of the previous stretch, and must come before
            // the next sentence's first matched word.
            int lo = Math.Max(beforeSent.Max(), cLo), hi = afterSent.Min() - 1;
            // When the matches cross, the boundary is dropped and both sentences share one
            // stretch.
            if (hi < lo) continue;
            int bestG = lo;
            // Gap k lies between c[k] and c[k+1]; k never passes the next sentence's first match,
            // so k + 1 stays in range.
            for (int k = lo; k <= hi; k++) if (c[k + 1].Start - c[k].End > c[bestG + 1].Start - c[bestG].End) bestG = k;
            ranges.Add((sIdx, mSent[s].Item2, cLo, bestG)); sIdx = mSent[s].Item2 + 1; cLo = bestG + 1; kept++;
        }
        ranges.Add((sIdx, o.Count - 1, cLo, c.Count - 1));
        var spans = new List<(double OrigStart, double CorrStart, double CorrEnd, string CorrText, string OrigText)>();
        var rawStart = new double[ranges.Count];
        var csStart = new double[ranges.Count];
        var ceEnd = new double[ranges.Count];
        for (int k = 0; k < ranges.Count; k++)
        {
            var (i, j, lo, hi) = ranges[k];
            // A stretch starts lead seconds before its first word, but never before the middle of
            // the pause before it: with the previous word ending at 3.0 and the next starting at
            // 3.4, that gives 3.34.
            rawStart[k] = Math.Max(k == 0 ? 0 : (o[ranges[k - 1].Item2].End + o[i].Start) / 2, o[i].Start - lead);
            csStart[k] = Math.Max(k == 0 ? corrStart : (c[ranges[k - 1].Item4].End + c[lo].Start) / 2, c[lo].Start - lead);
            // Likewise it ends tail seconds after its last word, but no later than the middle of
            // the pause after it.
            ceEnd[k] = Math.Min(k == ranges.Count - 1 ? corrEnd : (c[hi].End + c[ranges[k + 1].Item3].Start) / 2, c[hi].End + tail);
            rawStart[k] = Math.Clamp(rawStart[k], 0, length);
            ceEnd[k] = Math.Max(ceEnd[k], csStart[k] + 0.05); // every stretch keeps at least 50 ms
            spans.Add((rawStart[k], csStart[k], ceEnd[k], Join(c.Skip(lo).Take(hi - lo + 1)), Join(o.Skip(i).Take(j - i + 1))));
        }
        string Join(IEnumerable<Ai.TimedWord> ws) => string.Join(' ', ws.Select(w => w.Text.Trim()));

        // Lays the stretches out in order, each at its original start (or right after the previous one), sped up just enough to end before the next
        // one starts but never beyond limit. Returns the pieces, the total length and the most any stretch started late.
        (List<MatchPiece>, double, double) Lay(double limit)
        {
            var pieces = new List<MatchPiece>(); double cursor = 0;
            // The cursor never moves back, so after an overrun no silence is added and the next
            // stretch simply starts late.
            void Muted(double until) { if (until - cursor > 0.0005) pieces.Add(new MatchPiece(false, 0, 0, cursor, until - cursor, cursor, 1, "", "")); cursor = Math.Max(cursor, until); }
            double maxNat = 0;
            for (int k = 0; k < spans.Count; k++)
            {
                var (origStart, cs, ce, corrText, origText) = spans[k];
                Muted(origStart);
                maxNat = Math.Max(maxNat, cursor - origStart);
                double avail = (k == spans.Count - 1 ? length : spans[k + 1].OrigStart) - cursor;
                // The stretch is sped up only by what the room before the next original start
                // needs, e.g. 3.0 s of speech in 2.5 s gives 1.2; with limit 1.1 it lasts 2.73 s
                // and the next one starts 0.23 s late. The 0.05 floor keeps the division finite
                // when there is no room left.
                double nat = ce - cs, tempo = Math.Clamp(nat / Math.Max(0.05, avail), MinTempo, limit);
                pieces.Add(new MatchPiece(true, cs, ce, cursor, nat / tempo, origStart, tempo, corrText, origText));
                cursor += nat / tempo;
            }
            Muted(length);
            return (pieces, cursor, maxNat);
        }
        var (pieces, total, maxNat) = Lay(MinTempo);
        // The limit is raised in steps of 0.05 while a stretch starts more than MaxLate late or the whole runs past the original length.
        for (double lim = 1.05; (maxNat > MaxLate || total > length + 0.02) && lim <= MaxTempo + 1e-9; (pieces, total, maxNat) = Lay(Math.Min(lim, MaxTempo)), lim += 0.05) { }
        // Share of words matched, from 0 to 1, measured against the longer transcript.
        double coverage = (double)pairs.Count / Math.Max(o.Count, c.Count);
        return new MatchPlan(pieces, total, length, mSent.Count, kept, coverage);
    }

    /// <summary>
    /// Invariant culture keeps a decimal point in the filtergraph whatever the system locale.
    /// </summary>
    static string I(double v) => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The whole new voiceover as one ffmpeg filtergraph: generated silence for the muted stretches, and each spoken stretch trimmed from the
    /// corrected recording, sped up by its tempo and padded or cut to its length, all concatenated in order.</summary>
    public static string FilterGraph(MatchPlan plan, int sampleRate = 48000)
    {
        var sb = new System.Text.StringBuilder();
        int speech = plan.Pieces.Count(p => p.Speech);
        // The source is converted to the target rate in stereo, then split once per spoken stretch.
        sb.Append($"[0:a]aformat=sample_rates={sampleRate}:channel_layouts=stereo");
        // A filter input label can be used only once, so each spoken stretch needs its own copy.
        sb.Append(speech == 1 ? "[s0];" : $",asplit={speech}" + string.Concat(Enumerable.Range(0, speech).Select(i => $"[s{i}]")) + ";");
        var labels = new List<string>(); int u = 0;
        for (int k = 0; k < plan.Pieces.Count; k++)
        {
            var p = plan.Pieces[k];
            if (p.Speech)
                sb.Append($"[s{u++}]atrim=start={I(p.SrcStart)}:end={I(p.SrcEnd)},asetpts=PTS-STARTPTS{Effects.FfmpegAtempo(p.Tempo)},apad,atrim=duration={I(p.OutLength)}[p{k}];");
            else
                sb.Append($"anullsrc=r={sampleRate}:cl=stereo,atrim=duration={I(p.OutLength)}[p{k}];");
            labels.Add($"[p{k}]");
        }
        sb.Append(string.Concat(labels)).Append($"concat=n={labels.Count}:v=0:a=1[out]");
        return sb.ToString();
    }

    public static async Task RenderAsync(string correctedPath, MatchPlan plan, string outPath, CancellationToken ct)
    {
        string work = Path.Combine(Path.GetTempPath(), "videocut-match");
        var args = new List<string> { "-v", "error", "-y", "-i", correctedPath };
        args.AddRange(FFmpeg.FilterComplexArgs(FilterGraph(plan), work));
        args.AddRange(["-map", "[out]", "-c:a", "pcm_s16le", outPath]);
        await FFmpeg.RunAsync(FFmpeg.FFmpegPath, args, ct);
    }

    /// <summary>End to end: both recordings are transcribed, the match is planned and rendered to a new file, which is imported and placed on the matched
    /// track where the original clip starts; the original and corrected clips are muted. The source files are never changed.</summary>
    public static async Task<MatchReport> MatchAsync(ISpeechHost host, Guid originalMediaId, Guid correctedMediaId,
        IProgress<string>? progress, CancellationToken ct, Guid? originalClipId = default, Guid? correctedClipId = default)
    {
        var db = host.Project;
        if (originalMediaId == correctedMediaId) throw new InvalidOperationException("Pick two different files: the original voiceover and the corrected one.");
        var originalMedia = db.FindMedia(originalMediaId);
        if (originalMedia == null || !originalMedia.HasAudio) throw new InvalidOperationException("The original voiceover has no audio.");
        var correctedMedia = db.FindMedia(correctedMediaId);
        if (correctedMedia == null || !correctedMedia.HasAudio) throw new InvalidOperationException("The corrected voiceover has no audio.");

        Clip? MatchingClip(Guid media, Guid? wanted)
        {
            var clips = db.AllClips().Select(x => x.Clip).Where(c => c.MediaId == media).OrderBy(c => c.Start).ToList();
            // The requested clip when it uses this media, otherwise the earliest one; null when
            // the media is not on the timeline.
            return clips.FirstOrDefault(c => c.Id == wanted) ?? clips.FirstOrDefault();
        }
        var originalGuess = MatchingClip(originalMedia.Id, originalClipId);
        var correctedGuess = MatchingClip(correctedMedia.Id, correctedClipId);
        // Clips of the original media other than the matched one, which this match leaves
        // unchanged.
        int otherParts = db.AllClips().Count(x => x.Clip.MediaId == originalMedia.Id) - (originalGuess != null ? 1 : 0);

        progress?.Report($"Transcribing {originalMedia.Name}…");
        var oWords = await host.SourceWordsAsync(originalMedia.Id, true, ct) ?? throw new InvalidOperationException(NeedsSpeech);
        progress?.Report($"Transcribing {correctedMedia.Name}…");
        var cWords = await host.SourceWordsAsync(correctedMedia.Id, true, ct) ?? throw new InvalidOperationException(NeedsSpeech);

        double oIn = originalGuess?.InPoint ?? 0, oSpeed = originalGuess?.Speed ?? 1;
        double length = originalGuess?.Duration ?? originalMedia.Duration;

        // Word times are source seconds of each file; the original's are moved onto the clip's own time by its in-point and speed.
        var oWordsT = oWords.Select(w => new TimedWord((w.Start - oIn) / oSpeed, (w.End - oIn) / oSpeed, w.Text)).ToList();
        double cIn = correctedGuess?.InPoint ?? 0;
        double cOut = correctedGuess is null ? correctedMedia.Duration : correctedGuess.InPoint + correctedGuess.SourceDuration;
        progress?.Report("Lining up the sentences…");
        var plan = await Task.Run(() => VoiceMatch.Plan(oWordsT, length, cWords, cIn, cOut), ct);
        string outPath = host.NewFilePath(Path.GetFileNameWithoutExtension(originalMedia.Name) + " (matched).wav");
        progress?.Report("Building the matched voiceover…");
        try { await VoiceMatch.RenderAsync(correctedMedia.Path, plan, outPath, ct); }
        catch { try { File.Delete(outPath); } catch { } throw; }

        Clip? matchedClip = null;
        string trackName = "";
        host.BeginGroup("Match voiceover");
        try
        {
            var imported = await host.ImportAsync(outPath, ct);
            host.Edit("Match voiceover", proj =>
            {
                var original = originalGuess is null ? null : proj.FindClip(originalGuess.Id)?.Clip;
                if (original != null) original.Muted = true;
                // Every clip of the corrected media is muted, not only the chosen one.
                foreach (var (_, other) in proj.AllClips().Where(x => x.Clip.MediaId == correctedMedia.Id)) other.Muted = true;
                double start = original?.Start ?? 0;
                // The clip never runs past the original length; a zero imported duration falls
                // back to the plan's.
                double dur = Math.Min(imported.Duration > 0 ? imported.Duration : plan.Length, plan.Length);
                foreach (var t in proj.Tracks.Where(t => t.Kind == TrackKind.Audio && t.Name == MatchedTrack && !t.Locked))
                    t.Clips.RemoveAll(c => c.Start < start + dur - .01 && c.End > start + .01);
                var track = proj.Tracks.FirstOrDefault(t => t.Kind == TrackKind.Audio && t.Name == MatchedTrack && !t.Locked && TimelineOps.IsFree(t, start, dur))
                    ?? VoiceSync.NewTrack(proj, TrackKind.Audio, MatchedTrack);
                matchedClip = new Clip { MediaId = imported.Id, Name = imported.Name, Start = start, InPoint = 0, Duration = dur, Volume = original?.Volume ?? 1 };
                track.Clips.Add(matchedClip);
                track.SortClips();
                trackName = track.Name;
            });
        }
        finally { host.EndGroup(); }
        // Stretches faster than WarnFast are reported.
        var trouble = plan.Speech.Where(x => x.Tempo > WarnFast).ToList();
        return new MatchReport(plan, matchedClip, outPath, trackName, trouble) { OtherParts = otherParts };
    }
}
