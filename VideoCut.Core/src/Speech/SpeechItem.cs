using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Editing;

namespace VideoCut.Core.Speech;

/// <summary>One spoken line, placed at <c>Target</c> seconds on the timeline.</summary>
/// <param name="Media">The narration clip — a TTS render, or anything else with speech in it.</param>
/// <param name="InPoint">Where to start reading inside that clip, in source seconds.</param>
/// <param name="Length">How much of the clip to use, in source seconds.</param>
/// <param name="Target">Turn-on time on the timeline, in seconds.</param>
/// <param name="Text">What the line says.</param>
public sealed record SpeechItem(MediaAsset Media, double InPoint, double Length, double Target, string Text);
