/*
 * Installs and runs the Piper speech program and manages its voice models. The platform's release
 * archive is unpacked under Root. A voice catalogue is kept cached as voices.json, and single
 * voices are downloaded into VoicesDir. Every download goes through Download, which retries and
 * resumes partial files. Parsing the catalogue fills _catalog, used by Voices, and _files, which
 * DownloadVoiceAsync needs for the remote paths. Synthesis starts the program as a child process
 * with the text on standard input. Voice ids are catalogue keys, with or without a "piper:"
 * prefix.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using VideoCut.Core.Media;

namespace VideoCut.Core.Speech;

/// <summary>Downloads and runs the Piper neural TTS program and its voices.</summary>
public sealed class PiperTts : ITtsEngine
{
    public const string ReleaseBase = "https://github.com/rhasspy/piper/releases/download/2023.11.14-2/";
    public const string VoicesBase = "https://huggingface.co/rhasspy/piper-voices/resolve/main/";

    /// <summary>
    /// Null until a catalogue parses. Until then Voices lists only the voice files found on disk.
    /// </summary>
    private List<VoiceInfo>? _catalog;

    public string Name => "Piper";
    /// <summary>
    /// PIPER_DIR, when it yields a value, replaces the default folder. The program, the catalogue
    /// and the voices all live under this root.
    /// </summary>
    public static string Root => AppInfo.Env("PIPER_DIR") ?? Path.Combine(AppInfo.LocalDir, "piper");
    public static string VoicesDir => Path.Combine(Root, "voices");

    /// <summary>
    /// PIPER_URL replaces both download hosts: the program archive, the voice catalogue and the
    /// voices are then fetched from that one base URL (a mirror, or the local stand-in host).
    /// </summary>
    private static string Base(string real) =>
        AppInfo.Env("PIPER_URL") is { } url ? url.TrimEnd('/') + "/" : real;

    /// <summary>
    /// Checks the nested piper folder under Root, then Root itself, then a piper folder beside the
    /// application, and returns the first one that holds the program. Null makes Available false.
    /// </summary>
    public static string? FindExe()
    {
        string exe = OperatingSystem.IsWindows() ? "piper.exe" : "piper";
        // The release archives have the program inside a "piper" folder.
        foreach (var candidate in new[] { Path.Combine(Root, "piper"), Root, Path.Combine(AppContext.BaseDirectory, "piper") })
        {
            string path = Path.Combine(candidate, exe);
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    public bool Available => FindExe() != null;

    /// <summary>
    /// Maps the OS and architecture to a release archive name. Windows on anything but x64, Linux
    /// on anything but x64 or Arm64, and any other OS all yield null, which makes CanInstall false.
    /// Every non-Arm64 Mac gets the x64 build.
    /// </summary>
    public static string? ReleaseAsset()
    {
        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture;
        if (OperatingSystem.IsWindows() && arch == System.Runtime.InteropServices.Architecture.X64)
            return "piper_windows_amd64.zip";
        if (OperatingSystem.IsLinux())
            return arch switch
            {
                System.Runtime.InteropServices.Architecture.X64 => "piper_linux_x86_64.tar.gz",
                System.Runtime.InteropServices.Architecture.Arm64 => "piper_linux_aarch64.tar.gz",
                _ => null,
            };
        if (OperatingSystem.IsMacOS())
            return arch == System.Runtime.InteropServices.Architecture.Arm64 ? "piper_macos_aarch64.tar.gz"
                                                                             : "piper_macos_x64.tar.gz";
        return null;
    }

    public static bool CanInstall => ReleaseAsset() != null;

    /// <summary>Downloads Piper and extracts it into the app folder.</summary>
    public static async Task InstallAsync(IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        string asset = ReleaseAsset()
            ?? throw new PlatformNotSupportedException("Piper has no build for this computer.");
        Directory.CreateDirectory(Root);
        // The ".part" suffix matters: DownloadAndExtract takes ".zip.part" as a zip and anything
        // else as a gzip tar.
        string archive = Path.Combine(Root, asset + ".part");

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        await DownloadAndExtract(http, Base(ReleaseBase) + asset, archive, Root, progress, ct);

        string? exe = FindExe();
        if (exe == null)
            throw new InvalidDataException("The Piper download didn't contain the program.");
        // Sets read, write and execute for the owner only, replacing any other permission bits, so
        // the program can be started.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite |
                UnixFileMode.UserExecute);
    }

    /// <summary>Downloads a release archive (.zip or .tar.gz) to <paramref name="archive"/> and unpacks it into <paramref name="root"/>.</summary>
    internal static async Task DownloadAndExtract(HttpClient http, string url, string archive, string root,
        IProgress<double>? progress, CancellationToken ct)
    {
        await Download(http, url, archive, progress, ct);
        try
        {
            if (archive.EndsWith(".zip.part"))
            {
                ZipFile.ExtractToDirectory(archive, root, overwriteFiles: true);
            }
            else
            {
                await using var fs = File.OpenRead(archive);
                await using var gz = new GZipStream(fs, CompressionMode.Decompress);
                await System.Formats.Tar.TarFile.ExtractToDirectoryAsync(gz, root,
                    overwriteFiles: true, ct);
            }
        }
        finally
        {
            // The archive is deleted whether extraction succeeds or throws.
            File.Delete(archive);
        }
    }

    internal static async Task Download(HttpClient http, string url, string path,
        IProgress<double>? progress, CancellationToken ct, int attempts = 5)
    {
        Exception? last = null;
        // Large downloads drop the connection now and then; resume from what
        // is already on disk instead of starting over every time.
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            // Each attempt measures what is already on disk, so bytes written by a failed attempt
            // become the resume offset.
            long offset = File.Exists(path) ? new FileInfo(path).Length : 0;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (offset > 0)
                    req.Headers.Range = new(offset, null);
                using var resp = await http.SendAsync(req,
                    HttpCompletionOption.ResponseHeadersRead, ct);
                // Our copy grew past what the server still has - start clean.
                if (offset > 0 && resp.StatusCode ==
                    System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    File.Delete(path);
                    // Uses up one attempt but skips the delay. The next pass finds no file and
                    // starts from zero.
                    continue;
                }
                resp.EnsureSuccessStatusCode();
                // A server that ignores the Range header answers 200 with the whole file. In that
                // case the file is rewritten from the start instead of appended.
                bool resuming = offset > 0
                    && resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
                if (!resuming)
                    offset = 0;
                // When resuming, Content-Length covers only the remaining bytes. Example: 40 MB
                // already on disk plus a 60 MB partial body gives a total of 100 MB, so progress
                // continues from 0.4.
                long total = (resp.Content.Headers.ContentLength ?? 0) + offset;
                progress?.Report(0.02);
                await using var stream = await resp.Content.ReadAsStreamAsync(ct);
                await using var dest = new FileStream(path,
                    resuming ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
                var buffer = new byte[1 << 20];
                long read = offset;
                while (true)
                {
                    int n = await stream.ReadAsync(buffer.AsMemory(), ct);
                    if (n == 0)
                        break;
                    await dest.WriteAsync(buffer.AsMemory(0, n), ct);
                    read += n;
                    // With no length header and nothing on disk, the total stays 0 and only the
                    // initial 0.02 is reported.
                    if (total > 0)
                        progress?.Report((double)read / total);
                }
                // A short body throws here, so the catch below retries and resumes from the bytes
                // already written.
                if (total > 0 && read != total)
                    throw new IOException($"Download ended at {read} of {total} bytes.");
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips the remaining retries.
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
                // The wait grows by 2 seconds per attempt: 2, 4, 6, 8 and 10 seconds with the
                // default five attempts. It also runs after the final attempt, and the token can
                // cancel it.
                await Task.Delay(TimeSpan.FromSeconds(2 * (attempt + 1)), ct);
            }
        }
        throw last!;
    }

    // ---------- voices ----------

    private static string CatalogPath => Path.Combine(Root, "voices.json");

    public IReadOnlyList<VoiceInfo> Voices
    {
        get
        {
            // The cached file is tried on first read. If parsing fails, _catalog stays null and
            // the next read tries again.
            if (_catalog == null)
                TryLoadCatalog();
            var installed = InstalledVoiceKeys();
            if (_catalog == null)
            {
                // No catalog yet - surface what's on disk as-is.
                return installed.Select(k => new VoiceInfo($"piper:{k}", "piper", NameOf(k),
                    LangOf(k), LangOf(k), QualityOf(k), true, 0)).ToList();
            }
            // Copies each record with Installed taken from disk, so the stored catalogue keeps
            // Installed false.
            var list = _catalog.Select(v => v with { Installed = installed.Contains(KeyOf(v)) }).ToList();
            // A voice the user added by hand won't be in the catalog - show it too.
            list.AddRange(installed.Where(k => list.All(v => KeyOf(v) != k))
                .Select(k => new VoiceInfo($"piper:{k}", "piper", NameOf(k), LangOf(k), LangOf(k),
                    QualityOf(k), true, 0)));
            return list;
        }
    }

    private static string KeyOf(VoiceInfo v) => v.Id[6..];   // strip "piper:"

    /// <summary>
    /// Keys are split as language-name-quality. "en_GB-alan-medium" gives en_GB, alan and medium. A
    /// key with no dash gives the whole key as both language and name, and an empty quality.
    /// </summary>
    private static string LangOf(string key) => key.Split('-')[0];

    private static string NameOf(string key) => key.Split('-').ElementAtOrDefault(1) ?? key;

    private static string QualityOf(string key) => key.Split('-').ElementAtOrDefault(2) ?? "";

    /// <summary>
    /// A voice counts only when both the model and its .onnx.json settings exist.
    /// DownloadVoiceAsync writes the model as .part and renames it last, so a half-downloaded voice
    /// is not listed.
    /// </summary>
    public static HashSet<string> InstalledVoiceKeys()
    {
        if (!Directory.Exists(VoicesDir))
            return new();
        return Directory.GetFiles(VoicesDir, "*.onnx")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(k => File.Exists(Path.Combine(VoicesDir, k + ".onnx.json")))
            .ToHashSet()!;
    }

    /// <summary>
    /// Any read or parse error is swallowed and the previous catalogue stays as it was.
    /// </summary>
    private void TryLoadCatalog()
    {
        try
        {
            if (File.Exists(CatalogPath))
                ParseCatalog(File.ReadAllText(CatalogPath));
        }
        catch { /* fall back to files */ }
    }

    /// <summary>Loads the voice list (cached copy first, internet when stale).</summary>
    public async Task LoadCatalogAsync(CancellationToken ct = default)
    {
        // The catalog barely changes - reuse a copy for a week.
        if (File.Exists(CatalogPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(CatalogPath)
            < TimeSpan.FromDays(7))
        {
            // A fresh cache that fails to parse falls through to a new download.
            TryLoadCatalog();
            if (_catalog != null)
                return;
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        string json = await http.GetStringAsync(Base(VoicesBase) + "voices.json", ct);
        // Parsed before it is saved, so a response that fails to parse throws without overwriting
        // the cached file.
        ParseCatalog(json);
        Directory.CreateDirectory(Root);
        await File.WriteAllTextAsync(CatalogPath, json, ct);
    }

    /// <summary>
    /// Maps each catalogue key to the remote relative paths of its model and settings file. It
    /// stays empty until a catalogue parses.
    /// </summary>
    private Dictionary<string, (string onnx, string config)> _files = new();

    private void ParseCatalog(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<VoiceInfo>();
        var files = new Dictionary<string, (string, string)>();
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            string key = prop.Name;             // en_GB-alan-medium
            var v = prop.Value;
            var lang = v.GetProperty("language");
            string? onnxRel = null, cfgRel = null;
            long size = 0;
            // If several .onnx entries appear, the last one seen wins, along with its size.
            foreach (var f in v.GetProperty("files").EnumerateObject())
            {
                if (f.Name.EndsWith(".onnx"))
                {
                    onnxRel = f.Name;
                    size = f.Value.GetProperty("size_bytes").GetInt64();
                }
                else if (f.Name.EndsWith(".onnx.json"))
                    cfgRel = f.Name;
            }
            // An entry missing either file is left out of both the voice list and _files.
            if (onnxRel == null || cfgRel == null)
                continue;
            files[key] = (onnxRel, cfgRel);
            string nameEn = lang.GetProperty("name_english").GetString() ?? "";
            string? country = lang.TryGetProperty("country_english", out var c)
                ? c.GetString() : null;
            list.Add(new VoiceInfo(
                Id: "piper:" + key,
                Engine: "piper",
                Name: v.GetProperty("name").GetString() ?? key,
                LanguageCode: lang.GetProperty("code").GetString() ?? "",
                LanguageName: country is { Length: > 0 } ? $"{nameEn} ({country})" : nameEn,
                Quality: v.GetProperty("quality").GetString() ?? "",
                Installed: false,
                SizeBytes: size));
        }
        // Both fields change only after the whole document has parsed, so a malformed catalogue
        // throws before touching the previous state.
        _files = files;
        _catalog = list.OrderBy(v => v.LanguageName).ThenBy(v => QualityRank(v.Quality))
            .ThenBy(v => v.Name).ToList();
    }

    /// <summary>
    /// Puts medium before high and high before low; any other quality sorts last. This ranking also
    /// orders DefaultVoice's choices.
    /// </summary>
    private static int QualityRank(string q) => q switch
    {
        "medium" => 0, "high" => 1, "low" => 2, _ => 3,
    };

    /// <summary>Downloads one voice (model + its settings file).</summary>
    public async Task DownloadVoiceAsync(string key, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        if (key.StartsWith("piper:", StringComparison.Ordinal))
            key = key[6..];
        // Remote paths come only from the catalogue, so it is loaded first, from the cache or the
        // network.
        if (_files.Count == 0)
            await LoadCatalogAsync(ct);
        if (!_files.TryGetValue(key, out var f))
            throw new ArgumentException($"Unknown Piper voice '{key}'.");
        Directory.CreateDirectory(VoicesDir);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        // The small settings file goes straight to its final name. The model goes to a .part file
        // and is renamed only when complete. A failed model download leaves the .part file, and
        // the next call resumes from it.
        await Download(http, Base(VoicesBase) + f.config,
            Path.Combine(VoicesDir, key + ".onnx.json"), null, ct);
        string onnx = Path.Combine(VoicesDir, key + ".onnx");
        await Download(http, Base(VoicesBase) + f.onnx, onnx + ".part", progress, ct);
        File.Move(onnx + ".part", onnx, overwrite: true);
    }

    /// <summary>A sensible default voice for a narration language family.</summary>
    public VoiceInfo? DefaultVoice(string family) =>
        Voices.Where(v => v.Family == family.ToLowerInvariant())
            .OrderByDescending(v => v.Installed)
            .ThenBy(v => QualityRank(v.Quality))
            .ThenByDescending(v => v.LanguageCode is "en_US" or "es_ES" or "pt_BR" or "fr_FR" or "de_DE")
            .FirstOrDefault();

    public async Task SynthesizeAsync(string text, string voice, double speed, string outputWav,
        CancellationToken ct)
    {
        string exe = FindExe() ?? throw new InvalidOperationException(
            "The Piper voice engine isn't installed yet.");
        if (voice.StartsWith("piper:", StringComparison.Ordinal))
            voice = voice[6..];
        // The prefix is stripped first, so the model name is the bare catalogue key.
        string model = Path.Combine(VoicesDir, voice + ".onnx");
        if (!File.Exists(model))
            throw new InvalidOperationException($"The voice '{voice}' isn't downloaded yet.");

        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
        };
        // The length scale is the inverse of speed: 1.25 gives 0.8. Speeds outside 0.5–2 are
        // clamped first, so 4 gives 0.5.
        foreach (var arg in new[]
        {
            "--model", model,
            "--output_file", outputWav,
            "--length_scale", FFmpeg.Inv(1.0 / Math.Clamp(speed, 0.5, 2.0)),
            "--sentence_silence", "0.15",
        }) psi.ArgumentList.Add(arg);
        // Adds the program's folder to the library search path that Linux dynamic loaders read.
        if (!OperatingSystem.IsWindows())
            psi.Environment["LD_LIBRARY_PATH"] = Path.GetDirectoryName(exe)!;

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Piper didn't start.");
        // Cancellation kills the process. The waits below ignore the token so the process is
        // always reaped, and the token is checked only after exit.
        using var reg = ct.Register(() => FFmpeg.TryKill(proc));

        // Both output pipes are drained while input is written, so a full pipe buffer can't stall
        // the process.
        var errTask = proc.StandardError.ReadToEndAsync(CancellationToken.None);
        var outTask = proc.StandardOutput.ReadToEndAsync(CancellationToken.None);
        // Line breaks become spaces and the text is sent as one line ending in a newline. Closing
        // stdin then marks the end of input.
        await proc.StandardInput.WriteAsync(text.Replace('\r', ' ').Replace('\n', ' ').Trim() + "\n");
        proc.StandardInput.Close();
        await proc.WaitForExitAsync(CancellationToken.None);
        await outTask;
        ct.ThrowIfCancellationRequested();
        // A zero exit that produced no file is also treated as a failure. Only the last line of
        // stderr goes into the message.
        if (proc.ExitCode != 0 || !File.Exists(outputWav))
        {
            string err = await errTask;
            throw new InvalidOperationException(
                $"Piper failed (exit {proc.ExitCode}): {err.Trim().Split('\n').LastOrDefault()}");
        }
    }
}
