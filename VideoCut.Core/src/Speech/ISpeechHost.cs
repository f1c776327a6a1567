using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoCut.Core.Ai;
using VideoCut.Core.Model;

namespace VideoCut.Core.Speech;

/// <summary>
/// What the speech tools need from the app: the project, undoable edits, transcripts,
/// voices, translation and media import.
/// </summary>
public interface ISpeechHost
{
    Project Project { get; }

    void Edit(string label, Action<Project> mutate);

    IReadOnlyList<TimedLine> TranscriptLines();

    Task<IReadOnlyList<TimedWord>> SourceWordsAsync(Guid mediaId, bool transcribe, CancellationToken ct);

    Task<string> SpeakAsync(string text, string voiceId, double speed, CancellationToken ct);

    Task<MediaAsset> ImportAsync(string path, CancellationToken ct);

    Task<List<string>> TranslateAsync(IReadOnlyList<string> lines, string language, CancellationToken ct);

    VoiceInfo VoiceFor(string language);

    IReadOnlyList<VoiceInfo> ReadyVoices { get; }

    /// <summary>
    /// The group hooks default to no-ops, so hosts without undo grouping need not implement them.
    /// </summary>
    public void BeginGroup(string label)
    {
    }

    public void EndGroup()
    {
    }

    /// <summary>A free path for a generated file; by default in the temp folder.</summary>
    public string NewFilePath(string fileName) => UniquePath(Path.GetTempPath(), fileName);

    /// <summary>
    /// <paramref name="fileName"/> in <paramref name="dir"/> with invalid characters replaced,
    /// numbered " (2)", " (3)"… until no file of that name exists.
    /// </summary>
    public static string UniquePath(string dir, string fileName)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        // Invalid characters, including directory separators, become '_', so the result always
        // stays inside dir.
        fileName = string.Concat(fileName.Select(ch => bad.Contains(ch) ? '_' : ch));
        Directory.CreateDirectory(dir);
        // Only the last extension is split off: "a.b.wav" gives "a.b" and ".wav".
        string name = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        string path = Path.Combine(dir, fileName);
        int n = 2;
        // If "take.wav" exists, try "take (2).wav", then "take (3).wav". Nothing is created or
        // reserved, so the name is only free as of this check.
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{name} ({n}){extension}");
            n++;
        }
        return path;
    }
}
