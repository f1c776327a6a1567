/*
 * Immutable records holding AI suggestions: clip ranges, b-roll inserts, narrated scenes, and a
 * copilot reply paired with its command plan.
 */
namespace VideoCut.Core.Ai;

public sealed record ClipIdea(double Start, double End, string Title, string Reason);
public sealed record BrollIdea(double Start, double Duration, string Prompt, string Why);
public sealed record Scene(string Narration, string Visual, int Seconds);
public sealed record CopilotReply(string Reply, AiCommandResult Plan);
