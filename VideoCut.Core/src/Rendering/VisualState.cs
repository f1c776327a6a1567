using SkiaSharp;

namespace VideoCut.Core.Rendering;

/// <summary>
/// The fully-resolved visual changes a clip contributes at one instant: opacity, where its content lands
/// inside its rectangle, and how large it is drawn. Produced by the renderer's animation evaluator and
/// consumed by the exporter, so the rule "what does this property do" has exactly one answer and the
/// preview and the export cannot disagree about it. Analogous to <see cref="AudioState"/> on the audio
/// path.
///
/// <para>All offsets are fractions of the clip's rectangle and zoom is relative to it, so a canvas only
/// needs to know what the stock does when it draws - and where to anchor, which is the one thing it
/// cannot work out from a fraction.</para>
///
/// <para>Alpha is meant to be multiplied with the clip's other opacity sources (a standalone effect's
/// region, say) rather than replacing them.</para>
/// </summary>
/// <param name="Zoom">Size multiplier; 1 = the clip's own rectangle.</param>
/// <param name="VisLeft">
/// Left edge of the visible part of the stock, as a fraction of its width; 0 = whole. This changes
/// how much of the stock is shown, where <paramref name="Zoom"/> changes how big the picture is.
/// An image cannot be cut in the pipeline, so stocks that show only part of themselves are tracked
/// here and drawn through a clip and a cover.
/// </param>
public readonly record struct VisualState(
    double Alpha,
    double Dx,
    double Dy,
    double Zoom = 1.0,
    double VisLeft = 0,
    double VisTop = 0,
    double VisRight = 1,
    double VisBottom = 1,
    SKColor TintColor = default,
    double Tint = 0)
{
    /// <summary>True when the stock is showing something other than all of itself.</summary>
    public bool Wiped => VisLeft > 0 || VisTop > 0 || VisRight < 1 || VisBottom < 1;
}
