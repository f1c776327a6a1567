using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http.Json;

namespace VideoCut.Core.Media;

/// <summary>
/// Downloads a GPL build of FFmpeg into the app's user-install directory (no administrator rights needed).
///
/// Release discovery: the latest release of BtbN's FFmpeg-Builds is queried and the newest stable
/// `ffmpeg-nX.Y-latest-win64-gpl-X.Y.zip` asset is picked by version. The moving master zip is the
/// fallback for when no such asset is found or the API is unreachable.
/// </summary>
public static class FFmpegInstaller
{
    private const string ReleaseApi = "https://api.github.com/repos/BtbN/FFmpeg-Builds/releases/latest";
    private const string Fallback = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

    public static bool CanAutoInstall =>
        OperatingSystem.IsWindows() && Environment.Is64BitOperatingSystem;

    /// <summary>
    /// The best Windows x64 GPL zip the release publishes: the latest `nX.Y` stable series,
    /// else master.
    /// </summary>
    public static async Task<string> ResolveDownloadUrlAsync(HttpClient http, CancellationToken ct = default)
    {
        var env = AppInfo.Env("FFMPEG_URL");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        try
        {
            using var doc = JsonDocument.Parse(await http.GetStringAsync(ReleaseApi, ct));
            var newest = doc.RootElement.GetProperty("assets").EnumerateArray()
                .Select(a => (Name: a.GetProperty("name").GetString() ?? "",
                              Url: a.GetProperty("browser_download_url").GetString() ?? ""))
                .Select(a => (a.Name, a.Url, V: StableVersion(a.Name)))
                .Where(a => a.V is not null)
                .OrderByDescending(a => a.V)
                .FirstOrDefault();
            return newest.Url is { Length: > 0 } ? newest.Url : Fallback;
        }
        catch
        {
            return Fallback;
        }
    }

    /// <summary>`ffmpeg-n7.1-latest-win64-gpl-7.1.zip` → 7.1; dated/master/shared builds → null.</summary>
    public static Version? StableVersion(string assetName)
    {
        var m = Regex.Match(assetName, @"^ffmpeg-n(\d+)\.(\d+)-latest-win64-gpl-\d+\.\d+\.zip$");
        return m.Success ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : null;
    }

    /// <summary>
    /// Downloads and installs the build. <paramref name="progress"/> is 0…1 while downloading.
    /// </summary>
    public static async Task InstallAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("VideoCut-Desktop", "0.13"));
        var url = await ResolveDownloadUrlAsync(http, ct);

        var zip = Path.Combine(Path.GetTempPath(), $"videocut-ffmpeg-{Guid.NewGuid():N}.zip");
        try
        {
            using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength ?? -1;
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(zip);
                var buffer = new byte[64 * 1024];
                long read = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                    read += n;
                    if (total > 0) progress?.Report(Math.Min(0.99, read / (double)total));
                }
            }

            InstallFromZip(zip, FFmpeg.UserInstallDir);
            FFmpeg.Reset();
            progress?.Report(1);
        }
        finally
        {
            try { File.Delete(zip); } catch { }
        }
    }

    /// <summary>Extracts ffmpeg, ffprobe and the licence from the zip. Everything else in the archive is skipped.</summary>
    public static void InstallFromZip(string zipPath, string targetDir)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var wanted = new[] { FFmpeg.Exe("ffmpeg"), FFmpeg.Exe("ffprobe") };
        var extracted = 0;

        Directory.CreateDirectory(targetDir);
        foreach (var entry in archive.Entries)
        {
            var name = entry.Name; // flattens ffmpeg-*/bin/ to the target root
            if (wanted.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                entry.ExtractToFile(Path.Combine(targetDir, name), overwrite: true);
                extracted++;
            }
            else if (name.Equals("LICENSE.txt", StringComparison.OrdinalIgnoreCase))
            {
                entry.ExtractToFile(Path.Combine(targetDir, "FFmpeg-LICENSE.txt"), overwrite: true);
            }
        }
        if (extracted < wanted.Length)
            throw new InvalidDataException("The downloaded archive doesn't contain ffmpeg and ffprobe.");
    }
}
