/*
 * Builds test media on demand with ffmpeg and espeak-ng in one temporary folder per run. Each
 * output path is cached in Made, so a second request returns the existing file without running the
 * tool again. Make and Speech hold a lock on Made while the tool runs, so concurrent callers for
 * the same file wait for one run instead of both writing it. Run starts a tool, reads its stderr
 * to the end, and throws with that text if the exit code is not zero.
 */
using System.Diagnostics;
using VideoCut.Core.Media;
using VideoCut.Core.Model;

namespace VideoCut.Tests;

/// <summary>Short media files made once per run with ffmpeg's lavfi sources.</summary>
public static class TestMedia
{
    /// <summary>
    /// Created once, when the class is first used, and shared by every file for the rest of the
    /// run.
    /// </summary>
    public static readonly string Dir = Directory.CreateTempSubdirectory("videocut-tests-").FullName;
    /// <summary>
    /// Make keys by file name with its extension, Speech by the bare name.
    /// </summary>
    private static readonly Dictionary<string, string> Made = new();

    /// <summary>
    /// A 320x240 clip: a test pattern for <paramref name="seconds"/>, then a red card, with a tone
    /// that stops for the last second.
    /// </summary>
    public static string Video(string name = "clip", double seconds = 3) => Make(name + ".mp4",
        ["-f", "lavfi", "-i", $"testsrc=d={I(seconds - 1)}:s=320x240:r=30",
         "-f", "lavfi", "-i", "color=c=red:d=1:s=320x240:r=30",
         "-f", "lavfi", "-i", $"sine=f=440:d={I(seconds - 1)}",
         "-f", "lavfi", "-i", "anullsrc=r=44100:cl=mono:d=1",
         "-filter_complex", "[0:v][1:v]concat=n=2:v=1:a=0[v];[2:a][3:a]concat=n=2:v=0:a=1[a]",
         "-map", "[v]", "-map", "[a]", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac"]);

    /// <summary>
    /// One frame of solid blue, written as a PNG.
    /// </summary>
    public static string Picture(string name = "picture") => Make(name + ".png",
        ["-f", "lavfi", "-i", "color=c=blue:s=320x240", "-frames:v", "1"]);

    /// <summary>Spoken English made with espeak-ng, as 16-bit WAV.</summary>
    public static string Speech(string text, string name = "speech")
    {
        lock (Made)
        {
            // The cache key is the name alone, so a later call with the same name but different
            // text gets the first file back.
            if (Made.TryGetValue(name, out var done)) return done;
            var path = Path.Combine(Dir, name + ".wav");
            // espeak-ng's -w writes the speech to the given WAV path instead of playing it.
            Run("espeak-ng", ["-w", path, text]);
            return Made[name] = path;
        }
    }

    /// <summary>
    /// Goes through the app's own MediaProbe, so tests get the same asset the editor would.
    /// </summary>
    public static async Task<MediaAsset> ProbeAsync(string path) => await MediaProbe.ProbeAsync(path);

    public static string Make(string file, string[] args)
    {
        lock (Made)
        {
            // Files already made this run are reused, however their arguments differ.
            if (Made.TryGetValue(file, out var done)) return done;
            var path = Path.Combine(Dir, file);
            // -v error limits stderr to errors, -y overwrites any existing file, and the output
            // path goes last, after the caller's arguments.
            Run("ffmpeg", ["-v", "error", "-y", .. args, path]);
            return Made[file] = path;
        }
    }

    private static void Run(string exe, string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Reading stderr to the end before WaitForExit keeps a full pipe from blocking the tool.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // Throws with the tool's error output; no path is cached, so a later call runs it again.
        if (p.ExitCode != 0) throw new InvalidOperationException($"{exe} failed: {err}");
    }

    /// <summary>
    /// Invariant culture, so a fractional length such as 2.5 becomes "2.5" and not "2,5" under a
    /// comma-decimal locale; with the default 3 seconds, I(2) gives "2".
    /// </summary>
    private static string I(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
