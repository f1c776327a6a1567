/*
 * Speaks English text through ffmpeg's flite filter. The text goes into a temporary file, which
 * ffmpeg reads as a lavfi input and renders to a 22050 Hz mono WAV, retimed with atempo when
 * needed. Availability is probed once and shared by every instance.
 */
using VideoCut.Core.Media;

namespace VideoCut.Core.Speech;

/// <summary>Offline English voices built into ffmpeg (the "flite" filter). Not
/// natural, but installs nothing and always works.</summary>
public sealed class FliteTts : ITtsEngine
{
    /// <summary>
    /// Null until the first read of Available. After that it never changes for the life of the
    /// process.
    /// </summary>
    private static bool? _available;

    public string Name => "Built-in (basic)";

    public bool Available
    {
        get
        {
            _available ??= Check();
            return _available.Value;
        }
    }

    private static bool Check()
    {
        try
        {
            if (!FFmpeg.IsAvailable)
                return false;
            byte[] output = FFmpeg.RunAsync(FFmpeg.FFmpegPath, new[] { "-hide_banner", "-filters" }).GetAwaiter().GetResult();
            // The spaces on both sides match flite as a whole word in the filter listing.
            return System.Text.Encoding.UTF8.GetString(output).Contains(" flite ");
        }
        catch { return false; }
    }

    public IReadOnlyList<VoiceInfo> Voices => Available
        ? new[] { "slt", "kal", "awb", "rms" }
            .Select(v => new VoiceInfo("flite:" + v, "flite", v, "en_US", "English (basic)", "basic", true, 0))
            .ToList()
        : new List<VoiceInfo>();

    public async Task SynthesizeAsync(string text, string voice, double speed, string outputWav,
        CancellationToken ct)
    {
        // An id without the "flite:" prefix falls back to the slt voice.
        string v = voice.StartsWith("flite:", StringComparison.Ordinal) ? voice[6..] : "slt";
        string txt = Path.Combine(Path.GetTempPath(), $"videocut-flite-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(txt, text, ct);
        try
        {
            // A speed within 0.01 of 1 adds no atempo. Other speeds are clamped to 0.5–2 first, so
            // 3.0 is rendered at 2.
            string? atempo = Math.Abs(speed - 1) > 0.01 ? FFmpeg.Inv(Math.Clamp(speed, 0.5, 2)) : null;
            // The textfile path sits inside a filter string - keep it unambiguous.
            var raw = new List<string> { "-v", "error", "-y", "-f", "lavfi", "-i",
                "flite=textfile='" + txt.Replace("\\", "/").Replace(":", "\\:")
                + "':voice=" + v };
            if (atempo != null)
                raw.AddRange(new[] { "-af", "atempo=" + atempo });
            raw.AddRange(new[] { "-ar", "22050", "-ac", "1", outputWav });
            await FFmpeg.RunAsync(FFmpeg.FFmpegPath, raw, ct);
        }
        finally
        {
            // Runs even when ffmpeg fails or is cancelled.
            File.Delete(txt);
        }
    }
}
