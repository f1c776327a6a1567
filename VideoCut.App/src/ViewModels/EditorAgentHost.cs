/*
 * Adapts the editor view model to the agent and speech host interfaces. Reads pass straight
 * through to the editor, edits go through its labelled Edit, and generation, transcription,
 * translation and speech calls are forwarded to the editor's Ai, Studio and Services objects. A
 * flag records whether this host opened the current undo gesture, so EndGroup closes only a
 * gesture that BeginGroup started. Export asks Confirm before writing, and the chat panel may
 * replace that delegate. The file also holds a Media bin row view model and a marker row record.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using VideoCut.App.Services;
using VideoCut.Core.Ai;
using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Speech;
using VideoCut.Core.Storage;

namespace VideoCut.App.ViewModels;

/// <summary>
/// The bridge from the (GUI-agnostic) agent loop to the editor: state, guarded edits,
/// generation/speech/translation services, and confirmation dialogs.
/// </summary>
public sealed class EditorAgentHost : IAgentHost, ISpeechHost
{
    private readonly EditorViewModel _editor;
    /// <summary>
    /// True only between a BeginGroup that actually started a gesture and the matching EndGroup, so
    /// the host never ends a gesture that other code opened.
    /// </summary>
    private bool _ownsGroup;

    /// <summary>Asks the user to allow a sensitive action; can be replaced by the chat panel.</summary>
    public Func<string, string, Task<bool>> Confirm { get; set; } = (t, m) => Dialogs.ConfirmAsync(t, m, "Allow", false);

    public EditorAgentHost(EditorViewModel editor) => _editor = editor;

    public Project Project => _editor.Project;

    public double Playhead => _editor.Playhead;

    /// <summary>
    /// Copied into a new list on each read, so callers get the selection as it was at call time.
    /// </summary>
    public IReadOnlyCollection<Guid> Selection => _editor.Selection.ToList();

    public void Edit(string label, Action<Project> mutate) => _editor.Edit(label, mutate, null);

    public IReadOnlyList<TimedLine> TranscriptLines() => _editor.TranscriptLines();

    public IReadOnlyList<TimedWord> TranscriptWords()
    {
        var words = _editor.Ai.TimelineWords();
        if (words.Count > 0)
            return words;
        // Without timeline words, each line's span is shared evenly among its tokens: a line from
        // 2.0 to 3.5 holding "hello big world" gives step 0.5 and words at 2.0–2.5, 2.5–3.0 and
        // 3.0–3.5.
        return _editor.TranscriptLines().SelectMany(l =>
        {
            var tokens = l.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Math.Max keeps the divisor at least 1, and a line with no tokens adds no words.
            var step = (l.End - l.Start) / Math.Max(1, tokens.Length);
            return tokens.Select((w, i) => new TimedWord(l.Start + i * step, l.Start + (i + 1) * step, w));
        }).ToList();
    }

    public bool SpeechAvailable => _editor.Ai.SpeechReady;
    public bool CanGenerateVideo => _editor.Studio.CanGenerateVideo;
    public bool CanGenerateImages => _editor.Studio.CanGenerateImages;

    public Task<string> TranscribeAsync(Guid clipId, CancellationToken ct) => _editor.Ai.TranscribeClipAsync(clipId, ct);

    public Task<bool> ConfirmAsync(string title, string message) => Confirm(title, message);

    public Task<Clip?> GenerateVideoAsync(string prompt, int seconds, double start, string trackName,
        bool fromFrame, bool audio, CancellationToken ct)
        => _editor.Studio.GenerateVideoForAgentAsync(prompt, seconds, start, trackName, fromFrame, audio, ct);

    public Task<Clip?> GenerateImageAsync(string prompt, double start, double duration, string trackName, CancellationToken ct)
        => _editor.Studio.GenerateImageForAgentAsync(prompt, start, duration, trackName, ct);

    public Task<IReadOnlyList<TimedWord>> SourceWordsAsync(Guid mediaId, bool transcribe, CancellationToken ct)
        => _editor.Ai.SourceWordsAsync(mediaId, transcribe, ct);

    public async Task<string> SpeakAsync(string text, string voiceId, double speed, CancellationToken ct)
    {
        var file = Path.Combine(_editor.Store.GeneratedDir(_editor.Project.Id),
            $"speech-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}"[..48] + ".wav");
        // The awaited synthesis has finished writing before the path is returned.
        await Task.Run(() => _editor.Services.Tts.SynthesizeAsync(text, voiceId, speed, file, ct), ct);
        return file;
    }

    public void BeginGroup(string label)
    {
        // When a gesture is already open, the agent's edits join it without taking ownership.
        if (_editor.InGesture)
            return;
        _editor.BeginGesture(label);
        _ownsGroup = true;
    }

    public void EndGroup()
    {
        if (!_ownsGroup)
            return;
        _ownsGroup = false;
        _editor.EndGesture();
    }

    public string NewFilePath(string fileName) => ISpeechHost.UniquePath(_editor.Store.GeneratedDir(_editor.Project.Id), fileName);

    /// <summary>
    /// An import that yields no asset is turned into an exception naming the file.
    /// </summary>
    public async Task<MediaAsset> ImportAsync(string path, CancellationToken ct)
        => (await _editor.ImportFilesAsync([path])).FirstOrDefault()
           ?? throw new InvalidOperationException($"Couldn't import {Path.GetFileName(path)}.");

    public async Task<List<string>> TranslateAsync(IReadOnlyList<string> lines, string language, CancellationToken ct)
    {
        // The key is checked before an AiStudio is built with the shared client and the studio's
        // chat model.
        if (!_editor.Services.HasQuataRelKey)
            throw new InvalidOperationException("Translation uses the AI chat model: add your quatarel.cloud key at the top of the AI tab.");
        var ai = new AiStudio(_editor.Services.QuataRel, _editor.Studio.ChatModel);
        return await ai.TranslateAsync(lines, language, ct);
    }

    public VoiceInfo VoiceFor(string language) => _editor.Services.Tts.VoiceFor(language);

    public IReadOnlyList<VoiceInfo> ReadyVoices => _editor.Services.Tts.ReadyVoices;

    public async Task<string> ExportAsync(string fileName, int shortSide, CancellationToken ct)
    {
        // Directory order: last export folder, then the Videos folder, then the user profile if
        // that comes back empty.
        var dir = _editor.Services.Settings.LastExportDir
                  ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (string.IsNullOrEmpty(dir))
            dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Any extension is dropped and ".mp4" is forced, so "clip.mov" becomes "clip.mp4"; a blank
        // name falls back to the project name.
        var stem = string.IsNullOrWhiteSpace(fileName) ? _editor.Project.Name : Path.GetFileNameWithoutExtension(fileName);
        // Each character listed by GetInvalidFileNameChars becomes an underscore.
        stem = new string(stem.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        var path = Path.Combine(dir, stem + ".mp4");
        // Declining throws, so nothing is created or written; the overwrite note is shown only
        // when the target exists.
        if (!await Confirm("Export", "The AI agent wants to export the video to:\n" + path +
                                     "\n\n" + (File.Exists(path) ? "This replaces the existing file." : "")))
            throw new AgentToolException("The user declined the export.");
        // Export works from the DeepClone result rather than the live project object.
        var snapshot = ProjectSerializer.DeepClone(_editor.Project);
        var (ew, eh) = Exporter.SizeFor(snapshot, shortSide);
        Directory.CreateDirectory(dir);
        await Task.Run(() => Exporter.ExportAsync(snapshot,
            new ExportOptions(path, ew, eh, ExportQuality.High), null, ct), ct);
        return path;
    }
}

/// <summary>One row of the Media bin.</summary>
public partial class MediaItemViewModel : ObservableObject
{
    public required MediaAsset Asset { get; init; }
    public string Name => Asset.Name;
    public string Info => Format.Kind(Asset);
    /// <summary>
    /// Checks the file system on every read rather than caching the result.
    /// </summary>
    public bool IsMissing => !File.Exists(Asset.Path);

    /// <summary>
    /// Setting the thumbnail also raises a change for HasThumbnail.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private Avalonia.Media.Imaging.Bitmap? _thumbnail;
    public bool HasThumbnail => Thumbnail is not null;
}

/// <summary>A labelled marker shown as a row in the Library's marker panel.</summary>
public sealed record MarkerItem(Guid Id, double Time, string Label, string TimeText);
