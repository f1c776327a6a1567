namespace VideoCut.Core.Ai;

/// <summary>
/// CostUsd is null when no cost estimate is available.
/// </summary>
public sealed record GeneratedImage(byte[] Bytes, string Extension, double? CostUsd);
