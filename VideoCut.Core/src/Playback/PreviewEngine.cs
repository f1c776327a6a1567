/*
 * Composites the project's visual tracks into a BGRA bitmap sized by FrameDecoder.FitSize within
 * 1280×720. Two paths feed video frames into the same Compose step. RenderStillAsync decodes one
 * frame per visible video clip in parallel for scrubbing and caches up to 48 recent frames.
 * RenderPlaying keeps one streaming decoder per clip and reads frames in time order during
 * playback. Compose draws the visible clips bottom-up with their effect state, wipe, zoom,
 * grading, blur, flips and tint, and handles text clips and still images separately. SetProject
 * swaps the snapshot under a lock, and each render reads it once.
 */
using System.Collections.Concurrent;
using SkiaSharp;
using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;

namespace VideoCut.Core.Playback;

/// <summary>
/// Renders preview frames as BGRA bitmaps. The caller converts them to a platform image so this
/// class stays UI-agnostic.
/// </summary>
public sealed class PreviewEngine : IDisposable
{
    private const int MaxPreviewW = 1280;
    private const int MaxPreviewH = 720;

    private Project _project = new();
    public int Width { get; private set; } = MaxPreviewW;
    public int Height { get; private set; } = MaxPreviewH;
    /// <summary>
    /// Maps project pixels to preview pixels, e.g. a 1920-wide project previewed at 1280 gives
    /// about 0.667.
    /// </summary>
    public double Scale => (double)Width / _project.Width;

    private readonly Dictionary<Guid, VideoStream> _streams = [];
    /// <summary>
    /// Keyed by file path; a failed load is stored as null, so that file is not decoded again.
    /// </summary>
    private readonly ConcurrentDictionary<string, SKBitmap?> _images = new();
    /// <summary>
    /// Keyed by clip id and project frame number; _stillOrder records insertion order so the oldest
    /// entries are evicted first.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid Clip, long Frame), VideoFrame> _stills = new();
    private readonly ConcurrentQueue<(Guid Clip, long Frame)> _stillOrder = new();
    private readonly object _lock = new();

    public void SetProject(Project snapshot)
    {
        lock (_lock)
        {
            // Compared against the old snapshot before it is replaced.
            bool sizeChanged = snapshot.Width != _project.Width || snapshot.Height != _project.Height;
            _project = snapshot;
            (Width, Height) = FrameDecoder.FitSize(snapshot.Width, snapshot.Height, MaxPreviewW, MaxPreviewH);
            // Cached still frames were decoded at the previous aspect, so drop them when the project
            // canvas changes.
            if (sizeChanged) ClearStills();
        }
    }

    public Project Project { get { lock (_lock) return _project; } }

    private (int W, int H) DecodeSize(MediaAsset m)
    {
        // Downscale at decode, but never below 2x2.
        var (tw, th) = Layout.FittedSize(Width, Height, m.Width, m.Height, 1.0);
        return FrameDecoder.FitSize(m.Width, m.Height,
            Math.Max(2, (int)tw), Math.Max(2, (int)th));
    }

    /// <summary>Renders the composite at <paramref name="time"/> using fast single-frame decodes (scrubbing).</summary>
    public async Task<SKBitmap> RenderStillAsync(double time, CancellationToken ct = default)
    {
        Project p;
        // The snapshot is read once, so a concurrent SetProject cannot mix two projects within one
        // render.
        lock (_lock) p = _project;

        var frames = new Dictionary<Guid, VideoFrame?>();
        var decodes = new List<Task>();
        foreach (var (track, clip) in RenderGraphBuilder.VisualClipsBottomUp(p))
        {
            if (!Effects.VisibleAt(track, clip, time)) continue;
            var m = p.FindMedia(clip.MediaId);
            // Only video is decoded here; images load in Compose, and a missing file falls through
            // to the placeholder there.
            if (m == null || m.Kind != MediaKind.Video || !File.Exists(m.Path)) continue;
            double src = SourceTime(clip, m, time);
            // The epsilon absorbs rounding, e.g. 2.0 s at 30 fps gives 59.9999999, which floors to
            // 60, not 59.
            long frameNo = (long)Math.Floor(src * p.Fps + 1e-6);
            // frames is locked because the decode tasks below write to it concurrently.
            if (_stills.TryGetValue((clip.Id, frameNo), out var cached)) { lock (frames) frames[clip.Id] = cached; continue; }
            var (tw, th) = DecodeSize(m);
            var clipId = clip.Id;
            // Cancellation propagates through WhenAll; any other decode failure stores null, which
            // Compose draws as no frame.
            decodes.Add(Task.Run(async () =>
            {
                try
                {
                    // Decoding at the frame's start time, frameNo / Fps, makes a fresh decode and
                    // a cache hit show the same image.
                    var f = await FrameDecoder.DecodeFrameAsync(m.Path, frameNo / p.Fps, tw, th, ct);
                    lock (frames) frames[clipId] = f;
                    if (f != null) RememberStill(clipId, frameNo, f);
                }
                catch (OperationCanceledException) { throw; }
                catch { lock (frames) frames[clipId] = null; }
            }, ct));
        }
        await Task.WhenAll(decodes);
        // A cancelled render throws here even if every decode has already completed.
        ct.ThrowIfCancellationRequested();
        return Compose(p, time, id => frames.GetValueOrDefault(id));
    }

    /// <summary>
    /// Clamps to 40 ms before the media ends, e.g. 10.3 s on a 10 s file becomes 9.96 s; a zero
    /// duration passes src unchanged.
    /// </summary>
    private static double SourceTime(Clip clip, MediaAsset m, double time)
    {
        double src = clip.SourceTimeAt(time);
        return m.Duration > 0 ? Math.Min(src, Math.Max(0, m.Duration - 0.04)) : src;
    }

    /// <summary>
    /// The cache holds 48 entries and evicts in insertion order, regardless of how often an entry
    /// is read.
    /// </summary>
    private void RememberStill(Guid clip, long frame, VideoFrame f)
    {
        _stills[(clip, frame)] = f;
        _stillOrder.Enqueue((clip, frame));
        while (_stillOrder.Count > 48 && _stillOrder.TryDequeue(out var old)) _stills.TryRemove(old, out _);
    }

    private void ClearStills() { _stills.Clear(); while (_stillOrder.TryDequeue(out _)) { } }

    /// <summary>Renders the composite at <paramref name="time"/> from per-clip streaming decoders.</summary>
    public SKBitmap RenderPlaying(double time)
    {
        Project p;
        lock (_lock) p = _project;

        var wanted = new HashSet<Guid>();
        var frames = new Dictionary<Guid, VideoFrame?>();
        foreach (var (track, clip) in RenderGraphBuilder.VisualClipsBottomUp(p))
        {
            // A clip counts from 0.75 s before its start until its visible end, so its decoder
            // opens early.
            if (!(clip.Start - 0.75 <= time && time < Effects.VisibleEnd(track, clip))) continue;
            var m = p.FindMedia(clip.MediaId);
            if (m == null || m.Kind != MediaKind.Video || !File.Exists(m.Path)) continue;
            wanted.Add(clip.Id);

            // Before the clip starts, the time is clamped to clip.Start so the stream opens at the
            // clip's first source frame.
            double src = SourceTime(clip, m, Math.Max(time, clip.Start));

            // Reopen the decoder when the clip has no stream yet or its source or rate changed.
            double fps = p.Fps * clip.Speed;    // decode at the sped-up source rate so speed change actually plays fast/slow
            if (!_streams.TryGetValue(clip.Id, out var prev) || prev.Path != m.Path
                || Math.Abs(prev.Fps - fps) > 1e-6)
            {
                prev?.Dispose();
                var (tw, th) = DecodeSize(m);
                prev = new VideoStream(m.Path, src, fps, tw, th);
                _streams[clip.Id] = prev;
            }

            // Streams open up to 0.75 s before a clip starts so the decoder is warm; frames are
            // only taken while the clip is visible.
            bool visible = Effects.VisibleAt(track, clip, time);
            var f = visible ? prev!.FrameAt(src, 40) : null;
            // Restart the decoder on a backward seek (f.Time is past src), also after its stream
            // ended, or when a running stream is too far behind (more than a second) — cheaper
            // than decoding through the gap.
            if (f != null && (src - f.Time > 1.0 * clip.Speed && !prev!.Ended || f.Time - src > 0.5 * clip.Speed))
            {
                // At speed 2, a frame more than 2 s behind or 1 s ahead triggers a restart; the
                // stale frame is still shown this tick.
                prev.Dispose();
                var (tw, th) = DecodeSize(m);
                _streams[clip.Id] = new VideoStream(m.Path, src, fps, tw, th);
            }
            frames[clip.Id] = f;
        }
        // Streams for clips that left the window are disposed; ToList copies the keys because the
        // dictionary is modified in the loop.
        foreach (var id in _streams.Keys.Where(id => !wanted.Contains(id)).ToList())
        {
            _streams[id].Dispose();
            _streams.Remove(id);
        }

        return Compose(p, time, id => frames.GetValueOrDefault(id));
    }

    public void StopStreams()
    {
        foreach (var s in _streams.Values) s.Dispose();
        _streams.Clear();
    }

    private SKBitmap Compose(Project p, double time, Func<Guid, VideoFrame?> frameFor)
    {
        // The caller owns and must dispose the returned bitmap.
        var bmp = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(Layout.ParseColor(p.BackgroundColor, SKColors.Black));
        // All later drawing uses project coordinates, scaled down to the preview size.
        canvas.Scale((float)Width / p.Width, (float)Height / p.Height);

        // Drawing bottom-up lets clips on higher tracks paint over lower ones.
        foreach (var (track, clip) in RenderGraphBuilder.VisualClipsBottomUp(p))
        {
            if (!Effects.VisibleAt(track, clip, time)) continue;
            if (!clip.MediaId.HasValue)
            {
                TextRenderer.DrawAt(canvas, p, track, clip, time);      // clips without media are text
                continue;
            }
            var m = p.FindMedia(clip.MediaId);
            if (m == null) continue;

            var st = Effects.State(p, track, clip, time);
            if (st.Alpha <= 0.001) continue;
            var rect = Layout.ClipRect(p, clip, m.Width, m.Height);
            // The effect state's offset moves the layout rect.
            rect.Offset((float)st.Dx, (float)st.Dy);

            SKBitmap? owned = null;
            SKBitmap? src;
            if (m.Kind == MediaKind.Image)
                src = LoadImage(m.Path);
            else
            {
                var f = frameFor(clip.Id);
                // owned marks a bitmap created here so it is disposed after drawing; cached image
                // bitmaps are never disposed here.
                src = f == null ? null : (owned = f.ToBitmap());
            }
            if (src != null)
            {
                canvas.Save();
                // Wipe edges are fractions of the rect, e.g. VisLeft 0.25 on a 400-wide rect at x
                // = 100 clips from x = 200.
                if (st.Wiped)
                    canvas.ClipRect(new SKRect(rect.Left + rect.Width * (float)st.VisLeft, rect.Top + rect.Height * (float)st.VisTop,
                                               rect.Left + rect.Width * (float)st.VisRight, rect.Top + rect.Height * (float)st.VisBottom));
                // Zoom enlarges inside the clip rect; overflow is cropped.
                var draw = rect;
                if (Math.Abs(st.Zoom - 1) > 1e-4)
                {
                    canvas.ClipRect(rect);
                    float zw = rect.Width * (float)st.Zoom, zh = rect.Height * (float)st.Zoom;
                    // Zoom 1.5 on a 200×100 rect draws 300×150 around the same centre, cropped by
                    // the clip above.
                    draw = SKRect.Create(rect.MidX - zw / 2, rect.MidY - zh / 2, zw, zh);
                }
                DrawMedia(canvas, src, draw, clip, st.Alpha, st.Tint, st.TintColor);
                canvas.Restore();
                owned?.Dispose();
            }
            else if (!File.Exists(m.Path))
            {
                DrawMissing(canvas, rect, m.Name);
            }
        }
        return bmp;
    }

    private static void DrawMedia(SKCanvas canvas, SKBitmap source, SKRect rect, Clip clip,
        double alpha, double tint = 0, SKColor tintColor = default)
    {
        // Opacity goes through the paint colour's alpha, e.g. alpha 0.5 rounds 127.5 to 128.
        using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.Medium,
            Color = SKColors.White.WithAlpha((byte)Math.Clamp(Math.Round(alpha * 255), 0, 255)),
            ColorFilter = ColorGrade.SkiaFilter(clip) };

        // The colour filter and any blurred copy are freed in the finally block, even if drawing
        // throws.
        SKBitmap? blurred = null;
        try
        {
            if (clip.Blur > 0.05)
            {
                // Sigma is converted to source pixels, e.g. blur 4 on a 640-wide source drawn 320
                // wide gives sigma 8.
                float sigma = (float)(clip.Blur * source.Width / Math.Max(1f, rect.Width));
                blurred = new SKBitmap(source.Info);
                using var c = new SKCanvas(blurred);
                using var bp = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp) };
                c.DrawBitmap(source, 0, 0, bp);
                source = blurred;
            }
            canvas.Save();
            if (clip.FlipH || clip.FlipV)
                canvas.Scale(clip.FlipH ? -1 : 1, clip.FlipV ? -1 : 1, rect.MidX, rect.MidY);

            if (tint > 0.001)
            {
                // Tint-to-color blend: a flat color at `tint` strength is laid over the image,
                // limited to the image's own alpha inside an isolated layer.
                using var layerPaint = new SKPaint { Color = SKColors.White.WithAlpha(paint.Color.Alpha) };
                // The layer applies the clip's opacity once to the image and tint together.
                canvas.SaveLayer(layerPaint);
                using var bp = new SKPaint { FilterQuality = SKFilterQuality.Medium, IsAntialias = true,
                    ColorFilter = paint.ColorFilter };
                canvas.DrawBitmap(source, rect, bp);
                using var overlay = new SKPaint
                {
                    Color = tintColor.WithAlpha((byte)Math.Clamp(Math.Round(tint * 255), 0, 255)),
                    BlendMode = SKBlendMode.SrcATop
                };
                // SrcATop paints the tint only where the image already has alpha.
                canvas.DrawRect(rect, overlay);
                canvas.Restore();
            }
            else canvas.DrawBitmap(source, rect, paint);
            canvas.Restore();
        }
        finally { paint.ColorFilter?.Dispose(); blurred?.Dispose(); }
    }

    private static void DrawMissing(SKCanvas canvas, SKRect rect, string name)
    {
        using var bg = new SKPaint { Color = new SKColor(60, 20, 20) };
        canvas.DrawRect(rect, bg);
        // The text height is one eighteenth of the rect height, centred horizontally.
        using var font = new SKFont(SKTypeface.Default, rect.Height / 18);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        string msg = "Missing media: " + name;
        canvas.DrawText(msg, rect.MidX - TextRenderer.Measure(font, msg) / 2, rect.MidY, font, paint);
    }

    private SKBitmap? LoadImage(string path)
    {
        // Loaded images stay cached for the engine's lifetime and are freed in Dispose.
        return _images.GetOrAdd(path, p => LoadImageCore(p));
    }

    private static SKBitmap? LoadImageCore(string path)
    {
        try
        {
            var bmp = SKBitmap.Decode(path);
            if (bmp != null) return bmp;

            // When Skia cannot decode the file, fall back to an FFmpeg single-frame decode.
            var media = MediaProbe.ProbeAsync(path).GetAwaiter().GetResult();
            var frame = FrameDecoder.DecodeFrameAsync(path, 0,
                Math.Max(2, media.Width), Math.Max(2, media.Height)).GetAwaiter().GetResult();
            return frame?.ToBitmap();
        }
        catch { return null; }
    }

    public void Dispose()
    {
        // Releases the streaming decoders, cached images and cached still frames.
        StopStreams();
        foreach (var b in _images.Values) b?.Dispose();
        _images.Clear();
        ClearStills();
    }
}
