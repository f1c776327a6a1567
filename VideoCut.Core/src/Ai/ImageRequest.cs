/*
 * Init-only request settings: model and prompt must be set, and the rest default, such as a 16:9
 * ratio and one PNG.
 */
namespace VideoCut.Core.Ai;

public sealed record ImageRequest
{
    public required string Model { get; init; }
    public required string Prompt { get; init; }
    public string? Size { get; init; }
    public string AspectRatio { get; init; } = "16:9";
    public string Format { get; init; } = "png";
    public int Count { get; init; } = 1;
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<string> InputImages { get; init; } = Array.Empty<string>();
}
