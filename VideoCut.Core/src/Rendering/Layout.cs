using SkiaSharp;
using VideoCut.Core.Model;

namespace VideoCut.Core.Rendering;

/// <summary>Letterbox box math shared by the live preview and the export. Mirrors ffmpeg's
/// `scale=W:H:force_original_aspect_ratio=decrease` + centered overlay, so vertical sources
/// behave identically in both paths.</summary>
public static class Layout
{
    /// <returns>size of the source fitted (aspect-preserving) into the frame, times scale</returns>
    public static (double W, double H) FittedSize(int frameW, int frameH, int srcW, int srcH, double scale)
    {
        // A non-positive source size marks a colour source, which fills the frame times scale.
        if (srcW <= 0 || srcH <= 0)
        {
            return (frameW * scale, frameH * scale);  // color sources fill the frame
        }
        // Example: 1080×1920 into 1920×1080 gives fit 0.5625, so the result is 607.5×1080.
        double fit = Math.Min((double)frameW / srcW, (double)frameH / srcH);
        return (srcW * fit * scale, srcH * fit * scale);
    }

    /// <returns>the destination rect of a clip on the project canvas (center + offset)</returns>
    public static SKRect ClipRect(Project p, Clip clip, int srcW, int srcH)
    {
        var (w, h) = FittedSize(p.Width, p.Height, srcW, srcH, clip.Scale);
        float left = (float)((p.Width - w) / 2 + clip.X);
        float top = (float)((p.Height - h) / 2 + clip.Y);
        return SKRect.Create(left, top, (float)w, (float)h);
    }

    /// <summary>Even-rounded fitted size — what the export path hands to ffmpeg scale filters.</summary>
    public static (int W, int H) EvenFittedSize(int frameW, int frameH, int srcW, int srcH, double scale)
    {
        var (w, h) = FittedSize(frameW, frameH, srcW, srcH, scale);
        // Chroma-subsampled output needs even sizes, so 607.5 becomes 608, with a floor of 2.
        // Math.Round sends ties to even, so 5 becomes 4.
        static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);
        return (Even(w), Even(h));
    }

    /// <summary>
    /// Null, blank or unparsable text yields the fallback.
    /// </summary>
    public static SKColor ParseColor(string hex, SKColor fallback) =>
        string.IsNullOrWhiteSpace(hex) || !SKColor.TryParse(hex.Trim(), out var c) ? fallback : c;
}
