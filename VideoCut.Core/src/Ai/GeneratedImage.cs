namespace VideoCut.Core.Ai;

/// <summary>
/// CostUsd is null when no cost estimate is available.
/// </summary>
public sealed record GeneratedImage(byte[] Bytes, string Extension, double? CostUsd)
{
    /// <summary>The MIME type that goes with <see cref="Extension"/>, for data URLs.</summary>
    public string Mime => Extension == ".jpg" ? "image/jpeg" : "image/png";
}
