using System;
using System.Collections.Generic;
using VideoCut.Core.Editing;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;

namespace VideoCut.Core.Speech;

/// <summary>
/// What to dub the selected source words into.
/// </summary>
/// <param name="Voice">Voice id, or null for the language's default voice.</param>
/// <param name="Original">What the source's own voice does.</param>
/// <param name="Captions">Whether to add captions with the dubbed lines.</param>
/// <param name="MaxSpeedUp">How far a voiced line may be sped up to fit its window.</param>
public sealed record DubOptions(
    string Language,
    string? Voice = null,
    OriginalAudio Original = OriginalAudio.Duck,
    bool Captions = true,
    double MaxSpeedUp = 1.35,
    IReadOnlyCollection<Guid>? SourceClipIds = null);

/// <summary>
/// What the dub did and what to say about it.
/// </summary>
public sealed record DubReport(int Lines, SyncReport Placement, string Voice, string Source)
{
    /// <summary>
    /// Placement.Summary is followed by a period here. With 3 lines, voice V and source S, the text
    /// starts "Dubbed 3 line(s) with V (from S); ".
    /// </summary>
    public string Summary =>
        $"Dubbed {Lines} line(s) with {Voice} (from {Source}); {Placement.Summary}.";
}
