namespace VideoCut.Core.Media;

/// <summary>Container/codec choice for the export. Mp4 is the default.</summary>
public enum ExportFormat { Mp4, MovHapax }

/// <summary>A fully-resolved export target. Width/Height is the render target (the preset scales to
/// its resolution), not the project's coordinate space.</summary>
public sealed record ExportOptions(string OutputPath, int Width, int Height,
    ExportQuality Quality = ExportQuality.Standard)
{
    public ExportFormat Format { get; init; } = ExportFormat.Mp4;
    public bool NormalizeLoudness { get; init; }
    /// <summary>
    /// Defaults to 40 when the caller doesn't set it.
    /// </summary>
    public int MaxClipsPerPass { get; init; } = 40;
}
