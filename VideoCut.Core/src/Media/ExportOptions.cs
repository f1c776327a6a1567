namespace VideoCut.Core.Media;

/// <summary>A fully-resolved export target. Width/Height is the render target (the preset scales to
/// its resolution), not the project's coordinate space.</summary>
public sealed record ExportOptions(string OutputPath, int Width, int Height,
    ExportQuality Quality = ExportQuality.Standard)
{
    public ExportFormat Format { get; init; } = ExportFormat.Video;
    public bool NormalizeLoudness { get; init; }
    /// <summary>
    /// Defaults to 40 when the caller doesn't set it.
    /// </summary>
    public int MaxClipsPerPass { get; init; } = 40;
}
