using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace VideoCut.Core.Media;

/// <summary>
/// Resolution and execution for the FFmpeg binaries. No system-wide install is
/// required — the app checks, in order:
///   1. VIDEOCUT_FFMPEG_DIR — an explicit folder
///   2. an ffmpeg folder next to the executable
///   3. the user-install folder (filled by the in-app download)
///   4. PATH and well-known locations (Homebrew)
///
/// Every process Video Cut spawns goes through <see cref="RunAsync"/>: async, pipe-safe, cancelable.
/// Consuming the child's stdout synchronously while stderr is left unread deadlocks
/// whenever ffmpeg emits more than a pipe-buffer's worth of output.
/// </summary>
public static class FFmpeg
{
    private static string? _ffmpeg, _ffprobe;
    private static int? _major;

    public static string Exe(string name)
        => OperatingSystem.IsWindows()
            ? name + ".exe"
            : name;

    public static string? Find(string name)
    {
        var exe = Exe(name);
        var candidates = new List<string?>
        {
            AppInfo.Env("FFMPEG_DIR"),
            Path.Combine(AppContext.BaseDirectory, "ffmpeg"),
            UserInstallDir,
            Path.Combine(AppContext.BaseDirectory, "ffmpeg", "bin"),
            AppContext.BaseDirectory,
        };
        candidates.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator));
        candidates.AddRange(AppInfo.HomebrewDirs);

        foreach (var dir in candidates)
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            var p = Path.Combine(dir, exe);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    public static string FFmpegPath =>
        _ffmpeg ?? (_ffmpeg = Find("ffmpeg") ?? throw new FFmpegNotFoundException());

    public static string FFprobePath =>
        _ffprobe ?? (_ffprobe = Find("ffprobe") ?? throw new FFmpegNotFoundException());

    public static bool IsAvailable => Find("ffmpeg") is not null && Find("ffprobe") is not null;

    /// <summary>Forces re-resolution (after a local install).</summary>
    public static void Reset() { _ffmpeg = null; _ffprobe = null; _major = null; }

    public static string UserInstallDir => Path.Combine(AppInfo.LocalDir, "ffmpeg");

    // ---------- version ----------

    /// <summary>
    /// The major version of the resolved ffmpeg, read once from <c>-version</c> and cached.
    /// 0 = unknown (the tool could not be run or its output was not recognised).
    /// </summary>
    public static int MajorVersion
    {
        get
        {
            if (_major is { } m) return m;
            try
            {
                var output = Task.Run(() => RunAsync(FFmpegPath, new[] { "-hide_banner", "-version" }))
                                 .GetAwaiter().GetResult();
                var text = Encoding.UTF8.GetString(output);
                _major = ParseMajor(text);
            }
            catch
            {
                _major = 0; // cached as well — the tool doesn't change while the app runs.
            }
            return _major.Value;
        }
    }

    /// <summary>
    /// "ffmpeg version 7.1.1 ..." → 7. Git release builds ("n7.1.1-4-gabc123") and master builds
    /// ("N-118247-...") are recognised. Anything unrecognised → 0.
    /// </summary>
    public static int ParseMajor(string versionOutput)
    {
        var m = Regex.Match(versionOutput, @"ffmpeg version n?(\d+)\.");
        if (m.Success) return int.Parse(m.Groups[1].Value);
        // Git master builds say "N-xxxxx" — bleeding-edge, newer than any release.
        return Regex.IsMatch(versionOutput, @"ffmpeg version N-")
            ? int.MaxValue
            : 0;
    }

    // ---------- filter graphs ----------

    /// <summary>
    /// The arguments that carry a filter graph: inline up to 20,000 characters (command lines have a total
    /// length limit), a script file above it.
    ///
    /// Script flag by version: 7.0+ uses -/filter_complex, older and unknown (0) versions the
    /// -filter_complex_script form.
    /// </summary>
    public static List<string> FilterComplexArgs(string graph, string scratchDir)
    {
        if (graph.Length <= 20_000)
            return new() { "-filter_complex", graph };
        Directory.CreateDirectory(scratchDir);
        var file = Path.Combine(scratchDir, $"graph-{Guid.NewGuid():N}.txt");
        File.WriteAllText(file, graph);
        return MajorVersion is >= 7
            ? new List<string> { "-/filter_complex", file } // 7.0+: option value read from a file
            : new List<string> { "-filter_complex_script", file }; // older versions: script flag
    }

    // ---------- process execution ----------

    public static ProcessStartInfo StartInfo(string exe, IEnumerable<string> args, bool redirectStdin = false)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,  // always — see RunAsync
            RedirectStandardError = true,
            RedirectStandardInput = redirectStdin,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>
    /// Runs a tool and returns its stdout. stderr must be drained in parallel with stdout: a child writing
    /// more than a pipe buffer to a redirected stream with nobody reading blocks forever.
    /// </summary>
    public static async Task<byte[]> RunAsync(string exe, IEnumerable<string> args, CancellationToken ct = default)
    {
        using var proc = new Process { StartInfo = StartInfo(exe, args) };
        proc.Start();

        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        using var ms = new MemoryStream();
        try
        {
            await proc.StandardOutput.BaseStream.CopyToAsync(ms, ct).ConfigureAwait(false);
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            TryKill(proc);
            throw;
        }

        var log = await stderrTask.ConfigureAwait(false);
        if (proc.ExitCode != 0)
            throw new FFmpegException($"{Path.GetFileName(exe)} exited with code {proc.ExitCode}", log);
        return ms.ToArray();
    }

    public static void TryKill(Process proc)
    {
        try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); }
        catch { }
    }

    public static string Inv(double v) => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
}

public class FFmpegException : Exception
{
    public string Log { get; }
    public FFmpegException(string message, string log) : base(message + (string.IsNullOrWhiteSpace(log) ? "" : ":\n" + Tail(log))) => Log = log;

    private static string Tail(string log)
    {
        var lines = log.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return string.Join('\n', lines.TakeLast(8));
    }
}

public sealed class FFmpegNotFoundException : Exception
{
    public FFmpegNotFoundException() : base(
        "FFmpeg was not found. Use \"Download FFmpeg\" on the projects page, place ffmpeg and ffprobe in the " +
        "'ffmpeg' folder next to QuataRel Video Cut, add them to PATH, or set VIDEOCUT_FFMPEG_DIR.") { }
}
