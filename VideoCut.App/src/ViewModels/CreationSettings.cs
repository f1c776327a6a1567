namespace VideoCut.App.ViewModels;

/// <summary>
/// The option rows of the Create panel as they were when a clip went out, in the user's own units:
/// the length in seconds (or auto), resolution by name ("720p"), aspect ratio ("16:9" or "auto").
/// A plain value kept with a <see cref="CreationItem"/>.
/// </summary>
public sealed record CreationSettings
{
    public string Prompt { get; init; } = "";
    public string Model { get; init; } = "";

    /// <summary>Length as the user set it: seconds — or <see cref="AutoLength"/> for "let the model decide".</summary>
    public int Seconds { get; init; }
    public bool AutoLength { get; init; }

    /// <summary>"720p" / "480p" for video.</summary>
    public string Resolution { get; init; } = "";

    /// <summary>"16:9" / "1:1" — or "auto" to let the model choose it.</summary>
    public string Ratio { get; init; } = "";

    /// <summary>
    /// Defaults to on, so settings built without naming Audio ask for a clip with sound.
    /// </summary>
    public bool Audio { get; init; } = true;     // video
    public bool CameraFixed { get; init; }       // video
    /// <summary>
    /// Null when no seed was set, which keeps "no seed" apart from a seed of 0.
    /// </summary>
    public long? Seed { get; init; }             // video
    public bool HighBitrate { get; init; }       // video

    public string ImageSize { get; init; } = ""; // image
    public string ImageFormat { get; init; } = ""; // image
    /// <summary>
    /// Starts at 1, so an unset count still means one image.
    /// </summary>
    public int Count { get; init; } = 1;         // image — how many were requested
}
