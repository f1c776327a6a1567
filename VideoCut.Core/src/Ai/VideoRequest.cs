namespace VideoCut.Core.Ai;

/// <summary>
/// Reference lists default to empty arrays. Record equality compares them by reference, so two
/// requests holding separate lists with the same items are unequal.
/// </summary>
public sealed record VideoRequest
{
    public required string Model { get; init; }
    public required string Prompt { get; init; }
    public int Seconds { get; init; } = 5;
    public string Resolution { get; init; } = "720p";
    public string Ratio { get; init; } = "16:9";
    public string? Image { get; init; }
    public string? LastFrame { get; init; }
    public bool Audio { get; init; } = true;
    public bool CameraFixed { get; init; }
    /// <summary>
    /// Let the model choose the length from the prompt (Seedance "auto"); Seconds is ignored when on.
    /// </summary>
    public bool AutoLength { get; init; }
    public long? Seed { get; init; }
    public bool HighBitrate { get; init; }
    public bool ReturnLastFrame { get; init; }
    public IReadOnlyList<string> ReferenceImages { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ReferenceVideos { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ReferenceAudios { get; init; } = Array.Empty<string>();
    /// <summary>
    /// "" or "auto" (Seedance v2: generation, or editing when reference videos are given), "edit", or "extend".
    /// </summary>
    public string? TaskType { get; init; }
    public bool Draft { get; init; }
    public string? DraftId { get; init; }
}
