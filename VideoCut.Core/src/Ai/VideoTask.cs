/*
 * Snapshot of a video task's status, result URL, error and cost, plus optional seed, last frame,
 * draft flag and length.
 */
namespace VideoCut.Core.Ai;

public sealed record VideoTask(
    string Id,
    string Status,
    string? Url,
    string? ErrorCode,
    string? ErrorMessage,
    double? CostUsd)
{
    public long? Seed { get; init; }
    public string? LastFrameUrl { get; init; }
    public bool IsDraft { get; init; }
    public int? Seconds { get; init; }
    /// <summary>
    /// Matching is exact and case-sensitive, so any other status string counts as not done.
    /// </summary>
    public bool Done => Status is "completed" or "failed";
}
