using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VideoCut.Core.Ai;
using VideoCut.Core.Media;

namespace VideoCut.Core.Speech;

/// <summary>
/// Speech recognition on this PC: the whisper.cpp command-line program (whisper-cli) and one
/// ggml model in the app's data folder. Nothing is uploaded.
/// </summary>
public static class WhisperLocal
{
    public const string ReleaseBase = "https://github.com/ggml-org/whisper.cpp/releases/download/v1.9.2/";
    public const string ModelsBase = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

    /// <summary>
    /// The published ggml models, smallest first. Sizes and SHA-256 are Hugging Face's Git LFS
    /// pointers for ggerganov/whisper.cpp; a download is accepted only when its hash matches.
    /// </summary>
    public static WhisperModel[] Models { get; } =
    [
        new("tiny", "ggml-tiny.bin", "Tiny (fastest)", 77_691_713,
            "be07e048e1e599ad46341c8d2a135645097a538221678b7acdd1b1919c6e1b21", "tiny"),
        new("base", "ggml-base.bin", "Base (fast, good)", 147_951_465,
            "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe", "base"),
        new("small", "ggml-small.bin", "Small (better)", 487_601_967,
            "1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b", "small"),
        new("medium", "ggml-medium.bin", "Medium (slow, accurate)", 1_533_763_059,
            "6c14d5adee5f86394037b4e4e8b59f1673b6cee10e3cf0b11bbdbee79c156208", "medium"),
        new("large-v3-turbo", "ggml-large-v3-turbo.bin", "Large v3 Turbo (best)", 1_624_555_275,
            "1fc70f774d38eb169993ac391eea357ef47c88757ef72ee5943879b7e8e2bc69", "large.v3.turbo"),
    ];

    /// <summary>The WHISPER_DIR environment variable overrides the default install folder.</summary>
    public static string Root => AppInfo.Env("WHISPER_DIR") ?? Path.Combine(AppInfo.LocalDir, "whisper");
    public static string ModelsDir => Path.Combine(Root, "models");
    public static string ModelPath(WhisperModel model) => Path.Combine(ModelsDir, model.File);

    /// <summary>
    /// WHISPER_URL replaces both download hosts: the program archive and the models are then
    /// fetched from that one base URL (a mirror, or the local stand-in host).
    /// </summary>
    private static string Base(string real) =>
        AppInfo.Env("WHISPER_URL") is { } url ? url.TrimEnd('/') + "/" : real;

    /// <summary>
    /// The release archive for this computer. whisper.cpp publishes none for macOS, Linux on Arm
    /// or Windows on Arm, so those get null and a hand-install hint.
    /// </summary>
    public static string? ProgramAsset()
    {
        var arch = RuntimeInformation.OSArchitecture;
        if (OperatingSystem.IsWindows())
            return arch switch { Architecture.X64 => "whisper-bin-x64.zip", Architecture.X86 => "whisper-bin-Win32.zip", _ => null };
        if (OperatingSystem.IsLinux() && arch == Architecture.X64)
            return "whisper-bin-ubuntu-x64.tar.gz";
        return null;
    }

    /// <summary>
    /// The program: where an install unpacks it (the zip has a Release folder, the tarball a folder
    /// named like itself), then PATH and Homebrew, where a hand install puts it.
    /// </summary>
    public static string? FindCli()
    {
        string exe = FFmpeg.Exe("whisper-cli");
        var dirs = new List<string> { Root, Path.Combine(Root, "Release") };
        if (ProgramAsset() is { } asset)
            dirs.Add(Path.Combine(Root, asset.Replace(".tar.gz", "").Replace(".zip", "")));
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        dirs.AddRange(AppInfo.HomebrewDirs);
        return dirs.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => Path.Combine(d, exe))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>The most recently installed model; installing another one makes it the current one.</summary>
    private static WhisperModel? Current() =>
        Models.Where(m => File.Exists(ModelPath(m)))
            .OrderByDescending(m => File.GetLastWriteTimeUtc(ModelPath(m))).FirstOrDefault();

    public static WhisperModel InstalledModel() =>
        Current() ?? throw new InvalidOperationException("No Whisper model is installed.");

    public static bool Ready => FindCli() != null && Current() != null;

    /// <summary>The install button works where the program can be downloaded or is already there.</summary>
    public static bool CanInstall => ProgramAsset() != null || FindCli() != null;

    public static string? ManualInstallHint =>
        CanInstall ? null
        : OperatingSystem.IsMacOS()
            ? "whisper.cpp has no ready-made program for macOS: install it with Homebrew (brew install whisper-cpp), then install a model here."
            : $"whisper.cpp has no ready-made program for this computer: build whisper-cli from github.com/ggml-org/whisper.cpp and put it on PATH or in {Root}, then install a model here.";

    /// <summary>Downloads the program (when it isn't there yet) and the model, checking the model against its pin.</summary>
    public static async Task InstallAsync(WhisperModel model, IProgress<string> progress, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        if (FindCli() == null)
        {
            string asset = ProgramAsset() ?? throw new PlatformNotSupportedException(ManualInstallHint);
            Directory.CreateDirectory(Root);
            string archive = Path.Combine(Root, asset + ".part");
            await PiperTts.DownloadAndExtract(http, Base(ReleaseBase) + asset, archive, Root,
                new Percent(p => progress.Report($"Downloading whisper.cpp… {p}%")), ct);
            string exe = FindCli() ?? throw new InvalidDataException("The whisper.cpp download didn't contain whisper-cli.");
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        string path = ModelPath(model);
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(ModelsDir);
            // A broken connection leaves the .part file for the next install to resume.
            await PiperTts.Download(http, Base(ModelsBase) + model.File, path + ".part",
                new Percent(p => progress.Report($"Downloading the {model.Id} model… {p}%")), ct);
            progress.Report("Checking the model…");
            string sha;
            await using (var fs = File.OpenRead(path + ".part"))
                sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct));
            if (!sha.Equals(model.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path + ".part");
                throw new InvalidDataException(
                    $"The downloaded {model.Id} model doesn't match its published SHA-256 ({sha} instead of {model.Sha256}), so it was deleted.");
            }
            File.Move(path + ".part", path, overwrite: true);
        }
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
    }

    /// <summary>Removes the install folder: the program unpacked there and every model.</summary>
    public static void Uninstall()
    {
        if (Directory.Exists(Root))
            Directory.Delete(Root, recursive: true);
    }

    /// <summary>
    /// Transcribes a media file: 16 kHz mono WAV by ffmpeg, then whisper-cli with DTW token
    /// timing; its full JSON is turned into segments of words.
    /// </summary>
    public static async Task<Transcript> TranscribeAsync(string path, IProgress<double> progress, string? language,
        CancellationToken ct)
    {
        string exe = FindCli() ?? throw new InvalidOperationException("whisper.cpp isn't installed yet.");
        var model = InstalledModel();
        progress.Report(0);
        string wav = await AiBackendClient.ExtractSpeechWavAsync(path, ct);
        string outBase = Path.Combine(Path.GetTempPath(), $"videocut-whisper-{Guid.NewGuid():N}");
        try
        {
            // -ojf writes every token with its probability and DTW time; DTW needs flash attention
            // off (-nfa), or whisper.cpp silently drops it.
            var psi = FFmpeg.StartInfo(exe,
            [
                "-m", ModelPath(model), "-f", wav, "-l", language ?? "auto",
                "-t", Math.Clamp(Environment.ProcessorCount, 1, 8).ToString(),
                "-ojf", "-of", outBase, "-pp", "-nfa", "--dtw", model.DtwPreset,
            ]);
            // Lets the program find the shared libraries unpacked beside it.
            if (!OperatingSystem.IsWindows())
                psi.Environment["LD_LIBRARY_PATH"] = Path.GetDirectoryName(exe) +
                    (Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") is { Length: > 0 } ld ? ":" + ld : "");
            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("whisper-cli didn't start.");
            using var reg = ct.Register(() => FFmpeg.TryKill(proc));
            var outTask = proc.StandardOutput.ReadToEndAsync(CancellationToken.None);
            string lastError = "";
            while (await proc.StandardError.ReadLineAsync(CancellationToken.None) is { } line)
            {
                // "whisper_print_progress_callback: progress =  40%"
                var m = Regex.Match(line, @"progress =\s*(\d+)%");
                if (m.Success) progress.Report(int.Parse(m.Groups[1].Value) / 100.0);
                else if (line.Trim().Length > 0) lastError = line.Trim();
            }
            await proc.WaitForExitAsync(CancellationToken.None);
            await outTask;
            ct.ThrowIfCancellationRequested();
            // whisper-cli exits 0 on some errors, so the JSON file is what counts.
            if (proc.ExitCode != 0 || !File.Exists(outBase + ".json"))
                throw new InvalidOperationException($"Whisper failed (exit {proc.ExitCode}): {lastError}");

            var transcript = Parse(await File.ReadAllBytesAsync(outBase + ".json", ct), language,
                (new FileInfo(wav).Length - 44) / 32000.0);
            progress.Report(1);
            return transcript;
        }
        finally
        {
            foreach (var f in new[] { wav, outBase + ".json" })
                try { File.Delete(f); } catch { }
        }
    }

    /// <summary>
    /// whisper-cli's full JSON: <c>result.language</c>, <c>transcription[]</c> with
    /// <c>offsets.from/to</c> (ms), <c>text</c> and <c>tokens[]{text, offsets, p, t_dtw}</c>
    /// (<c>t_dtw</c> in 10 ms units, -1 without DTW). A token starting with a space starts a word;
    /// special tokens like [_BEG_] are skipped.
    /// </summary>
    private static Transcript Parse(byte[] json, string? language, double duration)
    {
        // Token texts are raw bytes, so one UTF-8 character can be split over two tokens: each
        // byte is read as one Latin-1 character and a whole word is decoded as UTF-8 once.
        using var doc = JsonDocument.Parse(Encoding.Latin1.GetString(json));
        static string Utf8(string s) => Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(s));
        var root = doc.RootElement;
        var segments = new List<TranscriptSegment>();
        foreach (var seg in root.GetProperty("transcription").EnumerateArray())
        {
            double segStart = seg.GetProperty("offsets").GetProperty("from").GetDouble() / 1000;
            double segEnd = seg.GetProperty("offsets").GetProperty("to").GetDouble() / 1000;
            // (text, start from DTW or offsets, end from offsets, probabilities, has DTW)
            var words = new List<(string Text, double Start, double End, List<double> P, bool Dtw)>();
            var tokens = seg.TryGetProperty("tokens", out var t) ? t.EnumerateArray().ToList() : [];
            foreach (var tok in tokens)
            {
                string text = tok.GetProperty("text").GetString() ?? "";
                if (text.StartsWith("[_") && text.EndsWith("]")) continue;
                double dtw = tok.TryGetProperty("t_dtw", out var d) ? d.GetDouble() : -1;
                bool hasOffsets = tok.TryGetProperty("offsets", out var o);
                double from = hasOffsets ? o.GetProperty("from").GetDouble() / 1000 : segStart;
                double to = hasOffsets ? o.GetProperty("to").GetDouble() / 1000 : segEnd;
                double p = tok.TryGetProperty("p", out var pe) ? pe.GetDouble() : 0;
                if (words.Count == 0 || text.StartsWith(' '))
                    words.Add((text, dtw >= 0 ? dtw / 100 : from, to, [p], dtw >= 0));
                else
                {
                    var w = words[^1];
                    w.P.Add(p);
                    words[^1] = (w.Text + text, w.Start, to, w.P, w.Dtw);
                }
            }
            // DTW gives when each word starts; a word then lasts until the next one starts.
            var list = words.Select((w, i) => new TranscriptWord(Utf8(w.Text).Trim(), w.Start,
                    Math.Max(w.Start, w.Dtw ? (i + 1 < words.Count ? words[i + 1].Start : segEnd) : w.End),
                    w.P.Average()))
                .Where(w => w.Word.Length > 0).ToList();
            segments.Add(new TranscriptSegment(segments.Count, Utf8(seg.GetProperty("text").GetString() ?? "").Trim(),
                segStart, segEnd, "", list));
        }
        string lang = root.TryGetProperty("result", out var r) && r.TryGetProperty("language", out var l)
            ? l.GetString() ?? "" : language ?? "";
        return new Transcript(string.Join(" ", segments.Select(s => s.Text).Where(s => s.Length > 0)), lang,
            duration, segments);
    }

    /// <summary>Turns 0…1 download progress into whole percents, reported once each, in order.</summary>
    private sealed class Percent(Action<int> report) : IProgress<double>
    {
        private int _last = -1;
        public void Report(double value)
        {
            int p = (int)Math.Round(Math.Clamp(value, 0, 1) * 100);
            if (p != _last) report(_last = p);
        }
    }
}
