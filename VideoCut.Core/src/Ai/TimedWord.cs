namespace VideoCut.Core.Ai;

/// <summary>
/// One word on the video timeline, in seconds: its <see cref="Start"/> and <see cref="End"/>
/// instants and the <see cref="Text"/> spoken there.
/// </summary>
public sealed record TimedWord(double Start, double End, string Text);
