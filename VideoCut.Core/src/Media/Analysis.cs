using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using VideoCut.Core.Model;

namespace VideoCut.Core.Media;

/// <summary>Intelligence layer: local-only signal analysis (silence, scene cuts, loudness) that
/// powers the smart cuts — all decoded by the bundled ffmpeg, no model, no network.</summary>
public static class Analysis
{
    private static string I(double v) => FFmpeg.Inv(v);

    private static async Task<string> StderrOf(IEnumerable<string> args, CancellationToken ct)
    {
        using var proc = new Process { StartInfo = FFmpeg.StartInfo(FFmpeg.FFmpegPath, args, false) };
        proc.Start();
        // Stdout and stderr are both read before waiting for exit, so neither pipe can fill and
        // stall the decoder.
        var errTask = proc.StandardError.ReadToEndAsync(CancellationToken.None);
        var drain = proc.StandardOutput.BaseStream.CopyToAsync(Stream.Null, CancellationToken.None);
        // Cancellation kills the process instead of abandoning the reads, which then finish on
        // their own once the pipes close.
        using var _ = ct.Register(() => FFmpeg.TryKill(proc));
        await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        await drain.ConfigureAwait(false);
        // Checked before the exit code, so a killed run reports cancellation rather than an
        // analysis failure.
        ct.ThrowIfCancellationRequested();
        var err = await errTask.ConfigureAwait(false);
        if (proc.ExitCode != 0) throw new FFmpegException($"Analysis failed (ffmpeg exit code {proc.ExitCode})", err);
        return err;
    }

    private static List<string> RangeInput(string path, double from, double length) =>
        ["-hide_banner", "-nostats", "-ss", I(from), "-t", I(length), "-i", path];

    /// <summary>Source-time spans (absolute media seconds) that are silent within a source range,
    /// from ffmpeg's silencedetect on the demuxed audio.</summary>
    public static async Task<List<(double Start, double End)>> DetectSilencesAsync(
        string path, double from, double length, double thresholdDb = -35, double minDuration = 0.5,
        CancellationToken ct = default)
    {
        var args = RangeInput(path, from, length);
        args.AddRange(["-vn", "-af", $"silencedetect=noise={I(thresholdDb)}dB:d={I(minDuration)}",
            "-f", "null", "-"]);
        var stderr = await StderrOf(args, ct);

        var spans = new List<(double, double)>();
        double? open = null;
        foreach (Match m in Regex.Matches(stderr, @"silence_(start|end):\s*(-?[\d.]+)"))
        {
            // Times are offset by from, so they are read as relative to the range start.
            double t = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            if (m.Groups[1].Value == "start")
                open = Math.Max(0, t); // clamp negative starts
            else if (open is { } o) { spans.Add((from + o, from + t)); open = null; }
        }
        // A silence with no end marker is closed at the range end.
        if (open is { } o2) spans.Add((from + o2, from + length)); // silence running past the file
        return spans;
    }

    /// <summary>The complement of <see cref="DetectSilencesAsync"/>: the speaking/sound spans.</summary>
    public static async Task<List<(double Start, double End)>> DetectSoundAsync(
        string path, double from, double length, double thresholdDb = -35, double minSilence = 0.35,
        CancellationToken ct = default)
    {
        var silences = await DetectSilencesAsync(path, from, length, thresholdDb, minSilence, ct);
        var sound = new List<(double, double)>();
        double cursor = from;
        foreach (var (s, e) in silences)
        {
            // Gaps of 20 ms or less are not reported as sound. Example: from 10, length 5,
            // silences (11,12) and (14,15) give sound (10,11) and (12,14).
            if (s > cursor + 0.02) sound.Add((cursor, s));
            // Max keeps the cursor from moving back when silences overlap.
            cursor = Math.Max(cursor, e);
        }
        if (from + length > cursor + 0.02) sound.Add((cursor, from + length));
        return sound;
    }

    /// <summary>Scene-change instants (absolute media seconds) via ffmpeg's scene score, downscaled
    /// for speed. Boundaries too close to the range edge are dropped.</summary>
    public static async Task<List<double>> DetectScenesAsync(
        string path, double from, double length, double threshold = 0.3, CancellationToken ct = default)
    {
        var args = RangeInput(path, from, length);
        args.AddRange(["-an", "-vf",
            $"scale=320:-2,select='gt(scene,{I(threshold)})',showinfo", "-f", "null", "-"]);
        var stderr = await StderrOf(args, ct);

        return Regex.Matches(stderr, @"pts_time:\s*([\d.]+)")
            .Select(m => from + double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
            .Where(t => t > from + 0.2 && t < from + length - 0.2)
            .ToList();
    }

    /// <summary>Integrated loudness (LUFS) of a source range via ffmpeg's ebur128 — feeds the
    /// loudness-match assist. Null when it can't be measured (silence / no audio).</summary>
    public static async Task<double?> MeasureLoudnessAsync(
        string path, double from, double length, CancellationToken ct = default)
    {
        var args = RangeInput(path, from, length);
        args.AddRange(["-vn", "-af", "ebur128=framelog=verbose", "-f", "null", "-"]);
        // The last match is used because the summary line comes after the per-frame figures.
        var m = Regex.Matches(await StderrOf(args, ct), @"I:\s*(-?[\d.]+|-inf)\s*LUFS").LastOrDefault();
        // An unparsable value, including -inf, or anything below -69 LUFS gives null.
        return m is not null && double.TryParse(m.Groups[1].Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) && !(v < -69) ? v : null;
    }

    /// <summary>Duck keyframes for a music clip (in clip-local terms) under the given speech spans:
    /// for each span (merged when closer than <paramref name="bridgeGap"/>) emits
    /// [1 …ramp… 1] [duckGain …hold…] [1 …ramp… 1]. Spans must be absolute timeline times.</summary>
    public static List<VolumeKeyframe> DuckKeyframes(Clip music, IEnumerable<(double Start, double End)> speech,
        double duckGain = 0.25, double ramp = 0.3, double bridgeGap = 0.8)
    {
        var spans = new List<(double Start, double End)>();
        // Only spans that overlap the music clip are used, sorted so that merging only has to look
        // at the last one.
        foreach (var s in speech.Where(r => r.End > music.Start && r.Start < music.End).OrderBy(r => r.Start))
        {
            // A gap under bridgeGap merges the span into the previous one. With defaults, kept
            // spans are at least 0.8 s apart, which exceeds two 0.3 s ramps, so the ramps of
            // neighbouring spans never interleave.
            if (spans.Count > 0 && s.Start - spans[^1].End < bridgeGap)
                spans[^1] = (spans[^1].Start, Math.Max(spans[^1].End, s.End));
            else spans.Add(s);
        }

        // Keyframes are stored relative to the music's SOURCE start, while the speech spans are absolute
        // timeline times — so every timeline time is converted through SourceTimeAt before it's written.
        var kf = new List<VolumeKeyframe>();
        foreach (var (s, e) in spans)
        {
            kf.Add(new(music.SourceTimeAt(s - ramp), 1));
            kf.Add(new(music.SourceTimeAt(s), duckGain));
            kf.Add(new(music.SourceTimeAt(e), duckGain));
            kf.Add(new(music.SourceTimeAt(e + ramp), 1));
        }
        return kf;
    }
}
