/*
 * Builds one colour grade per clip from the clip's own settings combined with a named preset, then
 * expresses it two ways: as an ffmpeg `lutrgb`/`colorchannelmixer` fragment and as a Skia colour
 * filter. `For` produces the `Grade`. `Curve` is the single per-channel tone function, and both
 * the ffmpeg expression and the Skia lookup tables reproduce it. The 3×3 colour matrix is applied
 * after the curve in both outputs. The identity checks on `Grade` let each output drop any stage
 * that would leave pixels unchanged.
 */
using System.Text;
using SkiaSharp;
using VideoCut.Core.Model;

namespace VideoCut.Core.Rendering;

/// <summary>Colour grading shared by the live preview and the export.
/// Each saturation preset is desaturation · sepia mix · colour cast · orange–teal split toning
/// under one brightness/contrast/gain curve so colour control remains
/// independent of the preset. Every applied Clip property participates too. SkiaSharp paints the
/// preview with the same recipe, and <see cref="FfmpegFilters"/> emits the exact
/// <c>lutrgb</c>+<c>colorchannelmixer</c> chain, so exported pixels match the preview.</summary>
public static class ColorGrade
{
    /// <summary>One look recipe. All presets are expressed in one RGB graph — a brightness/contrast/gain
    /// curve plus a saturation/colour mix — so the preview and export agree.</summary>
    public readonly record struct Grade(
        double Brightness, double Contrast, double[] Gains, double[] Matrix, double[] Offsets,
        double Shadows = 0, double Highlights = 1, double Gamma = 1)
    {
        /// <summary>
        /// True only when shadows are 0, highlights 1 and gamma 1, each within 0.0001; `Curve` and
        /// `Expr` then skip the normalise/lift/gamma stage entirely.
        /// </summary>
        public bool ToneIsIdentity => Math.Abs(Shadows) < 0.0001 && Math.Abs(Highlights - 1) < 0.0001
            && Math.Abs(Gamma - 1) < 0.0001;
        public bool CurveIsIdentity => Math.Abs(Brightness) < 0.0001 && Math.Abs(Contrast - 1) < 0.0001
            && Gains.All(g => Math.Abs(g - 1) < 0.0001) && Offsets.All(o => Math.Abs(o) < 0.0001)
            && ToneIsIdentity;
        /// <summary>
        /// Compares each entry with `Identity` by index, so `Matrix` needs exactly nine entries.
        /// </summary>
        public bool MatrixIsIdentity => Matrix.Select((v, i) => Math.Abs(v - ColorGrade.Identity[i])).Max() < 0.0001;
        public bool IsIdentity => CurveIsIdentity && MatrixIsIdentity;
    }

    /// <summary>brightness · contrast · gains[3] · rgb mix matrix[9]</summary>
    public static Grade For(Clip c)
    {
        var p = PresetFor(c.Filter);
        // The preset's temperature is added before clamping, so a clip at 0.8 plus a preset at
        // 0.45 ends at 1.
        double temperature = Math.Clamp(c.Temperature + p.Temperature, -1, 1);
        double tint = Math.Clamp(c.Tint, -1, 1);
        // Exposure is in stops: +1 doubles every gain and -3 gives one eighth.
        double exposure = Math.Pow(2, Math.Clamp(c.Exposure, -3, 3));
        // Temperature shifts red up and blue down by up to 20%, with green nearly unchanged; tint
        // cuts green by up to 20% and lifts red and blue by 10%. With balance 1, exposure 0,
        // temperature 1 and tint 0, the gains are 1.2, 1.03 and 0.8.
        var gains = new[]
        {
            c.BalanceR * exposure * (1 + 0.20 * temperature) * (1 + 0.10 * tint),
            c.BalanceG * exposure * (1 + 0.03 * temperature) * (1 - 0.20 * tint),
            c.BalanceB * exposure * (1 - 0.20 * temperature) * (1 + 0.10 * tint),
        };
        // The preset matrix times the saturation matrix means a pixel is desaturated first and
        // then mixed by the preset. The product is floored at 0, so negative saturation gives grey
        // instead of inverted colour.
        var matrix = Multiply(p.Matrix, SaturationMatrix(Math.Max(0, c.Saturation * p.Saturation)));
        return new Grade(c.Brightness + p.Brightness, Math.Max(0, c.Contrast * p.Contrast), gains,
            matrix, [c.OffsetR, c.OffsetG, c.OffsetB], Math.Clamp(c.Shadows, -.5, .5),
            Math.Clamp(c.Highlights, .2, 2), Math.Clamp(c.Midtones, .2, 5));
    }
    /// <summary>
    /// Rebuilds the full grade; true as soon as the curve or the matrix differs from identity.
    /// </summary>
    public static bool HasGrade(Clip c) => !For(c).IsIdentity;

    public static byte Curve(Grade g, int ch, int v)
    {
        // Gains scale the 0–255 input, offsets and brightness are in 0–1 units scaled by 255, and
        // contrast pivots on 127.5. With v=200, gain 1, contrast 1.2 and no offset or brightness:
        // (200−127.5)·1.2+127.5 = 214.5, which stores 215.
        double value = (v * g.Gains[ch] + g.Offsets[ch] * 255 - 127.5) * g.Contrast + 127.5 + g.Brightness * 255;
        if (!g.ToneIsIdentity)
        {
            double normalized = Math.Clamp(value / 255, 0, 1);
            // Highlights scale the level, and shadows lift the dark end with weight (1−n): shadows
            // 0.2 turns n=0 into 0.2 and leaves n=1 unchanged. The exponent 1/Gamma then brightens
            // midtones for Gamma > 1, e.g. Gamma 2 maps 0.25 to 0.5.
            normalized = Math.Clamp(normalized * g.Highlights + g.Shadows * (1 - normalized), 0, 1);
            value = 255 * Math.Pow(normalized, 1 / g.Gamma);
        }
        // Halves round away from zero, then the result is clamped into a byte.
        return (byte)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0, 255);
    }

    /// <summary>
    /// Per-pixel evaluation of the same recipe: the curve is applied per channel, then the matrix;
    /// results are clamped but not rounded.
    /// </summary>
    public static (double R, double G, double B) Apply(Grade g, int r, int gr, int b)
    {
        double cr = Curve(g, 0, r), cg = Curve(g, 1, gr), cb = Curve(g, 2, b);
        var m = g.Matrix;
        return (Math.Clamp(m[0] * cr + m[1] * cg + m[2] * cb, 0, 255),
                Math.Clamp(m[3] * cr + m[4] * cg + m[5] * cb, 0, 255),
                Math.Clamp(m[6] * cr + m[7] * cg + m[8] * cb, 0, 255));
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in filter strings whatever the locale;
    /// up to eight decimals are kept and trailing zeros dropped.
    /// </summary>
    private static string I(double v) => v.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>ffmpeg filter fragment: lutrgb applies brightness/contrast per channel, then
    /// colorchannelmixer applies the saturation/preset mix — the same order Skia uses.</summary>
    public static string FfmpegFilters(Clip c)
    {
        var g = ColorGrade.For(c);
        string Expr(int ch)
        {
            // The same arithmetic as `Curve`, written as an ffmpeg expression in which `val` is
            // the channel's input value.
            string inner = $"((val*{I(g.Gains[ch])}+{I(g.Offsets[ch] * 255)}-127.5)*{I(g.Contrast)}+127.5+{I(g.Brightness * 255)})";
            if (!g.ToneIsIdentity)
            {
                // `norm` is pasted into the formula twice as text, so the clip is evaluated twice
                // per value.
                string norm = "clip(" + inner + "/255,0,1)";
                inner = $"(255*pow(clip({norm}*{I(g.Highlights)}+{I(g.Shadows)}*(1-{norm}),0,1),{I(1 / g.Gamma)}))";
            }
            // Single quotes keep the commas inside the expression from being read as filter-chain
            // separators.
            return "'clip(round(" + inner + "),0,255)'";
        }
        var sb = new StringBuilder();
        // Each fragment begins with a comma so it can be appended to an existing chain; a grade
        // equal to identity yields an empty string.
        if (!g.CurveIsIdentity)
        {
            sb.Append($",lutrgb=r={Expr(0)}:g={Expr(1)}:b={Expr(2)}");
        }
        if (!g.MatrixIsIdentity)
        {
            var m = g.Matrix;
            sb.Append($",colorchannelmixer=rr={I(m[0])}:rg={I(m[1])}:rb={I(m[2])}:gr={I(m[3])}:gg={I(m[4])}:gb={I(m[5])}:br={I(m[6])}:bg={I(m[7])}:bb={I(m[8])}");
        }
        return sb.ToString();
    }

    /// <summary>The same recipe as an SKColorFilter for the Skia preview.</summary>
    public static SKColorFilter? SkiaFilter(Clip c)
    {
        var g = ColorGrade.For(c);
        if (g.IsIdentity)
        {
            return null;
        }
        SKColorFilter? curve = null, matrix = null;
        if (!g.CurveIsIdentity)
        {
            // The alpha table is the identity 0…255, and the three colour tables hold `Curve`
            // evaluated for every possible input byte.
            curve = SKColorFilter.CreateTable(System.Linq.Enumerable.Range(0, 256).Select(v => (byte)v).ToArray(),
                Bytes(0), Bytes(1), Bytes(2));
        }
        if (!g.MatrixIsIdentity)
        {
            // The 3×3 matrix is padded to Skia's 4×5 layout, with zero translation and alpha
            // passed through unchanged.
            var m = g.Matrix.Select(v => (float)v).ToArray();
            matrix = SKColorFilter.CreateColorMatrix(new[]
            {
                m[0], m[1], m[2], 0, 0,
                m[3], m[4], m[5], 0, 0,
                m[6], m[7], m[8], 0, 0,
                0, 0, 0, 1, 0
            });
        }
        if (curve is null)
        {
            return matrix;
        }
        if (matrix is null)
        {
            return curve;
        }
        // Compose takes the outer filter first, so the curve runs before the matrix, the same
        // order as the ffmpeg chain.
        var combined = SKColorFilter.CreateCompose(matrix, curve);
        curve.Dispose();
        matrix.Dispose();
        return combined;

        byte[] Bytes(int ch) => Enumerable.Range(0, 256).Select(v => Curve(g, ch, v)).ToArray();
    }
    /// <summary>
    /// Moves each entry part of the way from identity toward `m`; an amount of 0.45 goes 45% of the
    /// way.
    /// </summary>
    private static double[] Mix(double[] m, double amount) => m.Select((v, i) => Identity[i] + (v - Identity[i]) * amount).ToArray();
    private static double[] Multiply(double[] a, double[] b)
    {
        var r = new double[9];
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                // Row-major 3×3 product: entry (row, col) is row `row` of `a` dotted with column
                // `col` of `b`.
                r[row * 3 + col] = a[row * 3] * b[col] + a[row * 3 + 1] * b[3 + col] + a[row * 3 + 2] * b[6 + col];
            }
        }
        return r;
    }
    /// <summary>
    /// Uses Rec. 709 luma weights. At s=0 every row equals the weights, giving grey; s=1 gives
    /// identity; s&gt;1 pushes colours away from grey.
    /// </summary>
    private static double[] SaturationMatrix(double s) =>
    [
        .2126 + .7874 * s, .7152 - .7152 * s, .0722 - .0722 * s,
        .2126 - .2126 * s, .7152 + .2848 * s, .0722 - .0722 * s,
        .2126 - .2126 * s, .7152 - .7152 * s, .0722 + .9278 * s,
    ];

    private static readonly double[] Identity = [1, 0, 0, 0, 1, 0, 0, 0, 1];
    private static readonly double[] Sepia = [.393, .769, .189, .349, .686, .168, .272, .534, .131];
    private static readonly double[] TealOrange = [1.08, -.04, -.04, -.02, 1.02, 0, -.06, .02, 1.04];

    /// <summary>
    /// The first entry, "None", doubles as the fallback in `PresetFor`.
    /// </summary>
    public static readonly ColorPreset[] Presets =
    [
        new("None", Identity, 0, 1, 1, 0),
        new("Vivid", Identity, 0, 1.12, 1.45, 0),
        new("Warm", Identity, 0, 1, 1.08, .45),
        new("Cool", Identity, 0, 1, 1, -.45),
        new("Cinematic", TealOrange, -.02, 1.15, .85, -.10),
        new("Faded", Identity, .07, .78, .75, 0),
        new("Vintage", Mix(Sepia, .45), .03, .9, 1, .15),
        new("Sepia", Sepia, 0, 1, 1, 0),
        new("Mono", Identity, 0, 1.08, 0, 0),
        new("Noir", Identity, -.04, 1.45, 0, 0),
    ];
    /// <summary>
    /// Matching ignores case; a null or unknown name returns `Presets[0]`.
    /// </summary>
    public static ColorPreset PresetFor(string? name) =>
        Presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ?? Presets[0];
}
