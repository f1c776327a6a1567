namespace VideoCut.Core.Media;

/// <summary>
/// Memoized per-source loudness envelope — one uint8 amplitude bucket per 10 ms,
/// 0..255, taken as the MAX of the int16 sample magnitudes in that window.
/// The bucketing maps linear amplitude through a square-root curve.
/// </summary>
public sealed class Waveform {
    /// <summary>10 ms buckets per second.</summary>
    public const int BucketsPerSecond = 100;

    /// <summary>One uint8 (0–255) per 10 ms bucket across the whole asset.</summary>
    public required byte[] Peaks { get; init; }

    /// <summary>Normalized amplitude (0..1) of the loudest bucket overlapping the
    /// [<paramref name="from"/>, <paramref name="to"/>] seconds — the max across the
    /// span, never a mean.</summary>
    public double PeakBetween(double from, double to) {
        // Example: from 1.234, to 1.236 gives i0 123.
        int i0 = Math.Max(0, (int)(from * BucketsPerSecond));
        // i1 is ceil(123.6) = 124, so one bucket. At least one bucket is always scanned even when
        // to ≤ from. A span past the end scans nothing and returns 0.
        int i1 = Math.Min(Peaks.Length, Math.Max(i0 + 1, (int)Math.Ceiling(to * BucketsPerSecond)));
        byte peak = 0;
        for (int i = i0; i < i1; i++) if (Peaks[i] > peak) peak = Peaks[i];
        return peak / 255.0;
    }
}
