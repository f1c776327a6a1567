using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;

namespace VideoCut.Core.Media;

/// <summary>
/// Timeline → single FFmpeg filtergraph.
///
/// Two stages:
/// <list type="number">
///   <item><description>visuals, per clip: trim → speed → freeze tail → scale/flip → colour grade → blur → zoom → wipe → fades → opacity → overlay</description></item>
///   <item><description>audio, per clip: asetpts → atempo → atrim → volume → adelay, then amix</description></item>
/// </list>
/// </summary>
public static class RenderGraphBuilder
{
    static string I(double v) => FFmpeg.Inv(v);

    /// <summary>
    /// Visual tracks in composite order: tracks are walked in reverse, so the first track of the
    /// project ends up on top of the stack.
    /// </summary>
    public static IEnumerable<(Track track, Clip clip)> VisualClipsBottomUp(Project p)
    {
        foreach (var t in p.Tracks.AsEnumerable().Reverse().Where(t => t.IsVisual && !t.Hidden))
            foreach (var c in t.Clips.OrderBy(c => c.Start))
                yield return (t, c);
    }

    /// <summary>Timeline clips that contribute audio, in track order.</summary>
    public static IEnumerable<(Track Track, Clip Clip, MediaAsset? Asset)> AudibleClips(Project p)
    {
        // Only Muted is checked here, so hidden visual tracks still contribute audio; text tracks
        // never do.
        foreach (var t in p.Tracks.Where(t => !t.Muted && t.Kind != TrackKind.Text))
            foreach (var c in t.Clips)
            {
                if (c.Muted || c.Volume <= 0) continue;
                var a = p.FindMedia(c.MediaId);
                // Assets missing, silent or without a file are dropped here, so media is never
                // null further down.
                if (a is { HasAudio: true } && File.Exists(a.Path))
                    yield return (t, c, a);
            }
    }

    /// <summary>
    /// Build the full export graph for a time range.
    /// </summary>
    public static RenderGraph BuildExport(Project p, string tempDir, int outWidth, int outHeight,
        double? duration = null, bool includeAudio = true)
    {
        var g = new RenderGraph();
        // At least one frame long: at 30 fps that is about 0.0333 s.
        double d = Math.Max(duration ?? p.Duration, 1.0 / p.Fps);
        var bg = Layout.ParseColor(p.BackgroundColor, SkiaSharp.SKColors.Black);
        // Alpha of the background colour is dropped; the base canvas is always opaque.
        string bgHex = $"0x{bg.Red:X2}{bg.Green:X2}{bg.Blue:X2}";

        g.Chain($"color=c={bgHex}:s={p.Width}x{p.Height}:r={I(p.Fps)}:d={I(d)},format=yuva420p[base]");
        string cur = "base";
        int n = 0;
        var videoInputs = new Dictionary<Guid, int>();

        foreach (var track in p.Tracks.AsEnumerable().Reverse().Where(t => t.IsVisual && !t.Hidden))
        {
            if (track.Kind == TrackKind.Text)
            {
                string? png = AddTextTrack(g, p, track, tempDir, n);
                if (png is null) continue;
                // Text layers share the counter with clips, so every o label stays unique.
                string o = $"o{n++}";
                g.Chain($"[{cur}][{png}]overlay=x=0:y=0:eof_action=pass[{o}]");
                cur = o;
                continue;
            }

            foreach (var c in track.Clips.OrderBy(c => c.Start))
            {
                var media = p.FindMedia(c.MediaId);
                if (media is null || !media.IsVisual || !File.Exists(media.Path)) continue;

                string v = $"v{n}";
                string o = $"o{n}";

                // How long this clip keeps painting after its media ends.
                double trailExt = Effects.TailExtension(track, c);
                string source = VideoSource(g, p, c, media, videoInputs, trailExt);
                double need = c.Duration + trailExt;

                var (w, h) = Layout.EvenFittedSize(p.Width, p.Height, media.Width, media.Height, c.Scale);
                var clipRect = Layout.ClipRect(p, c, media.Width, media.Height);
                double opacity = Math.Clamp(c.Opacity, 0, 1);

                var f = new StringBuilder(source);
                // 1. trim/speed — stretch BEFORE anything else so every filter sees timeline time.
                //    The input seek puts the in point at 0, so a source frame off that grid keeps its
                //    offset, and fps repeats the first frame back to 0.
                f.Append(Math.Abs(c.Speed - 1) < 1e-6 || media.Kind == MediaKind.Image
                    ? "setpts=PTS"
                    : "setpts=PTS/" + I(c.Speed));
                f.Append($",fps={I(p.Fps)}:start_time=0");
                // 1.5 freeze-frame: timeline time past the media end repeats the last frame.
                if (trailExt > 0)
                    f.Append($",tpad=stop_mode=clone:stop_duration={I(need)}" +
                             $",trim=duration={I(need)}");
                // 2. aspect-fit into its transformed rect
                f.Append($",scale={w}:{h}:flags=bicubic");
                if (c.FlipH) f.Append(",hflip");
                if (c.FlipV) f.Append(",vflip");

                // 3. pre-effects
                f.Append(",format=rgba").Append(ColorGrade.FfmpegFilters(c));
                if (c.Blur > 0.05) f.Append($",gblur=sigma={I(c.Blur)},format=rgba");
                f.Append(Effects.FfmpegZoom(c, w, h));

                // 3.5 reveal wipe: a separately built mask is merged into the alpha with alphamerge.
                if (Effects.FfmpegWipeMask(c, w, h, p.Fps, need, $"m{n}") is { } wipe)
                {
                    f.Append(FormattableString.Invariant($"[{v}pre]"));
                    g.Chain(f.ToString());
                    g.Chain(wipe);
                    f.Clear()
                     .Append(FormattableString.Invariant(
                         $"[{v}pre][m{n}]alphamerge"));
                }

                // 4. clip transitions.
                var incoming = Effects.IncomingTransition(track, c);

                // 4a. DIP fades. Split the alpha off as a grayscale video stream, fade the colour
                //     part and lay the alpha down again with alphamerge.
                string fadeOut = Effects.FfmpegDipFades(c, incoming);
                if (fadeOut.Length > 0)
                {
                    f.Append(FormattableString.Invariant($",split[{v}c][{v}a]"));
                    g.Chain(f.ToString());
                    g.Chain(FormattableString.Invariant($"[{v}a]alphaextract[{v}al]"));
                    g.Chain($"[{v}c]format=rgb24{fadeOut},format=rgba[{v}cf]");
                    f.Clear().Append(FormattableString.Invariant($"[{v}cf][{v}al]alphamerge"));
                }
                if (opacity < 0.999) f.Append($",colorchannelmixer=aa={I(opacity)}");
                f.Append(Effects.FfmpegAlphaFades(c, incoming, p.Fps));
                // Shifts the stream to the clip's timeline start; dividing by TB turns seconds
                // into timebase ticks.
                f.Append($",setpts=PTS+{I(c.Start)}/TB[{v}]");
                g.Chain(f.ToString());

                // 5. place on canvas — the whole window, tail included.
                var (xe, ye) = Effects.OverlayPosition(p, track, c,
                    (int)Math.Round(clipRect.Left), (int)Math.Round(clipRect.Top));
                // eof_action=pass lets the layer below show through once this stream runs out.
                g.Chain($"[{cur}][{v}]overlay=x='{xe}':y='{ye}'" +
                        $":enable='between(t,{I(c.Start)},{I(c.End + trailExt)})':eof_action=pass[{o}]");
                cur = o;
                n++;
            }
        }

        // Scale to the requested output size; lanczos on the way down.
        string scale = outWidth == p.Width && outHeight == p.Height ? ""
            : $",scale={outWidth}:{outHeight}:flags=lanczos";
        // Alpha is dropped before the output scale.
        g.Chain($"[{cur}]format=yuv420p{scale}[vout]");
        g.VideoOut = "vout";

        if (includeAudio)
            AddAudio(g, p, 0, d, videoInputs);

        return g;
    }

    /// <summary>
    /// Decode → video-filter entry. An image has no demuxer, so it is looped instead; everything
    /// downstream is identical.
    /// </summary>
    static string VideoSource(RenderGraph g, Project p, Clip clip, MediaAsset media,
        Dictionary<Guid, int> videoInputs, double ext)
    {
        if (media.Kind == MediaKind.Image)
        {
            // Image length is already timeline seconds, so it is not multiplied by speed, and it
            // is not registered for audio reuse.
            int i = g.AddInput("-loop", "1", "-framerate", I(p.Fps), "-t", I(clip.Duration + ext), "-i", media.Path);
            return $"[{i}:v]";
        }
        // Video sources are cut in source seconds, so timeline length times speed: a 4 s clip plus
        // a 1 s tail at speed 2 reads 10 s of media.
        int j = g.AddInput("-ss", I(clip.InPoint), "-t", I((clip.Duration + ext) * clip.Speed), "-i", media.Path);
        videoInputs[clip.Id] = j;
        return $"[{j}:v]";
    }

    /// <summary>
    /// All captions of a text track, rendered as PNGs and laid onto a frame-aligned concat
    /// timeline; each caption is held for the time it spans, animated stretches are baked frame
    /// by frame. Returns the label of the track's video stream, or null when it has no captions.
    /// </summary>
    static string? AddTextTrack(RenderGraph g, Project p, Track track, string tempDir, int n)
    {
        var clips = track.Clips.Where(c => !string.IsNullOrEmpty(c.Text) && c.Duration > 0).OrderBy(c => c.Start).ToList();
        if (clips.Count == 0) return null;

        // One blank frame is shared by all text tracks in tempDir and registered as a temp file
        // only by the call that writes it.
        string blank = Path.Combine(tempDir, "blank.png");
        if (!File.Exists(blank))
        {
            var info = new SkiaSharp.SKImageInfo(p.Width, p.Height,
                SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul);
            using var bmp = new SkiaSharp.SKBitmap(info);
            bmp.Erase(SkiaSharp.SKColors.Transparent);
            using var data = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100)!;
            File.WriteAllBytes(blank, data.ToArray());
            g.TempFiles.Add(blank);
        }

        double end = clips.Max(c => Effects.VisibleEnd(track, c));

        // Animated windows make breakpoints *inside* a caption's life, so the segmentation below
        // is built from these plus the caption edges.
        var windows = clips.SelectMany(c => Effects.AnimatedWindows(track, c)).ToList();

        var list = new StringBuilder("ffconcat version 1.0\n");
        int i = 0;
        double dt = 1.0 / p.Fps;

        // Cut points: zero and the end plus every caption and animation edge.
        var cuts = clips.SelectMany(c => new[] { c.Start, c.End, Effects.VisibleEnd(track, c) })
            .Concat(windows.SelectMany(w => new[] { w.Begin, w.End }))
            .Concat(new[] { 0, end })
            .Where(x => x >= 0 && x <= end)
            .Select(x => Math.Round(x, 6)).Distinct().OrderBy(x => x).ToList();

        void Emit(string file, double length) =>
            list.Append("file '").Append(file).Append("'\nduration ").Append(I(length)).Append('\n');

        for (int s = 0; s + 1 < cuts.Count; s++)
        {
            double a = cuts[s];
            double b = cuts[s + 1];
            if (b - a <= 1e-6) continue;

            // Each segment is sampled at its midpoint so state at a shared edge never decides it.
            double mid = (a + b) / 2;

            // Inside an animation: split at frame ticks so every caption is baked at the state
            // of that frame. Static segments are rendered once.
            if (windows.Any(w => mid > w.Begin && mid < w.End))
            {
                for (double t = a; t < b - 1e-6;)
                {
                    // Next frame tick after t; the 1e-6 keeps a t that sits on a tick, give or
                    // take float error, from mapping to itself. At 25 fps, t 1.0 gives 1.04.
                    double end2 = Math.Min(b, (Math.Floor(t * p.Fps + 1e-6) + 1) / p.Fps);
                    Emit(Caption(t), end2 - t);
                    t = end2;
                }
                continue;
            }

            Emit(Caption(mid), b - a);
        }

        // Close with a blank frame; the concat demuxer ignores the duration of the last entry,
        // so the blank file is listed once more.
        list.Append("file 'blank.png'\nduration ").Append(I(dt))
            .Append("\nfile 'blank.png'\n");

        string listPath = Path.Combine(tempDir, $"text_{n}.ffconcat");
        File.WriteAllText(listPath, list.ToString());
        g.TempFiles.Add(listPath);

        int input = g.AddInput("-f", "concat", "-safe", "0", "-i", listPath);
        string label = $"t{n}";
        // The concat input is already exactly as long as its file list, so no trim is needed.
        g.Chain($"[{input}:v]fps={I(p.Fps)},format=rgba[{label}]");
        return label;

        string Caption(double t)
        {
            // Times with no visible caption reuse the blank file instead of rendering a new one.
            if (!clips.Any(c => Effects.VisibleAt(track, c, t))) return "blank.png";
            string file = $"text_{n}_{i++}.png";
            string path = Path.Combine(tempDir, file);
            TextRenderer.RenderTrackPng(p, track, t, path);
            g.TempFiles.Add(path);
            return file;
        }
    }

    /// <summary>
    /// Timeline audio on its own: the same per-clip graph <see cref="BuildExport"/> ends in,
    /// without the video stage, mixed from <c>from</c> for <c>duration</c> (by default the rest
    /// of the project).
    /// </summary>
    public static RenderGraph BuildAudioMix(Project p, double from, double? duration = null)
    {
        var g = new RenderGraph();
        // Duration never drops below 0.05 s, even when from is at or past the project end.
        AddAudio(g, p, from, Math.Max(duration ?? p.Duration - from, 0.05), new Dictionary<Guid, int>());
        return g;
    }

    /// <summary>
    /// Per-clip audio graph, then one <c>amix</c>. A clip that starts inside the range and
    /// already has a decoder in the video graph reuses that decoder's audio stream; all others
    /// get their own seeked input.
    /// </summary>
    static void AddAudio(RenderGraph g, Project p, double from, double duration,
        Dictionary<Guid, int> videoInputs)
    {
        // Silent bed spanning the whole range, so the mix always covers it.
        g.Chain($"anullsrc=r=48000:cl=stereo,atrim=duration=" + I(duration) + "[sil]");
        var labels = new List<string> { "[sil]" };
        int n = 0;

        foreach (var (track, clip, media) in AudibleClips(p))
        {
            // A clip that only touches a range edge adds no audio.
            if (clip.End <= from || clip.Start >= from + duration) continue;

            double localIn = Math.Max(0, from - clip.Start);
            // Timeline offset into the clip maps to source time through speed: from 10, Start 8,
            // Speed 2, InPoint 5 gives localIn 2 and srcIn 9.
            double srcIn = clip.InPoint + localIn * clip.Speed;
            // Timeline seconds left, capped by both the clip's end and the range's end; atempo
            // output is trimmed to this length.
            double srcLen = Math.Min(clip.Duration - localIn, from + duration - Math.Max(clip.Start, from));
            if (srcLen <= 0.001) continue;

            // Delay is zero when the clip started before the range: Start 12.3456 with from 10
            // gives 2346 ms, applied to both stereo channels.
            long delayMs = (long)Math.Round(Math.Max(0, clip.Start - from) * 1000.0);

            // Source: reuse the video graph's decoder when it has one.
            string src;
            // A decoder from the video graph was seeked to InPoint, so its audio lines up only
            // when the range starts at or before the clip; later starts get their own seek.
            // BuildAudioMix passes an empty map, so it always opens fresh inputs.
            if (localIn == 0 && videoInputs.TryGetValue(clip.Id, out var vi))
            {
                src = $"[{vi}:a]";
            }
            else
            {
                src = $"[{g.AddInput("-ss", I(srcIn), "-t", I(srcLen * clip.Speed), "-i", media!.Path)}:a]";
            }

            string gain = Effects.HasAudioEnvelope(clip)
                ? "volume='" + Effects.FfmpegGainExpr(clip, localIn) + "':eval=frame"
                : "volume=" + I(clip.Volume);

            string a = $"a{n++}";
            g.Chain($"{src}asetpts=PTS-STARTPTS" +
                    $",aformat=sample_rates=48000:channel_layouts=stereo" +   // one format for amix
                    $"{Effects.FfmpegAtempo(clip.Speed)}," +
                    $"atrim=duration={I(srcLen)},{gain},adelay={delayMs}|{delayMs}[{a}]");
            labels.Add($"[{a}]");
        }

        // With no clip inputs, amix is skipped and the bed is passed through so the output label
        // still exists.
        if (labels.Count == 1)
            g.Chain("[sil]anull[aout]");
        else
            g.Chain($"{string.Concat(labels)}amix=inputs={labels.Count}" +
                    ":duration=first:dropout_transition=0:normalize=0[aout]");
        g.AudioOut = "aout";
    }
}
