using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VideoCut.Core.Media;

/// <summary>
/// Peak-bucket computation for <see cref="Waveform"/>: memoized per path in
/// memory; persisted to disk too when a cache dir is configured
/// (<see cref="CacheDir"/>). Every disk step is best-effort.
/// </summary>
public static class WaveformCache {
    /// <summary>
    /// One task per path string for the process lifetime. A null result, from failure or silence,
    /// stays memoized and is never retried, even if the file changes.
    /// </summary>
    static readonly ConcurrentDictionary<string, Task<Waveform?>> Jobs = new();

    /// <summary>Null disables persistence (computation-memoization only).</summary>
    public static string? CacheDir { get; set; }

    // Square-root amplitude curve mapped to 0..255.
    internal static byte Bucket(int p) => (byte)Math.Clamp(Math.Sqrt(Math.Min(p, 32767) / 32767.0) * 255.0, 0, 255);

    /// <summary>Sync accessor: cache hit → buckets now;
    /// miss → kick a background compute (once per path, disk-first) and
    /// call <paramref name="ready"/> on completion. Null when not ready or silent.</summary>
    public static Waveform? TryGet(string path, Action? ready = null) {
        // Under a race ConcurrentDictionary may run this factory twice. Only one task is stored,
        // but both computations run.
        var t = Jobs.GetOrAdd(path, static p => Task.Run(() => LoadOrComputeAsync(p)));
        if (t.IsCompletedSuccessfully) return t.Result;
        // Runs on a thread-pool thread even when the result is null. Callers that touch UI must
        // marshal back.
        if (ready is not null) t.ContinueWith(static (_, s) => ((Action)s!)(), ready, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return null;
    }

    /// <summary>Await (or join an in-flight compute of) the envelope; null for
    /// silent/missing.</summary>
    public static Task<Waveform?> GetAsync(string path) => Jobs.GetOrAdd(path, static p => Task.Run(() => LoadOrComputeAsync(p)));

    static string? CacheFile(string path) {
        if (CacheDir is null) return null;
        var fi = new FileInfo(path);
        // The key changes with the full path, size or last-write time, so an edited file gets a
        // new cache file. 24 hex chars keep 96 bits of the hash.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}"))).Substring(0, 24);
        return Path.Combine(CacheDir, key + ".peaks");
    }

    static async Task<Waveform?> LoadOrComputeAsync(string path) {
        try {
            if (!File.Exists(path)) return null;
            var cache = CacheFile(path);
            if (cache is not null && File.Exists(cache))
                return new Waveform { Peaks = await File.ReadAllBytesAsync(cache) };
            var peaks = await ComputeAsync(path);
            if (peaks is null) return null;
            if (cache is not null) {
                Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
                // Written under a name of its own and moved into place, so two computes of one path
                // never write the same file and a reader never sees half of it.
                var part = cache + "." + Guid.NewGuid().ToString("N");
                await File.WriteAllBytesAsync(part, peaks);
                File.Move(part, cache, true);
            }
            return new Waveform { Peaks = peaks };
        } catch {
            return null;
        }
    }

    // Decodes to mono 8 kHz s16le and takes the peak of every 80 samples
    // (100 buckets/s). A sample split across two reads is joined via the held byte.
    public static async Task<byte[]?> ComputeAsync(string path, CancellationToken ct = default) {
        var args = new[] { "-v", "error", "-i", path, "-vn", "-sn", "-ac", "1", "-ar", "8000", "-f", "s16le", "-" };
        using var proc = new Process { StartInfo = FFmpeg.StartInfo(FFmpeg.FFmpegPath, args, false) };
        proc.Start();
        // Stderr is read and discarded so the decoder cannot block on a full pipe.
        proc.ErrorDataReceived += (_, _) => { }; // drain stderr
        proc.BeginErrorReadLine();
        using var reg = ct.Register(() => FFmpeg.TryKill(proc));
        var stream = proc.StandardOutput.BaseStream;
        var peaks = new List<byte>();
        var buf = new byte[80 * 512];
        int peak = 0, count = 0, hold = -1;
        int n;
        while ((n = await stream.ReadAsync(buf, ct)) > 0) {
            int i = 0;
            // s16le is little-endian: the held byte is the low half and buf[0] the high half.
            if (hold >= 0) { Add((short)(hold | buf[0] << 8)); i = 1; hold = -1; }
            for (; i + 1 < n; i += 2) Add(BitConverter.ToInt16(buf, i));
            if (i < n) hold = buf[i];
            void Add(short s) {
                // Taking Abs as int lets -32768 become 32768; Bucket clamps it. Example: peak 8192
                // maps to sqrt(0.25)×255, byte 127.
                var a = Math.Abs((int)s); if (a > peak) peak = a;
                if (++count == 80) { peaks.Add(Bucket(peak)); peak = 0; count = 0; }
            }
        }
        // The trailing partial bucket is kept: 250 samples give 4 buckets.
        if (count > 0) peaks.Add(Bucket(peak));
        await proc.WaitForExitAsync();
        // No decoded samples counts as silent, hence null; a decoder that failed partway gives
        // no envelope either.
        return peaks.Count == 0 || proc.ExitCode != 0 ? null : peaks.ToArray();
    }
}
