using VideoCut.Core.Media;
using VideoCut.Core.Model;

namespace VideoCut.Core.Rendering;

/// <summary>Colour statistics of a clip's picture - per-channel mean and spread, plus black and
/// white points.</summary>
public sealed record ColorStats(double[] Mean, double[] Std, double[] Low, double[] High)
{
    /// <summary>Perceptual brightness of the average colour, 0..1.</summary>
    public double Luma => 0.2126 * Mean[0] + 0.7152 * Mean[1] + 0.0722 * Mean[2];

    /// <summary>
    /// This compares means only; spread is ignored.
    /// </summary>
    public double MeanDistance(ColorStats other) =>
        Enumerable.Range(0, 3).Average(i => Math.Abs(Mean[i] - other.Mean[i]));

    public override string ToString() =>
        $"mean RGB {Mean[0]:0.000}/{Mean[1]:0.000}/{Mean[2]:0.000}, spread {Std[0]:0.000}/{Std[1]:0.000}/{Std[2]:0.000}";
}

/// <summary>
/// Colour-matching: measure a clip's colour and set a clip's colour so a group of clips reads as
/// one. Matching is what you reach for when clips from two cameras don't agree, because cameras
/// are set up differently.
///
/// Can be measured on the grade the clip already carries: matching a clip that is already graded
/// is really a request to bring it in with the others, so it has to be measured after its grade,
/// not before.
/// </summary>
public static class ColorMatch
{
    /// <summary>
    /// Thumbnail-sized samples of the clip's picture. Small, because colour statistics don't need
    /// resolution and this reads several frames per clip.
    /// </summary>
    const int SampleW = 96, SampleH = 54;

    /// <summary>
    /// Statistics of the clip's colour, sampled over its visible part and, when
    /// <paramref name="graded"/> is true, measured after its colour grade.
    /// </summary>
    public static async Task<ColorStats> MeasureAsync(Project p, Clip c, bool graded,
        int frames = 6, CancellationToken ct = default)
    {
        var m = p.FindMedia(c.MediaId) ?? throw new InvalidOperationException(
            "Only video and image clips can be colour matched.");

        if (!m.IsVisual || !File.Exists(m.Path))
            throw new InvalidOperationException("Can't read " + m.Name + ".");

        // Sample across the visible part of the clip rather than wherever the playhead happens to
        // be, so the statistics describe the clip and not one instant in it.
        var times = m.Kind == MediaKind.Image
            ? new[] { 0.0 }
            : Enumerable.Range(0, frames)
                .Select(i => c.InPoint + c.SourceDuration * (i + 0.5) / frames).ToArray();

        var grade = graded ? ColorGrade.For(c) : (ColorGrade.Grade?)null;

        var values = new[] { new List<double>(), new List<double>(), new List<double>() };

        foreach (var t in times)
        {
            ct.ThrowIfCancellationRequested();
            var frame = await FrameDecoder.DecodeFrameAsync(m.Path, t, SampleW, SampleH, ct);
            // A frame that fails to decode is skipped, so the stats describe only the frames that
            // did decode.
            if (frame == null) continue;

            var px = frame.Pixels;
            // Each pixel is four bytes, and the bound skips a trailing partial pixel. Byte i+2
            // always lands in channel 0 and byte i in channel 2, so the stats' channel order is
            // the reverse of the first three bytes.
            for (var i = 0; i + 3 < px.Length; i += 4)
            {
                var b = px[i];
                var g = px[i + 1];
                var r = px[i + 2];

                // An identity grade is treated as ungraded, which skips the per-pixel Apply call.
                if (grade is { IsIdentity: false } g0)
                {
                    var (gr, gg, gb) = ColorGrade.Apply(g0, r, g, b);
                    values[0].Add(gr / 255.0);
                    values[1].Add(gg / 255.0);
                    values[2].Add(gb / 255.0);
                }
                else
                {
                    values[0].Add(r / 255.0);
                    values[1].Add(g / 255.0);
                    values[2].Add(b / 255.0);
                }
            }
        }

        // This is reached when every decode returned null, or when frames is zero or less for a
        // video.
        if (values[0].Count == 0)
            throw new InvalidOperationException("Couldn't read frames from " + m.Name + ".");

        var mean = values.Select(v => v.Average()).ToArray();
        // Population spread: it divides by the sample count, not count - 1.
        var std = values.Select((v, i) =>
            Math.Sqrt(v.Average(x => (x - mean[i]) * (x - mean[i])))).ToArray();
        // With 6 frames of 96x54 there are 31104 values per channel, so the 1% point is sorted
        // index round(0.01*31103) = 311. Each call sorts its own copy.
        var lo = values.Select(v => Percentile(v, 0.01)).ToArray();
        var hi = values.Select(v => Percentile(v, 0.99)).ToArray();

        return new ColorStats(mean, std, lo, hi);
    }

    /// <summary>
    /// Puts a clip's colour controls back to their neutral values.
    /// </summary>
    public static void ResetColor(Clip c)
    {
        c.Filter = "None";
        c.Brightness = 0;
        c.Contrast = 1;
        c.Saturation = 1;
        c.Temperature = 0;
        c.Exposure = 0;
        c.Tint = 0;
        c.BalanceR = c.BalanceG = c.BalanceB = 1;
        c.OffsetR = c.OffsetG = c.OffsetB = 0;
        c.Shadows = 0;
        c.Midtones = 1;
        c.Highlights = 1;
    }

    /// <summary>
    /// Sets a clip's colour so its statistics approach a reference, by setting the correction
    /// stage's balance and offset rather than the filters the creative looks use.
    /// </summary>
    /// <param name="strength">0 = no correction, 1 = full match.</param>
    public static void MatchTo(Clip c, ColorStats source, ColorStats reference, double strength = 1.0)
    {
        // Resetting first means the filter and other controls never stack on the new balance and
        // offset, and a previous match is replaced rather than compounded.
        ResetColor(c);

        // Linear fit per channel: new = k*x + b, with k from the spreads and b from the means.
        // The ratio is clamped - matching a dim clip to a bright one with a 6x gain would
        // manufacture noise, and the intent is a look you can still see, not a pile of colour
        // you can only measure.
        var k = new double[3];
        var b = new double[3];
        for (var ch = 0; ch < 3; ch++)
        {
            // A channel that is essentially flat (a deliberately monochrome camera) has almost no
            // spread to scale, so its slope has no meaning - it would come out several times too
            // hot. Don't touch it; perceptually it is already matching.
            var ratio = source.Std[ch] > 0.01 ? reference.Std[ch] / source.Std[ch] : 1d;
            ratio = Math.Clamp(ratio, 0.5, 2.0);
            // The offset uses the clamped ratio, so at full strength the mean still lands on the
            // reference unless the offset clamp cuts in. Example: mean 0.4, spread 0.1 against
            // 0.5, 0.15 gives ratio 1.5 and offset -0.1; at strength 0.5 that becomes k 1.25, b
            // -0.05.
            var offset = reference.Mean[ch] - source.Mean[ch] * ratio;

            // Strength blends towards "leave it alone" rather than re-measuring, which keeps
            // this pass single and the result predictable.
            k[ch] = 1d + (ratio - 1d) * strength;
            b[ch] = Math.Clamp(offset * strength, -0.5, 0.5);
        }

        c.BalanceR = k[0];
        c.BalanceG = k[1];
        c.BalanceB = k[2];
        c.OffsetR = b[0];
        c.OffsetG = b[1];
        c.OffsetB = b[2];
    }

    /// <summary>
    /// Sets a clip's colour so its extremes approach a reference - black to black, white to white.
    /// </summary>
    /// <remarks>
    /// The same linear fit as <see cref="MatchTo"/>, with endpoints read from the ±1% percentiles
    /// instead of mean and spread: the low point is lifted to 0.03 and the high point scaled to
    /// 0.97.
    /// </remarks>
    public static void AutoColor(Clip c, ColorStats source, double strength = 1.0)
    {
        ResetColor(c);

        var k = new double[3];
        var b = new double[3];
        for (var ch = 0; ch < 3; ch++)
        {
            var span = source.High[ch] - source.Low[ch];
            // 0.94 is 0.97 - 0.03. Example: low 0.1, high 0.8 gives gain 1.343 and offset -0.104,
            // which maps 0.8 to 0.97.
            var gain = span > 0.05 ? 0.94 / span : 1d;
            // Once the gain is clamped, the endpoints no longer land exactly on 0.03 and 0.97.
            gain = Math.Clamp(gain, 0.7, 2.2);
            var offset = 0.03 - source.Low[ch] * gain;

            k[ch] = 1d + (gain - 1d) * strength;
            b[ch] = Math.Clamp(offset * strength, -0.5, 0.5);
        }

        c.BalanceR = k[0];
        c.BalanceG = k[1];
        c.BalanceB = k[2];
        c.OffsetR = b[0];
        c.OffsetG = b[1];
        c.OffsetB = b[2];
    }

    /// <summary>True if the clip has any colour correction applied.</summary>
    public static bool HasCorrection(Clip c) =>
        Math.Abs(c.BalanceR - 1) > 1e-4 || Math.Abs(c.BalanceG - 1) > 1e-4 ||
        Math.Abs(c.BalanceB - 1) > 1e-4 ||
        Math.Abs(c.OffsetR) > 1e-4 || Math.Abs(c.OffsetG) > 1e-4 || Math.Abs(c.OffsetB) > 1e-4;

    internal static double Percentile(List<double> v, double q)
    {
        var sorted = v.OrderBy(x => x).ToList();
        // Nearest rank with no interpolation. An empty list would make the clamp bounds 0..-1 and
        // throw, so callers must pass values; MeasureAsync ensures this through its count check.
        var idx = (int)Math.Clamp(Math.Round(q * (sorted.Count - 1)), 0, sorted.Count - 1);
        return sorted[idx];
    }
}
