/*
 * Holds fixed frame-size presets as name, width and height tuples.
 */
namespace VideoCut.Core.Model;

/// <summary>Common aspect-ratio presets: (display name, width, height) tuples.</summary>
public static class AspectPresets {
    /// <summary>
    /// Each name spells out its W×H, so change both together.
    /// </summary>
    public static readonly (string Name, int W, int H)[] All = {
        ("16:9 Landscape (1920×1080)", 1920, 1080),
        ("9:16 Vertical (1080×1920)", 1080, 1920),
        ("1:1 Square (1080×1080)", 1080, 1080),
        ("4:5 Portrait (1080×1350)", 1080, 1350),
        ("4:3 Classic (1440×1080)", 1440, 1080),
    };
}
