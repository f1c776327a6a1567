using System.Text.Json;

namespace VideoCut.Core.Ai;

/// <summary>One word inside a transcript with timing.</summary>
public sealed record TranscriptWord(string Word, double Start, double End, double Probability);

/// <summary>
/// Equality compares Words by reference, so segments holding separate but identical lists are
/// unequal.
/// </summary>
public sealed record TranscriptSegment(
    int Id,
    string Text,
    double Start,
    double End,
    string Speaker,
    List<TranscriptWord> Words);

/// <summary>
/// AllWords is deferred, so each enumeration re-reads the current Segments and their Words.
/// </summary>
public sealed record Transcript(
    string Text,
    string Language,
    double Duration,
    List<TranscriptSegment> Segments)
{
    /// <summary>Flattened list of every word across all segments.</summary>
    public IEnumerable<TranscriptWord> AllWords => Segments.SelectMany(s => s.Words);
}

public sealed record FillerHit(string Word, double Start, double End, double Confidence);

/// <summary>
/// Duration is stored rather than derived from Start and End, so creators must keep all three
/// consistent.
/// </summary>
public sealed record SilenceRange(double Start, double End, double Duration);

/// <summary>One edit action parsed from an AI command (e.g. ``cut_silence``, ``zoom_in``).</summary>
public sealed record AiAction(string Type, string Target, Dictionary<string, JsonElement> Params);

public sealed record AiCommandResult(
    List<AiAction> Actions,
    string Explanation,
    double Confidence);

/// <summary>Raised when the configured LLM backend cannot be reached or returns invalid output.</summary>
public sealed class AiBackendException : Exception
{
    public AiBackendException(string message, Exception? inner = null) : base(message, inner) { }
}
