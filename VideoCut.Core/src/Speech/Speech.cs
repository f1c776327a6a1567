namespace VideoCut.Core.Speech;

using VideoCut.Core.Ai;
using VideoCut.Core.Editing;
using VideoCut.Core.Media;
using VideoCut.Core.Model;

/// <summary>
/// **Text → voice**, placed so it can be *synced* to the edit afterwards: voiceover that puts a
/// sentence at a timestamp, retiming of a narration's sentences onto target times ("times" |
/// "markers" | "scenes" | "captions"), and dubbing of existing dialogue into another language
/// (translate → speak → place → retime).</summary>
public static class Dubbing
{
    const string DubPrefix = "Dub (";

    /// <summary>The shared nothing-speaks-this-language hint, in one place.</summary>
    public static string NoVoice(string language)
        => "No voice can speak " + (string.IsNullOrWhiteSpace(language) ? "this language" : language) + " yet. Download a Piper voice for it in the Audio tab (Voices).";

    // --- Voiceover ---------------------------------------------------------------------------

    /// <summary>Synthesize `text` at a timestamp as its own piece of audio (one undoable edit),
    /// ready to be synced afterwards. It goes on a free "Narration" audio track, or a new one.</summary>
    public static async Task<Clip> VoiceoverAsync(ISpeechHost host, string text, double start, string? voice, string? language, double speed, CancellationToken ct)
    {
        // An explicit voice wins over the language lookup. A null language gives the generic "this
        // language" hint.
        var voiceId = voice ?? host.VoiceFor(language)?.Id
            ?? throw new InvalidOperationException(NoVoice(language ?? ""));
        var wav = await host.SpeakAsync(text, voiceId, speed, ct);
        var media = await host.ImportAsync(wav, ct);
        Clip? clip = null;
        host.Edit("Add voiceover", p =>
        {
            var len = media.Duration;
            // An existing Narration track is reused only if it is unlocked and free for the whole
            // clip length. Otherwise a new one is made.
            var track = p.Tracks.FirstOrDefault(t => t.Name == "Narration" && t.Kind == TrackKind.Audio && !t.Locked && TimelineOps.IsFree(t, start, len))
                ?? VoiceSync.NewTrack(p, TrackKind.Audio, "Narration");
            clip = TimelineOps.AddMediaClip(p, media, start, track.Id);
        });
        return clip!;
    }

    // --- Sync targets (the inspectable primitive) -------------------------------------------

    /// <summary>Times a re-timed sentence should land on, by `mode`: "times" — `times` given inline;
    /// "markers" — the project's markers; "scenes" — the visible video clips' starts and their cuts;
    /// anything else ("captions") — the starts of the first visible text track's clips (captions
    /// tracks first), or else the transcript's lines outside the voiceover clip itself. Empty when
    /// the chosen source has none.</summary>
    public static async Task<List<double>> TargetsAsync(ISpeechHost host, string mode, Guid voClipId, IEnumerable<double>? times, CancellationToken ct)
    {
        var p = host.Project;
        switch (mode.ToLowerInvariant())
        {
            case "times":
                // Null times give an empty list, which makes SyncVoiceoverAsync throw.
                return (times ?? []).OrderBy(t => t).ToList();
            case "markers":
                return p.Markers.Select(m => m.Time).OrderBy(t => t).ToList();
            case "scenes":
            {
                var scenes = new List<double>();
                // ToList takes a snapshot before the awaits inside the loop.
                foreach (var (_, c) in p.AllClips().Where(x => x.Track.Kind == TrackKind.Video && !x.Track.Hidden).ToList())
                {
                    var asset = p.FindMedia(c.MediaId);
                    if (asset == null || asset.Kind != MediaKind.Video || !File.Exists(asset.Path)) continue;
                    scenes.Add(c.Start);
                    foreach (var cut in await Analysis.DetectScenesAsync(asset.Path, c.InPoint, c.SourceDuration, 0.3, ct))
                        scenes.Add(c.Start + (cut - c.InPoint) / c.Speed);
                }
                // Rounding to milliseconds lets Distinct merge a clip start that coincides with a
                // detected cut.
                return scenes.Select(t => Math.Round(t, 3)).Distinct().OrderBy(t => t).ToList();
            }
            case "captions":
            default:
            {
                var vo = p.FindClip(voClipId)?.Clip;
                var texts = p.Tracks.Where(t => t.Kind == TrackKind.Text && !t.Hidden)
                    .OrderByDescending(t => t.Name.StartsWith("Captions", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault(t => t.Clips.Count > 0)?.Clips;
                if (texts != null && texts.Count > 0) return texts.Select(c => c.Start).OrderBy(t => t).ToList();
                // No captions yet — the transcript's spoken lines (outside this narration's own
                // span) are the next-best anchors.
                return host.TranscriptLines()
                    .Where(l => vo == null || l.Start < vo.Start || l.Start >= vo.End)
                    .Select(l => l.Start).ToList();
            }
        }
    }

    /// <summary>Retime a whole narration clip so its sentences land on target times. One undoable
    /// "Sync voiceover" edit. `mode`+`times` pick where the sentences go (see TargetsAsync) —
    /// inspectable, so the agent sees exactly what was synced to.</summary>
    public static async Task<SyncReport> SyncVoiceoverAsync(ISpeechHost host, Guid voClipId, string mode, IEnumerable<double>? times, double maxSpeedUp, CancellationToken ct)
    {
        var p = host.Project;
        if (p.FindClip(voClipId) is not { } found) throw new InvalidOperationException("Pick an audio clip with the voiceover.");
        var vo = found.Clip;
        var src = p.FindMedia(vo.MediaId);
        if (src is not { HasAudio: true }) throw new InvalidOperationException("Pick an audio clip with the voiceover.");
        var words = await host.SourceWordsAsync(src.Id, true, ct)
            ?? throw new InvalidOperationException("The voiceover needs transcribing to find its sentences: install speech recognition once at the top of the Audio tab (free, runs on this PC).");
        var targets = await TargetsAsync(host, mode, voClipId, times, ct);
        if (targets.Count == 0) throw new InvalidOperationException("No " + mode + " found on the timeline to sync to.");
        var inPt = vo.InPoint;
        // Only words overlapping the clip's used source range count, and they are split into
        // exactly one sentence per target.
        var sentences = VoiceSync.SplitInto(words.Where(w => w.End > inPt && w.Start < inPt + vo.SourceDuration).ToList(), targets.Count);
        SyncReport report = null!;
        host.Edit("Sync voiceover", proj =>
            report = VoiceSync.AlignClip(proj, voClipId, sentences, targets, maxSpeedUp, 0.08, 0.15));
        return report;
    }

    // --- Dubbing -----------------------------------------------------------------------------

    /// <summary>Dub the timeline's speech into `opts.Language`: translate the spoken lines in one
    /// call, synthesize each, place them at the original instants (`DubOptions` — original-audio
    /// treatment, optional captions), all in one undoable group. Re-running replaces the previous
    /// dub of that language.</summary>
    public static async Task<DubReport> DubAsync(ISpeechHost host, DubOptions o, IProgress<string>? progress, CancellationToken ct)
    {
        var p = host.Project;
        var voice = o.Voice ?? host.VoiceFor(o.Language)?.Id
            ?? throw new InvalidOperationException(NoVoice(o.Language));

        // 1. The speech lines, in timeline time, in order — whole sentences from each spoken
        //    clip's source words. Once a dub exists, clips muted by it still count as sources;
        //    dub and narration tracks never do.
        var dubbedBefore = p.Tracks.Any(t => t.Kind == TrackKind.Audio && t.Name.StartsWith(DubPrefix, StringComparison.OrdinalIgnoreCase));
        // Before any dub track exists, muted clips are skipped. After one exists, they still
        // count, so a re-run after a "Mute" dub finds the same source clips. Any track whose name
        // starts with "Dub" is excluded, which is broader than DubPrefix.
        var sources = p.AllClips().Where(x => x.Track.Kind != TrackKind.Text && !x.Track.Muted
                && (dubbedBefore || !x.Clip.Muted)
                && (o.SourceClipIds == null || o.SourceClipIds.Contains(x.Clip.Id))
                && p.FindMedia(x.Clip.MediaId) is { HasAudio: true }
                && !x.Track.Name.StartsWith("Dub", StringComparison.OrdinalIgnoreCase) && x.Track.Name != "Narration")
            .Select(x => x.Clip).ToList();
        var lines = new List<SpeechSegment>();
        var sourceName = "transcript";
        // Distinct makes media shared by several clips get transcribed only once.
        foreach (var sid in sources.Select(c => c.MediaId!.Value).Distinct())
        {
            progress?.Report("Transcribing…");
            var src = await host.SourceWordsAsync(sid, true, ct);
            if (src == null) continue;
            // With SourceClipIds set, a sentence counts only if it starts inside one of the chosen
            // clips of this media. The 0.01 s slack keeps a sentence that starts a hair before the
            // clip.
            lines.AddRange(VoiceSync.TimelineSentences(p, sid, src)
                .Where(l => o.SourceClipIds == null || sources.Any(
                    c => o.SourceClipIds.Contains(c.Id) && c.MediaId == sid && l.Start >= c.Start - 0.01 && l.Start < c.End)));
        }
        if (lines.Count == 0)
        {
            // Nothing from the clips' own words → fall back to the transcript lines.
            lines = host.TranscriptLines().Select(l => new SpeechSegment(l.Start, l.End, l.Text)).ToList();
            sourceName = "captions";
        }
        // Blank lines are dropped and the rest are ordered by start, which is the order the pieces
        // are placed in.
        lines = lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).OrderBy(l => l.Start).ToList();
        if (lines.Count == 0)
            throw new InvalidOperationException("There's no speech to dub: transcribe the video (Audio tab; needs speech recognition installed) or add captions first.");

        // 2. Translate in one call.
        progress?.Report($"Translating {lines.Count} line(s)…");
        var translated = await host.TranslateAsync(lines.Select(l => l.Text).ToList(), o.Language, ct);
        // Translations are paired with lines by index, so a count mismatch would misplace every
        // line after the gap.
        if (translated.Count != lines.Count) throw new InvalidOperationException("The translation came back with the wrong number of lines.");

        // 3. Speak each line (own wav each; the files made so far are deleted on any failure).
        var wavs = new List<string>();
        try
        {
            for (var i = 0; i < lines.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"Speaking line {i + 1}/{lines.Count}…");
                wavs.Add(await host.SpeakAsync(translated[i], voice, 1.0, ct));
            }
        }
        catch
        {
            // Any failure, cancellation included, removes the wavs spoken so far before
            // rethrowing. Nothing has been imported at this point.
            foreach (var w in wavs) try { File.Delete(w); } catch { }
            throw;
        }

        // 4 + 5. Import, place and retime as one undoable group.
        host.BeginGroup("Dub into " + o.Language);
        try
        {
            var items = new List<SpeechItem>();
            for (var i = 0; i < wavs.Count; i++)
            {
                // Cancellation is not passed on here: once every line has been spoken, all the
                // wavs are imported even if the token fires meanwhile.
                var media = await host.ImportAsync(wavs[i], CancellationToken.None);
                // The whole synthesized file is used, anchored at the original line's start.
                items.Add(new SpeechItem(media, 0, media.Duration, lines[i].Start, translated[i]));
            }
            SyncReport? placement = null;
            var trackName = "Dub (" + o.Language + ")";
            host.Edit("Dub into " + o.Language, proj =>
            {
                // re-dubbing replaces that language's previous dub
                proj.Tracks.RemoveAll(t => t.Kind == TrackKind.Audio && t.Name == trackName);
                var track = VoiceSync.NewTrack(proj, TrackKind.Audio, trackName);
                var pieces = VoiceSync.Place(proj, track, items, o.MaxSpeedUp, 0.04);
                placement = new SyncReport(pieces, trackName);
                var speech = pieces.Select(x => (x.Start, x.End)).ToList();
                foreach (var c in sources)
                {
                    // Sources were gathered from the project before this edit, so each one is
                    // looked up again by id and skipped if it is gone.
                    if (proj.FindClip(c.Id) is not { } found) continue;
                    var cc = found.Clip;
                    switch (o.Original)
                    {
                        // Ducking replaces the clip's whole volume keyframe list. Options other
                        // than Duck and Mute leave the original clip untouched.
                        case OriginalAudio.Duck: cc.VolumeKeyframes = Analysis.DuckKeyframes(cc, speech, 0.12, 0.2, 0.6); break;
                        case OriginalAudio.Mute: cc.Muted = true; break;
                    }
                }
                if (o.Captions)
                {
                    var capName = "Captions (" + o.Language + ")";
                    proj.Tracks.RemoveAll(t => t.Kind == TrackKind.Text && t.Name == capName);
                    var capTrack = VoiceSync.NewTrack(proj, TrackKind.Text, capName);
                    foreach (var piece in pieces)
                        capTrack.Clips.Add(new Clip { Name = "Caption", Text = piece.Text, Start = piece.Start,
                            Duration = Math.Max(0.4, piece.End - piece.Start), FontSize = Math.Round(proj.Height / 20.0), Bold = true,
                            Y = proj.Height * 0.36, Background = "#B0000000" });
                    capTrack.SortClips();
                    // a line must not linger under the next speaker's: shorten to the next cue
                    for (var i = 1; i < capTrack.Clips.Count; i++)
                        if (capTrack.Clips[i].Start < capTrack.Clips[i - 1].End)
                            capTrack.Clips[i - 1].Duration = Math.Max(0.1, capTrack.Clips[i].Start - capTrack.Clips[i - 1].Start);
                    // hide the original-language captions
                    foreach (var t in proj.Tracks.Where(t => t.Kind == TrackKind.Text && t.Name == "Captions"))
                        t.Hidden = true;
                }
            });
            return new DubReport(lines.Count, placement!, voice, sourceName);
        }
        finally { host.EndGroup(); }
    }
}

/// <summary>One voice, installed or downloadable (Quality is the voice's own tag when it has one,
/// empty otherwise).</summary>
public sealed record VoiceInfo(string Id, string Engine, string Name, string LanguageCode, string LanguageName, string Quality, bool Installed, long SizeBytes)
{
    /// <summary>Language family: "en", "de", …</summary>
    public string Family => LanguageCode.Split('_', '-')[0].ToLowerInvariant();

    /// <summary>Display label for pickers.</summary>
    public string Label => $"{LanguageName} · {Name}{(Quality.Length > 0 ? " (" + Quality + ")" : "")}{(Installed ? "" : $" · download {SizeBytes / 1e6:0} MB")}";
}
