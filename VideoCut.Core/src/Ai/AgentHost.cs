using VideoCut.Core.Model;
using VideoCut.Core.Speech;

namespace VideoCut.Core.Ai;

/// <summary>
/// The UI/app areas the autonomous agent may act on. Extends <see cref="ISpeechHost"/>
/// because agent captions reuse the shared detection pass.
/// </summary>
public interface IAgentHost : ISpeechHost
{
    double Playhead { get; }
    /// <summary>
    /// Clip ids are Guids, the same key TranscribeAsync takes.
    /// </summary>
    IReadOnlyCollection<Guid> Selection { get; }
    IReadOnlyList<TimedWord> TranscriptWords();   // live transcript, doc-time word spans

    bool SpeechAvailable { get; }
    bool CanGenerateVideo { get; }
    bool CanGenerateImages { get; }

    Task<string> TranscribeAsync(Guid clipId, CancellationToken ct);
    /// <summary>
    /// Transcribe, generate and export take a CancellationToken, but ConfirmAsync takes none, so a
    /// pending prompt cannot be cancelled through this interface.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message);  // Step-tier confirmation
    /// <summary>The generated clip, or null when the user declined the cost.</summary>
    Task<Clip?> GenerateVideoAsync(string prompt, int seconds, double start, string trackName, bool fromFrame, bool audio, CancellationToken ct);
    Task<Clip?> GenerateImageAsync(string prompt, double start, double duration, string trackName, CancellationToken ct);
    Task<string> ExportAsync(string fileName, int shortSide, CancellationToken ct);
}

/// <summary>How a tool's gating behaves:
/// Read — silent; Edit — runs immediately;
/// Slow — runs (local inference); Costly — interactive confirmation.</summary>
public enum AgentToolKind { Read, Edit, Slow, Costly }
