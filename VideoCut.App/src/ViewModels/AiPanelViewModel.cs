using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.Core.Ai;
using VideoCut.Core.Editing;
using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Speech;

namespace VideoCut.App.ViewModels;

public partial class AiPanelViewModel : ObservableObject, IDisposable
{
    private readonly EditorViewModel _editor;
    private CancellationTokenSource? _cts;

    // The transcribed piece and its transcript.
    private Guid? _transcriptMediaId;
    private Transcript? _transcript;

    public ObservableCollection<WordViewModel> Words { get; } = new();

    [ObservableProperty] private string _backendUrl;
    [ObservableProperty] private string _backendStatus = "Not checked";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpeechReady), nameof(SpeechStatus))]
    private bool _backendOnline;
    /// <summary>Speech recognition works: the Docker service is up OR the free local Whisper is installed.</summary>
    public bool SpeechReady => BackendOnline || WhisperLocal.Ready;
    public bool LocalSpeechReady => WhisperLocal.Ready;
    public bool CanInstallWhisper => WhisperLocal.CanInstall;
    /// <summary>Install steps that have to be done by hand; null when there are none.</summary>
    public string? WhisperHint => WhisperLocal.ManualInstallHint;
    public bool HasWhisperHint => WhisperHint != null;
    public static WhisperModel[] WhisperModels => WhisperLocal.Models;
    public static string[] WhisperModelTitles { get; } = WhisperLocal.Models.Select(m => m.Title).ToArray();

    public string SpeechStatus =>
        BackendOnline
            ? $"Transcribing with the Docker speech service ({BackendUrl})."
            : WhisperLocal.Ready
                ? $"Transcribing on this PC with Whisper ({WhisperLocal.InstalledModel().Id} model). Nothing is uploaded."
                : "";

    [RelayCommand]
    private async Task InstallWhisper() =>
        await RunAsync("Installing speech recognition…", async ct =>
        {
            // The index is clamped so an out-of-range choice, e.g. -1, picks the nearest model.
            var model = WhisperLocal.Models[Math.Clamp(WhisperModelIndex, 0, WhisperLocal.Models.Length - 1)];
            // The install runs off the UI thread.
            await Task.Run(
                () => WhisperLocal.InstallAsync(model, new Progress<string>(s => WorkingText = s), ct), ct);
            RefreshSpeech();
            Info($"Speech recognition is installed (Whisper {model.Id}). Transcribing, captions, filler words, voiceover sync and match now work on this PC.");
        });

    [RelayCommand]
    private void RemoveWhisper()
    {
        try
        {
            // Thrown inside the try so it is shown as an error, and RefreshSpeech still runs.
            if (IsWorking) throw new InvalidOperationException("wait for the current job to finish first.");
            WhisperLocal.Uninstall();
            Info("Speech recognition removed from this PC.");
        }
        catch (Exception ex)
        {
            Error("Couldn't remove it: " + ex.Message);
        }
        RefreshSpeech();
    }

    private void RefreshSpeech()
    {
        OnPropertyChanged(nameof(SpeechReady));
        OnPropertyChanged(nameof(LocalSpeechReady));
        OnPropertyChanged(nameof(SpeechStatus));
        // Quick actions depend on whether speech is ready.
        _editor.Copilot?.RefreshQuickActions();
    }

    // Transcripts of analysed media, so a whole-project analysis can keep several clips.
    private readonly Dictionary<Guid, Transcript> _transcripts = new();

    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private string _workingText = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private string _transcriptTitle = "";
    [ObservableProperty] private bool _hasTranscript;
    [ObservableProperty] private string _fillerWords = "um,uh,erm,like,you know,so,actually,basically";
    [ObservableProperty] private double _silenceThresholdDb = -35;
    [ObservableProperty] private double _silenceMinDuration = 0.6;
    [ObservableProperty] private int _whisperModelIndex = 1;

    private static readonly HashSet<string> Fillers = new(StringComparer.OrdinalIgnoreCase)
    {
        "um", "uh", "erm", "er", "ah", "hmm", "mm", "like", "basically", "actually", "so", "right",
    };

    public const string NoSpeechMessage = "Transcribing needs speech recognition: install it once at the top of the Audio tab (free, runs on this PC).";

    public AiPanelViewModel(EditorViewModel editor)
    {
        _editor = editor;
        _backendUrl = editor.Services.Settings.AiBackendUrl;
        // Fire-and-forget so construction does not wait on the network.
        _ = CheckBackend();
    }

    private AiBackendClient Client => _editor.Services.Ai;

    // ---- Plumbing --------------------------------------------------------

    private async Task RunAsync(string what, Func<CancellationToken, Task> work)
    {
        // A second job started while one runs is ignored without a message.
        if (IsWorking) return;
        _cts = new CancellationTokenSource();
        IsWorking = true;
        WorkingText = what;
        Message = "";
        MessageIsError = false;
        try
        {
            await work(_cts.Token);
        }
        catch (FFmpegNotFoundException ex)
        {
            Error(ex.Message);
        }
        catch (OperationCanceledException)
        {
            Info("Cancelled.");
        }
        catch (Exception ex)
        {
            Error(ex.Message);
        }
        finally
        {
            IsWorking = false;
            WorkingText = "";
            // Cancel and Dispose see null afterwards, so they do nothing once a job has finished.
            _cts.Dispose();
            _cts = null;
        }
    }

    private void Info(string text) { Message = text; MessageIsError = false; }
    private void Error(string text) { Message = text; MessageIsError = true; }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void DismissMessage() => Message = "";

    // ---- Targeting -------------------------------------------------------

    /// <summary>The clip AI works on: the selected clip with sound, else one at the playhead, else any clip.</summary>
    private (Clip Clip, MediaAsset Media)? TargetClip()
    {
        var p = _editor.Project;
        // Candidates in order: selected clips, clips under the playhead, then all clips by start
        // time. The first whose media has audio and an existing file wins.
        foreach (var clip in _editor.Selection.Select(p.FindClip).Where(c => c != null).Select(c => c!.Value.Item2)
                     .Concat(p.AllClips().Select(x => x.Item2).Where(c => c.Contains(_editor.Playhead)))
                     .Concat(p.AllClips().Select(x => x.Item2).OrderBy(c => c.Start)))
        {
            var media = p.FindMedia(clip.MediaId);
            if (media != null && media.HasAudio && File.Exists(media.Path))
                return (clip, media);
        }
        return null;
    }

    private (Clip Clip, MediaAsset Media)? RequireTarget()
    {
        var t = TargetClip();
        if (t == null) Error("Select a video or audio clip with sound first.");
        return t;
    }

    // ---- Backend health --------------------------------------------------

    [RelayCommand]
    private async Task CheckBackend()
    {
        // The URL box is the single source of truth: read it at check time and persist it,
        // so a value the user pasted is used immediately rather than a pushed-back stale one.
        if (BackendUrl.Trim().TrimEnd('/') != _editor.Services.Settings.AiBackendUrl.TrimEnd('/'))
            _editor.Services.SetAiBackendUrl(BackendUrl);
        BackendStatus = "Checking…";
        var health = await Client.HealthAsync();
        BackendOnline = health != null;
        // Let the other models know (the speech resolution checks the backend).
        _editor.Services.BackendOnline = BackendOnline;
        // The backend's voices are listed only while it is online. Voice is null while the editor is still being built.
        _editor.Voice?.RefreshVoices();
        RefreshSpeech();
        BackendStatus = health == null
            ? "Transcribing, Match and filler-word removal need speech recognition. It is free, runs on this PC and uploads nothing."
            : health.Services.Count > 0
                ? "Online · " + string.Join(", ", health.Services)
                : "Online";
    }

    // ---- Shared media analysis --------------------------------------------

    /// <summary>
    /// One transcription at a time, cached in memory and on disk: a second transcript of the same
    /// media means the model never reruns, and an unchanged cache is reused after the app restarts.
    /// </summary>
    private readonly SemaphoreSlim _transcribeGate = new(1, 1);

    private readonly Dictionary<Guid, (DateTime Time, long Size)> _transcriptStamps = new();

    /// <summary>A media item's timestamp and size: cache validity without hashing the file.</summary>
    private static (DateTime Time, long Size) Stamp(string path)
    {
        var info = new FileInfo(path);
        // A missing file gives (default, 0), so it no longer matches a stamp taken while the file
        // existed.
        return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (default, 0);
    }

    private string TranscriptCache(Guid mediaId) =>
        Path.Combine(_editor.Store.GeneratedDir(_editor.Project.Id), "transcripts", mediaId.ToString("N") + ".json");

    /// <summary>
    /// The memory entry wins unless the file's current stamp differs from the one stored with it; a
    /// missing media item, missing file or missing stamp keeps the entry as it is.
    /// </summary>
    private async Task<Transcript?> TranscriptCoreAsync(
        Guid mediaId, bool transcribe, CancellationToken ct, IProgress<double>? progress)
    {
        var media = _editor.Project.FindMedia(mediaId);
        if (_transcripts.TryGetValue(mediaId, out var memory))
        {
            // The file could have been swapped since the entry was made: an entry whose stamp
            // no longer matches the file is dropped and re-read or redone.
            if (media == null || !File.Exists(media.Path)
                || !_transcriptStamps.TryGetValue(mediaId, out var was)
                || was == Stamp(media.Path))
                return memory;
            _transcripts.Remove(mediaId);
        }
        var cache = TranscriptCache(mediaId);
        // Only a JSON parse failure falls through to a fresh transcription; file read errors and
        // cancellation propagate to the caller.
        try
        {
            // The disk cache counts only if it was written at or after the media file's last
            // write; the stamp is taken now so later swaps of the file are caught by the memory
            // check.
            if (File.Exists(cache) && media != null
                && File.GetLastWriteTimeUtc(cache) >= File.GetLastWriteTimeUtc(media.Path))
            {
                _transcriptStamps[mediaId] = Stamp(media.Path);
                return _transcripts[mediaId] = JsonSerializer.Deserialize<Transcript>(
                    await File.ReadAllTextAsync(cache, ct));
            }
        }
        catch (JsonException) { /* a corrupted cache is simply redone */ }
        if (!transcribe || media == null || !File.Exists(media.Path)) return null;

        // Neither engine is known to be ready, so the backend is checked once more before giving
        // up.
        if (!BackendOnline && !WhisperLocal.Ready) await CheckBackend();
        // Stamp what was transcribed, from the file as it is now.
        var stamp = Stamp(media.Path);
        // The backend is tried first; a backend failure switches to the local model only when it
        // is installed, and otherwise the exception propagates. Setting BackendOnline to false
        // also refreshes SpeechReady and SpeechStatus.
        Transcript? result = null;
        if (BackendOnline)
        {
            try { result = await Client.TranscribeAsync(media.Path, null, ct); }
            // Docker's CPU speech dies on some songs; the bundled local model just works.
            catch (AiBackendException) when (WhisperLocal.Ready) { BackendOnline = false; }
        }
        if (result == null)
        {
            // Null here makes LoadTranscriptAsync report NoSpeechMessage.
            if (!WhisperLocal.Ready) return null;
            var report = progress ?? new Progress<double>(_ => { });
            result = await Task.Run(() => WhisperLocal.TranscribeAsync(media.Path, report, null, ct), ct);
        }
        // Memory, stamp and disk cache are written together so all three describe the same
        // transcription.
        _transcripts[mediaId] = result;
        _transcriptStamps[mediaId] = stamp;
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        await File.WriteAllTextAsync(cache, JsonSerializer.Serialize(result), ct);
        return result;
    }

    /// <summary>Serialised and cached: see <see cref="TranscriptCoreAsync"/>.</summary>
    public async Task<Transcript?> TranscriptForAsync(
        Guid mediaId, bool transcribe, CancellationToken ct, IProgress<double>? progress = null)
    {
        // WaitAsync sits outside the try so a wait cancelled before the gate is taken never
        // releases a slot it does not hold.
        await _transcribeGate.WaitAsync(ct);
        try { return await TranscriptCoreAsync(mediaId, transcribe, ct, progress); }
        finally { _transcribeGate.Release(); }
    }

    /// <summary>A medium's transcript as words in source time.</summary>
    public async Task<IReadOnlyList<TimedWord>?> SourceWordsAsync(Guid mediaId, bool transcribe, CancellationToken ct)
    {
        var transcript = await TranscriptForAsync(mediaId, transcribe, ct);
        return transcript?.AllWords.Select(w => new TimedWord(w.Start, w.End, w.Word.Trim())).ToList();
    }

    private async Task LoadTranscriptAsync(Clip clip, MediaAsset media, CancellationToken ct)
    {
        var transcript = await TranscriptForAsync(
                media.Id, true, ct,
                new Progress<double>(v => WorkingText = $"Transcribing {media.Name} on this PC… {v:P0}"))
            ?? throw new InvalidOperationException(NoSpeechMessage);
        _transcript = transcript;
        _transcriptMediaId = media.Id;
        Words.Clear();

        // Keep only the words that are inside this clip's range of the source.
        foreach (var w in transcript.AllWords)
        {
            // A word is kept if it overlaps the clip's source range at all. With InPoint 10 and
            // SourceDuration 5, a word from 9.8 to 10.2 is kept and one starting at 15.0 is
            // dropped.
            if (w.End <= clip.InPoint || w.Start >= clip.InPoint + clip.SourceDuration) continue;
            // Punctuation and case are stripped before the lookup, so "Um," matches "um". Only the
            // fixed Fillers set marks IsFiller; the FillerWords text is what the backend detection
            // uses.
            var bare = w.Word.Trim().Trim(',', '.', '!', '?', ';', ':').ToLowerInvariant();
            Words.Add(new WordViewModel { Word = w, IsFiller = Fillers.Contains(bare) });
        }

        HasTranscript = Words.Count > 0;
        TranscriptTitle = $"{media.Name} · {Words.Count} words · {transcript.Language}";
    }

    /// <summary>
    /// Every transcribed word expressed on the *timeline*, gathered from every clip that is the
    /// transcribed piece, including the pieces created by removals — otherwise selecting a word
    /// would cut the spot you are not looking at.
    /// </summary>
    public List<TimedWord> TimelineWords()
    {
        if (_transcript == null || _transcriptMediaId is not Guid mid) return new List<TimedWord>();
        var pieces = _editor.Project.AllClips().Select(x => x.Item2)
            .Where(c => c.MediaId == mid).ToList();
        var result = new List<TimedWord>();
        // A word is added once for every piece that shows it, so a source range repeated on the
        // timeline yields several entries.
        foreach (var w in _transcript.AllWords)
            foreach (var clip in pieces)
                if (TimelineOps.SourceToTimeline(clip, w.Start, w.End) is var (s, e))
                    result.Add(new TimedWord(s, e, w.Word.Trim()));
        return result.OrderBy(w => w.Start).ToList();
    }

    /// <summary>The clip that is the transcribed piece (for applying word edits to).</summary>
    private Clip? TranscribedPiece()
    {
        if (_transcriptMediaId is not Guid mid) return null;
        // The first matching clip in AllClips order is the one edited.
        return _editor.Project.AllClips().Select(x => x.Item2).FirstOrDefault(c => c.MediaId == mid);
    }

    // ---- Actions ---------------------------------------------------------

    [RelayCommand]
    private async Task Transcribe()
    {
        await RunAsync("Transcribing…", async ct =>
        {
            if (RequireTarget() is not var (clip, media)) return;
            await LoadTranscriptAsync(clip, media, ct);
            Info(Words.Count > 0
                ? "Click words to select them, then cut them from the video."
                : "No speech found in this clip.");
        });
    }

    /// <summary>Transcribe a specific clip (for whole-project analysis); returns a summary line.</summary>
    public async Task<string> TranscribeClipAsync(Guid clipId, CancellationToken ct)
    {
        var p = _editor.Project;
        if (p.FindClip(clipId) is not (_, var clip)
            || p.FindMedia(clip.MediaId) is not { } media || !media.HasAudio || !File.Exists(media.Path))
            throw new InvalidOperationException("That clip has no sound to transcribe.");
        await LoadTranscriptAsync(clip, media, ct);
        return $"{Words.Count} words transcribed ({_transcript?.Language})";
    }

    [RelayCommand]
    private void SelectFillers()
    {
        foreach (var w in Words) w.IsSelected = w.IsFiller;
    }

    [RelayCommand]
    private void ClearWordSelection()
    {
        foreach (var w in Words) w.IsSelected = false;
    }

    [RelayCommand]
    private void CutSelectedWords()
    {
        // Ranges are taken in source time before the cut, while the selection still exists.
        var ranges = Words.Where(w => w.IsSelected).Select(w => (w.Word.Start, w.Word.End)).ToList();
        if (ranges.Count == 0) { Error("Select some words first."); return;}
        var removed = CutSourceRanges(ranges, "Cut words");
        foreach (var w in Words.Where(w => w.IsSelected).ToList()) Words.Remove(w);
        Info($"Removed {ranges.Count} word(s) — {removed:0.0}s cut.");
    }

    /// <summary>Cut source-time ranges of the transcribed piece wherever they land on the timeline.</summary>
    private double CutSourceRanges(IEnumerable<(double Start, double End)> sourceRanges, string label, double pad = 0.02)
    {
        // Without the transcribed piece on the timeline, fall back to the targeted clip.
        if (TranscribedPiece() is not { } clip) return CutRangesOnTarget(sourceRanges, label, pad);
        return CutOnClip(clip, sourceRanges, label, pad);
    }

    /// <summary>Cut source-time ranges on the clip AI currently targets.</summary>
    private double CutRangesOnTarget(IEnumerable<(double Start, double End)> sourceRanges, string label, double pad)
    {
        if (RequireTarget() is not { Clip: { } clip }) return 0;
        return CutOnClip(clip, sourceRanges, label, pad);
    }

    /// <summary>
    /// Remove source-time ranges from every timeline piece of the clip's media, as one undoable edit;
    /// returns the seconds removed.
    /// </summary>
    private double CutOnClip(Clip clip, IEnumerable<(double Start, double End)> sourceRanges,
                                    string label, double pad)
    {
        var p = _editor.Project;
        // A clip with no MediaId is cut on its own; otherwise every piece of the same media is
        // cut.
        var pieces = clip.MediaId is Guid mid
            ? p.AllClips().Select(x => x.Item2).Where(c => c.MediaId == mid).ToList()
            : new List<Clip> { clip };
        var ranges = new List<(double Start, double End)>();
        foreach (var (s, e) in sourceRanges.ToList())
            foreach (var part in pieces)
                if (TimelineOps.SourceToTimeline(part, s - pad, e + pad) is var (from, to)
                    && (to - from >= 0.05 || to - from >= (e - s + 2 * pad) * 0.5))
                    ranges.Add((from, to));
        double removed = 0;
        if (ranges.Count > 0)
            _editor.Edit(label, proj => removed = TimelineOps.RemoveRanges(proj, ranges));
        return removed;
    }

    // ---- Captions --------------------------------------------------------

    [RelayCommand]
    private void AddCaptions()
    {
        if (_transcript == null || TranscribedPiece() is not { } clip) { Error("Transcribe a clip first."); return;}
        var count = 0;
        _editor.Edit("Add captions", p =>
        {
            var track = TimelineOps.AddTrack(p, TrackKind.Text);
            track.Name = "Captions";
            // Every timeline piece of the transcribed media, including the pieces left by word
            // cuts, shows its part of a line; a part that was cut away maps to no piece.
            var pieces = p.AllClips().Select(x => x.Item2).Where(c => c.MediaId == clip.MediaId).ToList();
            foreach (var segment in _transcript.Segments)
            {
                foreach (var (text, s, e) in Chunk(segment))
                {
                    foreach (var host in pieces)
                    {
                        if (TimelineOps.SourceToTimeline(host, s, e) is not var (ts, te)) continue;
                        track.Clips.Add(new Clip
                        {
                            Name = "Caption",
                            Text = text,
                            Start = ts,
                            Duration = Math.Max(te - ts, 0.3),
                            FontSize = Math.Round(p.Height / 20.0),
                            Bold = true,
                            Y = p.Height * 0.36,
                            Background = "#B0000000",
                        });
                        count++;
                    }
                }
            }
            // Sorting first lets each caption be trimmed to end where the next starts: one at 2.0
            // lasting 1.5 with the next at 3.0 becomes 1.0 s long, never less than 0.1.
            track.SortClips();
            // No overlapping captions.
            for (var i = 1; i < track.Clips.Count; i++)
                if (track.Clips[i].Start < track.Clips[i - 1].End)
                    track.Clips[i - 1].Duration = Math.Max(0.1, track.Clips[i].Start - track.Clips[i - 1].Start);
        });
        Info($"Added {count} captions on a new Captions track.");
    }

    /// <summary>Caption lines from a transcript segment: a phrase of a few words, shown at once.</summary>
    private static IEnumerable<(string Text, double Start, double End)> Chunk(TranscriptSegment seg)
    {
        // A segment without word timings becomes one caption for the whole segment, or none if its
        // text is blank.
        if (seg.Words.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(seg.Text)) yield return (seg.Text, seg.Start, seg.End);
            yield break;
        }
        // Six words per caption line: a 14-word segment gives lines of 6, 6 and 2.
        const int n = 6;
        for (var i = 0; i < seg.Words.Count; i += n)
        {
            var group = seg.Words.Skip(i).Take(n).ToList();
            yield return (string.Join(' ', group.Select(w => w.Word)), group[0].Start, group[^1].End);
        }
    }

    // ---- Fillers & silence ------------------------------------------------

    [RelayCommand]
    private async Task RemoveFillers()
    {
        await RunAsync("Finding filler words…", async ct =>
        {
            if (RequireTarget() is not var (clip, media)) return;
            var hits = await Client.DetectFillersAsync(media.Path, FillerWords, 0.6, ct);
            if (hits.Count == 0) { Info("No filler words found."); return;}
            // Fillers are cut on the targeted clip's media, not on the transcribed piece.
            var removed = CutOnClip(clip, hits.Select(h => (h.Start, h.End)), "Remove filler words", pad: 0.03);
            Info($"Removed {hits.Count} filler word(s) — {removed:0.0}s cut.");
        });
    }

    [RelayCommand]
    private async Task RemoveSilences()
    {
        await RunAsync("Finding silences…", async ct =>
        {
            if (RequireTarget() is not var (clip, media)) return;
            // When the media's duration is unknown, the clip's source end is scanned instead.
            var duration = media.Duration > 0 ? media.Duration : clip.InPoint + clip.SourceDuration;
            var silences = await Analysis.DetectSilencesAsync(
                media.Path, 0, duration, SilenceThresholdDb, SilenceMinDuration, ct);
            // Keep a little of each silence so speech isn't clipped.
            var ranges = silences.Select(s => (s.Item1 + 0.12, s.Item2 - 0.12))
                .Where(r => r.Item2 > r.Item1).ToList();
            if (ranges.Count == 0) { Info("No long silences found."); return;}
            // No pad here, since the ranges have already been shrunk.
            var removed = CutOnClip(clip, ranges, "Remove silences", pad: 0);
            Info($"Removed {ranges.Count} silence(s) — {removed:0.0}s cut.");
        });
    }

    /// <summary>The transcript segments, mapped to the timeline, for the subtitle rail.</summary>
    public List<TimedLine> TimelineTranscript()
    {
        if (_transcript == null || _transcriptMediaId is not Guid mid) return new List<TimedLine>();
        var pieces = _editor.Project.AllClips().Select(x => x.Item2).Where(c => c.MediaId == mid).ToList();
        var result = new List<TimedLine>();
        // Lines are split by the same Chunk as the captions, so the rail matches what AddCaptions
        // would add.
        foreach (var seg in _transcript.Segments)
            foreach (var (text, s, e) in Chunk(seg))
                foreach (var clip in pieces)
                    if (TimelineOps.SourceToTimeline(clip, s, e) is var (ts, te))
                        result.Add(new TimedLine(ts, te, text.Trim()));
        return result.OrderBy(l => l.Start).ToList();
    }

    /// <summary>
    /// Only cancels; the running job's finally disposes the token source.
    /// </summary>
    public void Dispose() => _cts?.Cancel();
}
