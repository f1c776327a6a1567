/*
 * Lays out and draws multi-line text clips with Skia, either onto a live canvas or into
 * canvas-sized transparent PNG files. `Draw` centres each line horizontally and centres the block
 * vertically on the canvas centre plus the clip offset. `Bounds` repeats the same metrics so its
 * box lines up with the drawn pill. `DrawAt` and `DrawTrackAt` wrap `Draw` with the per-time state
 * from `Effects` (alpha, offset, zoom, wipe), and the two PNG methods rasterise to a file.
 */
using SkiaSharp;
using VideoCut.Core.Model;

namespace VideoCut.Core.Rendering;

/// <summary>Renders a text clip two ways: (1) straight into the preview canvas via Skia, and
/// (2) to a transparent PNG that the ffmpeg export path overlays — so text looks identical in
/// both.</summary>
public static class TextRenderer
{
    /// <summary>
    /// Tried in this order after the requested family.
    /// </summary>
    static readonly string[] FallbackFamilies = ["Inter", "Segoe UI", "Arial", "Helvetica", "DejaVu Sans", "Liberation Sans"];

    public static SKTypeface ResolveTypeface(string family, bool bold)
    {
        var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        // The requested family goes first, and blank names are skipped.
        foreach (var candidate in new[] { family }.Concat(FallbackFamilies).Where(f => !string.IsNullOrWhiteSpace(f)))
        {
            var tf = SKTypeface.FromFamilyName(candidate, style);
            // A typeface is accepted only if its reported family matches the candidate; any other
            // result is disposed and the next name is tried.
            if (tf is not null && string.Equals(tf.FamilyName, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return tf;
            }
            tf?.Dispose();
        }
        // Last resort when no listed family resolves by name.
        return SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
    }

    public static float Measure(SKFont font, string text)
    {
        // A temporary paint carrying the font's typeface and size supplies the advance-width
        // measurement.
        using var p = new SKPaint { Typeface = font.Typeface, TextSize = font.Size, IsAntialias = true };
        return p.MeasureText(text);
    }

    /// <summary>Draws the text clip centered on the project canvas + (x,y) offset, with an optional
    /// background pill.</summary>
    public static void Draw(SKCanvas canvas, Project p, Clip clip, float opacity = 1f, float dx = 0f, float dy = 0f)
    {
        if (string.IsNullOrEmpty(clip.Text))
        {
            return;
        }
        using var typeface = ResolveTypeface(clip.FontFamily, clip.Bold);
        using var font = new SKFont(typeface, (float)(clip.FontSize * clip.Scale)) { Edging = SKFontEdging.Antialias, Subpixel = true };
        using var paint = new SKPaint { IsAntialias = true, Color = Layout.ParseColor(clip.Color, SKColors.White) };
        // Combines clip opacity with the caller's opacity, then multiplies into the colour's own
        // alpha. With clip opacity 0.5, caller 1 and an opaque colour: 127.5 truncates to 127, and
        // paint alpha becomes 255·127/255 = 127.
        byte alpha = (byte)Math.Clamp(clip.Opacity * opacity * 255, 0, 255);
        paint.Color = paint.Color.WithAlpha((byte)(paint.Color.Alpha * alpha / 255));

        // Dropping '\r' makes CRLF and LF text split into the same lines.
        var lines = clip.Text.Replace("\r", "").Split('\n');
        var fm = font.Metrics;
        // Line spacing is 10% larger than the font's natural ascent + descent + leading.
        float lineHeight = (fm.Descent - fm.Ascent + fm.Leading) * 1.10f;
        var widths = lines.Select(l => Measure(font, l)).ToArray();
        float maxW = widths.DefaultIfEmpty(0).Max();
        float totalH = lineHeight * lines.Length;

        float cx = p.Width / 2f + (float)clip.X + dx;
        // Starts the block half its height above the centre point so it sits vertically centred.
        float top = p.Height / 2f + (float)clip.Y + dy - totalH / 2f;

        var bg = Layout.ParseColor(clip.Background, SKColors.Transparent);
        // A visible background draws a rounded pill; otherwise a drop shadow is drawn.
        if (bg.Alpha > 0)
        {
            // Padding is 35% of the scaled font size: a full pad on each side horizontally, half a
            // pad above and below, with a corner radius of pad/2.
            float pad = (float)(clip.FontSize * clip.Scale * 0.35);
            using var bgPaint = new SKPaint { IsAntialias = true, Color = bg.WithAlpha((byte)(bg.Alpha * alpha / 255)) };
            var rect = SKRect.Create(cx - maxW / 2 - pad, top - pad / 2, maxW + pad * 2, totalH + pad);
            canvas.DrawRoundRect(rect, pad / 2, pad / 2, bgPaint);
        }
        else
        {
            // The shadow is a blurred black copy drawn 2 px lower, at alpha 140 scaled by the text
            // alpha.
            using var shadow = new SKPaint { IsAntialias = true, Color = SKColors.Black.WithAlpha((byte)(140 * alpha / 255)), ImageFilter = SKImageFilter.CreateBlur(4, 4) };
            DrawLines(canvas, lines, widths, font, shadow, cx, top + 2, lineHeight, fm);
        }
        DrawLines(canvas, lines, widths, font, paint, cx, top, lineHeight, fm);
    }

    static void DrawLines(SKCanvas canvas, string[] lines, float[] widths, SKFont font, SKPaint paint, float cx, float top, float lineHeight, SKFontMetrics m)
    {
        for (int i = 0; i < lines.Length; i++)
        {
            // Ascent is negative, so subtracting it moves from the line top to the baseline; half
            // the extra line spacing is added to centre the glyphs in each line.
            float baseline = top + lineHeight * i - m.Ascent + (lineHeight - (m.Descent - m.Ascent)) / 2;
            canvas.DrawText(lines[i], cx - widths[i] / 2, baseline, font, paint);
        }
    }

    /// <summary>The text block's bounds on the canvas — what the preview resize handles sit on.</summary>
    public static SKRect Bounds(Project p, Clip clip)
    {
        using var typeface = ResolveTypeface(clip.FontFamily, clip.Bold);
        using var font = new SKFont(typeface, (float)(clip.FontSize * clip.Scale));
        // Empty text is measured as a single space so the box still has one line's height.
        var lines = (string.IsNullOrEmpty(clip.Text) ? " " : clip.Text).Replace("\r", "").Split('\n');
        var fm = font.Metrics;
        float lineHeight = (fm.Descent - fm.Ascent + fm.Leading) * 1.10f;
        float maxW = lines.Select(l => Measure(font, l)).DefaultIfEmpty(0).Max();
        float totalH = lineHeight * lines.Length;
        float pad = (float)(clip.FontSize * clip.Scale * 0.35);
        // Same rectangle as the background pill in `Draw`, without the `dx`/`dy` offset.
        return SKRect.Create(p.Width / 2f + (float)clip.X - maxW / 2 - pad, p.Height / 2f + (float)clip.Y - totalH / 2 - pad / 2, maxW + pad * 2, totalH + pad);
    }

    /// <summary>Draws one text clip at the playhead, applying the shared keyframe state.</summary>
    public static void DrawAt(SKCanvas canvas, Project p, Track track, Clip clip, double t)
    {
        var state = Effects.State(p, track, clip, t);
        // Tint lowers the effective alpha; a clip that is almost fully transparent is skipped.
        double alpha = state.Alpha * (1 - state.Tint);
        if (alpha <= 0.001)
        {
            return;
        }
        canvas.Save();
        // Bounds are computed only when a wipe or zoom needs them, then shifted by the state
        // offset to match where `Draw` will place the text.
        if (state.Wiped || Math.Abs(state.Zoom - 1) > 0.0001)
        {
            var bounds = Bounds(p, clip);
            bounds.Offset((float)state.Dx, (float)state.Dy);
            if (state.Wiped)
            {
                // The Vis values are fractions of the block's width and height, so 0–1 on every
                // side shows all of it.
                canvas.ClipRect(new SKRect(
                    bounds.Left + bounds.Width * (float)state.VisLeft,
                    bounds.Top + bounds.Height * (float)state.VisTop,
                    bounds.Left + bounds.Width * (float)state.VisRight,
                    bounds.Top + bounds.Height * (float)state.VisBottom), SKClipOperation.Intersect);
            }
            // Zoom is applied around the block's centre.
            canvas.Scale((float)state.Zoom, (float)state.Zoom, bounds.MidX, bounds.MidY);
        }
        Draw(canvas, p, clip, (float)alpha, (float)state.Dx, (float)state.Dy);
        // Pairs with `Save`, so the clip rectangle and scale do not affect later drawing.
        canvas.Restore();
    }

    public static void DrawTrackAt(SKCanvas canvas, Project p, Track track, double t)
    {
        // Clips are drawn in start order, so a later clip paints over an earlier one.
        foreach (var clip in track.Clips.OrderBy(c => c.Start))
        {
            if (!Effects.VisibleAt(track, clip, t) || string.IsNullOrEmpty(clip.Text))
            {
                continue;
            }
            DrawAt(canvas, p, track, clip, t);
        }
    }

    /// <summary>Transparent canvas-sized PNG of one text track at time t.</summary>
    public static void RenderTrackPng(Project p, Track track, double t, string path)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(p.Width, p.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        // The canvas is scoped so it is released before the bitmap is encoded.
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            DrawTrackAt(canvas, p, track, t);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        // `File.Create` overwrites any existing file at `path`.
        using var stream = File.Create(path);
        data.SaveTo(stream);
    }

    /// <summary>Transparent canvas-sized PNG of one text clip, for ffmpeg's overlay filter.</summary>
    public static void RenderPng(Project p, Clip clip, string path)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(p.Width, p.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            // Drawn with no keyframe state: full opacity and no offset.
            Draw(canvas, p, clip);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Create(path);
        data.SaveTo(stream);
    }
}
