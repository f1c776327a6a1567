/*
 * Renders a project to a video, MP3 or PCM audio file, or a single PNG frame, by building ffmpeg
 * command lines from render graphs and running ffmpeg. ExportAsync creates a per-export temp
 * folder and chooses one of three paths: audio-only, one single-pass render, or a chunked render.
 * The chunked path uses PlanChunks to choose windows and Slice to cut each one out, renders each
 * window's video and audio separately, then joins them with the concat demuxer. The video encoder
 * is chosen from ffmpeg's encoder list, which is cached in a static field after the first query.
 * RunWithProgressAsync runs every render and turns ffmpeg's progress output into fractions from 0
 * to 1.
 */
using System.Diagnostics;
using System.Text;
using VideoCut.Core.Editing;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;
using VideoCut.Core.Storage;

namespace VideoCut.Core.Media;

/// <summary>Renders a project to a movie or audio file with ffmpeg.</summary>
public static class Exporter
{
    /// <summary>(label, shortest-side pixels) for the resolution picker.</summary>
    public static readonly (string Label, int ShortSide)[] ResolutionPresets =
    {
        ("Project size", 0),
        ("2160p (4K)", 2160),
        ("1080p", 1080),
        ("720p", 720),
        ("480p", 480),
    };

    /// <summary>
    /// A shortSide of zero or less keeps the project size. Any other value scales both sides so the
    /// shorter one matches it: a 1920x1080 project at 720 gives 1280x720, and a 1080x1920 project
    /// gives 720x1280.
    /// </summary>
    public static (int W, int H) SizeFor(Project p, int shortSide)
    {
        if (shortSide <= 0)
        {
            return (Even(p.Width), Even(p.Height));
        }
        var scale = shortSide / (double)Math.Min(p.Width, p.Height);
        return (Even((int)Math.Round(p.Width * scale)), Even((int)Math.Round(p.Height * scale)));
    }

    /// <summary>
    /// Rounds down to an even number, with a minimum of 2, because the yuv420p output needs even
    /// dimensions: 1081 becomes 1080, and 1 or 0 becomes 2.
    /// </summary>
    private static int Even(int v) => Math.Max(2, v - v % 2);

    // ---------------------------------------------------------------------
    // Encoder selection
    // ---------------------------------------------------------------------

    private static string? _encoders;

    /// <summary>
    /// The first call runs "ffmpeg -encoders" and keeps its text; later calls return the cached
    /// text without starting ffmpeg.
    /// </summary>
    private static async Task<string> EncodersAsync()
    {
        if (_encoders is not null) return _encoders;
        var bytes = await FFmpeg.RunAsync(FFmpeg.FFmpegPath, new[] { "-hide_banner", "-encoders" });
        return _encoders = Encoding.UTF8.GetString(bytes);
    }

    public static async Task<List<string>> VideoCodecArgsAsync(ExportQuality q)
    {
        var encoders = await EncodersAsync();
        // CRF values are used only for libx264, where a lower CRF means higher quality: Draft 28,
        // Normal 22, High 18.
        var crf = q switch { ExportQuality.Draft => "28", ExportQuality.High => "18", _ => "22" };
        // Names are matched with a space on each side so that only whole entries in the listing
        // match; " libx264 " does not match "libx264rgb".
        if (encoders.Contains(" libx264 "))
        {
            var preset = q switch { ExportQuality.Draft => "veryfast", ExportQuality.High => "slow", _ => "medium" };
            return new() { "-c:v", "libx264", "-preset", preset, "-crf", crf };
        }
        var bitrate = q switch { ExportQuality.Draft => "4M", ExportQuality.High => "16M", _ => "8M" };
        // Hardware H.264 encoders are tried in this order, and the first one listed wins; each is
        // driven by a target bitrate rather than CRF.
        foreach (var hw in new[] { "h264_mf", "h264_videotoolbox", "h264_nvenc", "h264_qsv", "h264_amf" })
        {
            if (encoders.Contains(" " + hw + " "))
            {
                return new() { "-c:v", hw, "-b:v", bitrate };
            }
        }
        // If no H.264 encoder is available, this falls back to mpeg4 with a fixed quantiser: 2 for
        // High and 4 otherwise.
        return new() { "-c:v", "mpeg4", "-q:v", q == ExportQuality.High ? "2" : "4" };
    }

    // ---------------------------------------------------------------------
    // Export
    // ---------------------------------------------------------------------

    /// <summary>
    /// Writes the project to <paramref name="o"/>.OutputPath. Timelines with more than
    /// <c>MaxClipsPerPass</c> clips are rendered in independent chunks (video chunks are
    /// stream-joined without re-encoding and muxed with audio rendered per chunk).
    /// </summary>
    public static async Task ExportAsync(
        Project p,
        ExportOptions o,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // An empty timeline is rejected before any temp folder is created.
        if (p.Duration <= 0)
            throw new InvalidOperationException("The timeline is empty — add some clips before exporting.");

        // The GUID in "N" form gives each export its own scratch folder, so concurrent exports do
        // not share files.
        var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "videocut-export-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(temp);
        try
        {
            // Chunks are planned for every format, but only the video path uses the count.
            var chunks = PlanChunks(p, o.MaxClipsPerPass);
            if (o.Format != ExportFormat.Video)
            {
                await RenderAudioOnlyAsync(p, o, temp, progress, ct);
            }
            else if (chunks.Count == 1)
            {
                await RenderSinglePassAsync(p, o, temp, progress, ct);
            }
            else
            {
                await RenderChunkedAsync(p, o, chunks, temp, progress, ct);
            }
            progress?.Report(1.0);
        }
        catch (OperationCanceledException)
        {
            // Only on cancellation is the partial output file deleted, and the exception is then
            // rethrown; other failures leave whatever ffmpeg wrote.
            TryDelete(o.OutputPath);
            throw;
        }
        finally
        {
            // The temp folder is always removed, and cleanup errors are ignored so they cannot
            // hide the real result.
            try { System.IO.Directory.Delete(temp, true); } catch { }
        }
    }

    private static async Task RenderAudioOnlyAsync(
        Project p, ExportOptions o, string temp, IProgress<double>? progress, CancellationToken ct)
    {
        // The audio length is given a floor of 0.05 s, so the -t value is never zero.
        var total = Math.Max(p.Duration, 0.05);
        var g = RenderGraphBuilder.BuildAudioMix(p, 0, total);
        if (o.NormalizeLoudness)
        {
            // Loudness normalisation adds one more filter chain and relabels the audio output as
            // "anorm", which the -map below then selects.
            g.Chain($"[{g.AudioOut}]{LoudnormFilter}[anorm]");
            g.AudioOut = "anorm";
        }
        var args = new List<string> { "-hide_banner", "-v", "error", "-y" };
        args.AddRange(g.InputArgs);
        args.AddRange(FFmpeg.FilterComplexArgs(g.FilterText, temp));
        args.AddRange(["-map", "[" + g.AudioOut + "]"]);
        // MP3 bitrates are 128k for Draft, 320k for High and 192k otherwise. Every other non-video
        // format is written as 16-bit PCM.
        args.AddRange(o.Format == ExportFormat.Mp3
            ? ["-c:a", "libmp3lame", "-b:a",
               o.Quality == ExportQuality.Draft ? "128k" : o.Quality == ExportQuality.High ? "320k" : "192k"]
            : new[] { "-c:a", "pcm_s16le" });
        // The output path must stay the last argument, because RunWithProgressAsync inserts its
        // options just before it.
        args.AddRange(["-ar", "48000", "-ac", "2", "-t", FFmpeg.Inv(total), o.OutputPath]);
        await RunWithProgressAsync(args, total, v => progress?.Report(v), ct);
    }

    private static async Task RenderSinglePassAsync(
        Project p, ExportOptions o, string temp, IProgress<double>? progress, CancellationToken ct)
    {
        // The duration is at least one frame; at 30 fps that is about 0.033 s.
        var duration = Math.Max(p.Duration, 1.0 / p.Fps);
        var g = RenderGraphBuilder.BuildExport(p, temp, o.Width, o.Height);
        if (o.NormalizeLoudness)
        {
            g.Chain($"[{g.AudioOut}]{LoudnormFilter}[anorm]");
            g.AudioOut = "anorm";
        }
        var args = new List<string> { "-hide_banner", "-v", "error", "-y" };
        args.AddRange(g.InputArgs);
        args.AddRange(FFmpeg.FilterComplexArgs(g.FilterText, temp));
        args.AddRange(["-map", "[" + g.VideoOut + "]", "-map", "[" + g.AudioOut + "]"]);
        args.AddRange(await VideoCodecArgsAsync(o.Quality));
        args.AddRange(AudioCodecArgs);
        // +faststart moves the MP4 index to the front of the file.
        args.AddRange(["-pix_fmt", "yuv420p", "-r", FFmpeg.Inv(p.Fps), "-t", FFmpeg.Inv(duration),
                       "-movflags", "+faststart", o.OutputPath]);
        await RunWithProgressAsync(args, duration, v => progress?.Report(v), ct);
    }

    /// <summary>
    /// Cutting points for a chunked render: the project is cut at clip boundaries that do
    /// not fall inside any animated window, and chunks are merged greedily while at most
    /// <paramref name="maxClips"/> clips are active in them.
    /// </summary>
    public static List<(double Start, double End)> PlanChunks(Project p, int maxClips)
    {
        var clips = p.AllClips().Select(x => x.Clip).ToList();
        var total = p.Duration;
        // A project with no more clips than maxClips is rendered as one window covering the whole
        // timeline.
        if (clips.Count <= maxClips)
        {
            return new() { (0, total) };
        }
        // Windows where some clip is animating: their interiors cannot be cut.
        var windows = p.Tracks.SelectMany(t => t.Clips.SelectMany(c => Effects.AnimatedWindows(t, c))).ToList();
        // Candidates are clip edges snapped to frames, and the timeline end as it is (snapped, it
        // can fall a sliver short of the end and leave the loop below without a cut). Zero, edges
        // within half a frame of the end and points inside an animated window are dropped.
        var cuts = clips.SelectMany(c => new[] { c.Start, c.End })
            .Select(t => p.SnapToFrame(t)).Distinct()
            .Where(t => t > 0 && t < total - 0.5 / p.Fps)
            .Where(t => !windows.Any(w => t > w.Begin + 1e-9 && t < w.End - 1e-9))
            .Append(total).OrderBy(t => t).ToList();
        // Counts the clips that overlap (a, b). The 1e-9 tolerance keeps clips that only touch an
        // edge from being counted.
        int active(double a, double b) => clips.Count(c => c.Start < b - 1e-9 && c.End > a + 1e-9);
        var chunks = new List<(double, double)>();
        double start = 0;
        while (start < total - 1e-9)
        {
            // The timeline end is always among the cuts and lies beyond start while the loop runs,
            // so next[0] always exists.
            var next = cuts.Where(b => b > start + 1e-9).ToList();
            var end = next[0];
            // The window is extended greedily over later cuts while no more than maxClips clips
            // are active. The first cut is always taken, so a window may exceed the limit when no
            // closer cut exists. With maxClips 2 and clips [0,4], [2,6] and [5,9], and no
            // animation, the windows are (0,5) and (5,9): extending to 6 would make all three
            // clips active.
            foreach (var cut in next)
            {
                if (active(start, cut) > maxClips)
                    break;
                end = cut;
            }
            chunks.Add((start, end));
            start = end;
        }
        return chunks;
    }

    /// <summary>
    /// The part of the timeline between <paramref name="start"/> and <paramref name="end"/>,
    /// cut and retimed to start at zero. Timed clips have their in-point advanced, so the
    /// cut point keeps playing.
    /// </summary>
    public static Project Slice(Project p, double start, double end)
    {
        // The slice works on a deep clone, so the caller's project is never changed.
        var q = ProjectSerializer.DeepClone(p);
        foreach (var t in q.Tracks)
        {
            // The clip list is copied first, so clips can be removed while iterating.
            foreach (var c in t.Clips.ToList())
            {
                if (c.End <= start + 1e-9 || c.Start >= end - 1e-9)
                {
                    t.Clips.Remove(c);
                    continue;
                }
                // A clip that straddles the start is trimmed. For timed clips the in-point moves
                // by the cut times the speed: a clip at 3 s with speed 2, sliced at 5 s, gains 4 s
                // of source in-point. Its fade-in and transition are cleared because it no longer
                // begins where they applied.
                if (c.Start < start)
                {
                    var cut = start - c.Start;
                    if (TimelineOps.IsTimed(q, c))
                        c.InPoint += cut * c.Speed;
                    c.Start = start;
                    c.Duration -= cut;
                    c.FadeIn = 0;
                    c.Transition = TransitionKind.None;
                }
                // A clip that runs past the end is shortened, and its fade-out is dropped.
                if (c.End > end)
                {
                    c.Duration = end - c.Start;
                    c.FadeOut = 0;
                }
                // Shifts the clip into slice time, so the window starts at zero.
                c.Start -= start;
            }
        }
        return q;
    }

    /// <summary>
    /// Stream-joins video-only chunks without re-encoding, muxed with a separately rendered
    /// audio track.
    /// </summary>
    private static async Task RenderChunkedAsync(
        Project p, ExportOptions o, List<(double Start, double End)> windows, string temp,
        IProgress<double>? progress, CancellationToken ct)
    {
        // The last window ends at the project duration, so this is the full length.
        var total = windows[^1].End;
        var videoCodec = await VideoCodecArgsAsync(o.Quality);
        // The lists hold bare file names, which the concat demuxer resolves relative to the list
        // files written into the same temp folder.
        var videoList = new StringBuilder("ffconcat version 1.0\n");
        var audioList = new StringBuilder("ffconcat version 1.0\n");
        double done = 0;
        for (int i = 0; i < windows.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (start, end) = windows[i];
            var length = end - start;
            var chunk = Slice(p, start, end);

            // Video-only pass restricted to this window.
            var chunkDir = System.IO.Path.Combine(temp, $"chunk{i}");
            System.IO.Directory.CreateDirectory(chunkDir);
            var vg = RenderGraphBuilder.BuildExport(chunk, chunkDir, o.Width, o.Height, length, false);
            var videoFile = $"v{i:0000}.mp4";
            var args = new List<string> { "-hide_banner", "-v", "error", "-y" };
            args.AddRange(vg.InputArgs);
            args.AddRange(FFmpeg.FilterComplexArgs(vg.FilterText, chunkDir));
            args.AddRange(["-map", "[" + vg.VideoOut + "]"]);
            args.AddRange(videoCodec);
            // -an keeps audio out of the video chunks; audio is rendered separately below.
            args.AddRange(["-pix_fmt", "yuv420p", "-r", FFmpeg.Inv(p.Fps), "-t", FFmpeg.Inv(length), "-an",
                           System.IO.Path.Combine(temp, videoFile)]);
            // The value is copied because the lambda reads it during a later render, after done
            // has changed.
            var baseDone = done;
            // The video pass fills 80% of this chunk's share of the first 90%. With a total of 100
            // s, the chunk 40–60 s and v = 0.5, the report is (40 + 0.5·20·0.8)/100·0.9 = 0.432.
            await RunWithProgressAsync(args, length, v => progress?.Report((baseDone + v * length * 0.8) / total * 0.9), ct);

            // Mixed source audio for the same window, at the same position in the output.
            var ag = RenderGraphBuilder.BuildAudioMix(p, start, length);
            var audioFile = $"a{i:0000}.wav";
            var aargs = new List<string> { "-hide_banner", "-v", "error", "-y" };
            aargs.AddRange(ag.InputArgs);
            aargs.AddRange(FFmpeg.FilterComplexArgs(ag.FilterText, chunkDir));
            aargs.AddRange(["-map", "[" + ag.AudioOut + "]", "-c:a", "pcm_s16le", "-ar", "48000", "-ac", "2",
                            "-t", FFmpeg.Inv(length), System.IO.Path.Combine(temp, audioFile)]);
            await RunWithProgressAsync(aargs, length, _ => { }, ct);

            videoList.Append("file '").Append(videoFile).Append("'\n");
            audioList.Append("file '").Append(audioFile).Append("'\n");
            done += length;
            progress?.Report(done / total * 0.9);
            // The chunk folder holds only graph scratch files; the v/a outputs live in temp and
            // remain for the final mux.
            try { System.IO.Directory.Delete(chunkDir, true); } catch { }
        }

        var vlist = System.IO.Path.Combine(temp, "video.ffconcat");
        var alist = System.IO.Path.Combine(temp, "audio.ffconcat");
        await System.IO.File.WriteAllTextAsync(vlist, videoList.ToString(), ct);
        await System.IO.File.WriteAllTextAsync(alist, audioList.ToString(), ct);
        // -safe 0 lets the concat demuxer accept the list entries. Video is stream-copied, while
        // the audio is encoded here, with loudnorm applied across the whole joined track.
        var mux = new List<string>
        {
            "-hide_banner", "-v", "error", "-y",
            "-f", "concat", "-safe", "0", "-i", vlist,
            "-f", "concat", "-safe", "0", "-i", alist,
            "-map", "0:v", "-map", "1:a", "-c:v", "copy",
        };
        if (o.NormalizeLoudness)
        {
            mux.AddRange(["-af", LoudnormFilter]);
        }
        mux.AddRange(AudioCodecArgs);
        mux.AddRange(["-t", FFmpeg.Inv(total), "-movflags", "+faststart", o.OutputPath]);
        // The final mux fills the last 10% of progress.
        await RunWithProgressAsync(mux, total, v => progress?.Report(0.9 + v * 0.1), ct);
    }

    /// <summary>Renders a single frame of the project, for the image export.</summary>
    public static async Task ExportFrameAsync(
        Project p, double time, string outputPng, int width, int height, CancellationToken ct = default)
    {
        var q = 1.0 / p.Fps;
        // The time is snapped to a frame and clamped to the range from 0 to the last frame start.
        time = Math.Clamp(p.SnapToFrame(time), 0, Math.Max(0, p.Duration - q));
        var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "videocut-frame-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // Only the part of the timeline up to two seconds before the frame is rendered,
            // so the filtergraph does not grow with the whole timeline.
            var lead = Math.Max(0.0, time - 2.0);
            // At 25 fps and a time of 10 s, the slice runs from 8 to 10.04 s and -ss seeks 2 s
            // into it.
            var chunk = Slice(p, lead, time + q);
            var g = RenderGraphBuilder.BuildExport(chunk, temp, width, height, time + q - lead, false);
            var args = new List<string> { "-hide_banner", "-v", "error", "-y" };
            args.AddRange(g.InputArgs);
            args.AddRange(FFmpeg.FilterComplexArgs(g.FilterText, temp));
            // -frames:v 1 with -update 1 writes a single image to the exact file name.
            args.AddRange(["-map", "[" + g.VideoOut + "]", "-ss", FFmpeg.Inv(time - lead),
                           "-frames:v", "1", "-update", "1", outputPng]);
            await FFmpeg.RunAsync(FFmpeg.FFmpegPath, args, ct);
            // A zero exit code alone is not accepted; the PNG must exist.
            if (!File.Exists(outputPng))
                throw new FFmpegException("No frame was rendered.", "");
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Loudness normalisation filter (-14 LUFS integrated, -1.5 dBTP true peak).
    /// </summary>
    public const string LoudnormFilter = "loudnorm=I=-14:TP=-1.5:LRA=11,aresample=48000";

    /// <summary>
    /// These AAC settings are shared by the single-pass render and the chunked mux.
    /// </summary>
    private static readonly string[] AudioCodecArgs = ["-c:a", "aac", "-b:a", "192k", "-ar", "48000", "-ac", "2"];

    private static async Task RunWithProgressAsync(List<string> args, double duration, Action<double> report, CancellationToken ct)
    {
        var final = new List<string>(args);
        // The progress options go before the last argument, which every caller makes the output
        // path.
        final.InsertRange(final.Count - 1, ["-progress", "pipe:1", "-nostats"]);
        using var proc = new Process { StartInfo = FFmpeg.StartInfo(FFmpeg.FFmpegPath, final, false) };
        proc.Start();
        // stderr is drained concurrently so ffmpeg cannot block on a full pipe, and the text is
        // kept for the error message.
        var stderr = proc.StandardError.ReadToEndAsync(CancellationToken.None);
        // Cancellation kills ffmpeg, which closes stdout and ends the read loop.
        using var reg = ct.Register(() => FFmpeg.TryKill(proc));
        string? line;
        while ((line = await proc.StandardOutput.ReadLineAsync()) is not null)
        {
            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) || line.StartsWith("out_time_ms=", StringComparison.Ordinal))
            {
                // Despite its name, ms is microseconds — handle both.
                var value = line[(line.IndexOf('=') + 1)..];
                if (long.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var us))
                {
                    // For example, out_time_us=5000000 with a duration of 20 s reports 0.25;
                    // values are clamped to between 0 and 1.
                    report(Math.Clamp(us / 1_000_000.0 / duration, 0, 1));
                }
            }
        }
        await proc.WaitForExitAsync();
        // Cancellation is checked before the exit code, so a killed process surfaces as a
        // cancellation, not as an FFmpegException.
        ct.ThrowIfCancellationRequested();
        var err = await stderr;
        if (proc.ExitCode != 0)
            throw new FFmpegException($"Export failed (ffmpeg exit code {proc.ExitCode})", err);
    }

    private static void TryDelete(string path)
    {
        // Deletion errors are ignored so they cannot replace the cancellation being rethrown.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
