using System.Globalization;
using VideoCut.Core.Model;

namespace VideoCut.App;

/// <summary>How times and media are written in the UI.</summary>
public static class Format
{
    /// <summary>
    /// Timecodes show frames (m:ss:ff) instead of hundredths (m:ss.hh); the time under the
    /// preview toggles it for the whole app.
    /// </summary>
    public static bool ShowFrames { get; set; }

    public static string Timecode(double t, double fps)
    {
        t = Math.Max(0, t);
        var minutes = (int)(t / 60);
        var seconds = t - minutes * 60;
        if (!ShowFrames)
            return FormattableString.Invariant($"{minutes}:{Math.Floor(seconds * 100 + 1e-6) / 100:00.00}");
        var frames = (int)Math.Round(t * fps);
        var perSecond = (int)Math.Round(fps);
        return $"{frames / perSecond / 60}:{frames / perSecond % 60:00}:{frames % perSecond:00}";
    }

    /// <summary>A length for people: 0:05, 1:30, 1:02:03.</summary>
    public static string Duration(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return t.TotalHours >= 1
            ? t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    }

    /// <summary>What a media file is, for its row in the Media bin.</summary>
    public static string Kind(MediaAsset a) => a.Kind switch
    {
        MediaKind.Video => $"Video · {Duration(a.Duration)} · {a.Width}×{a.Height}",
        MediaKind.Audio => $"Audio · {Duration(a.Duration)}",
        _ => $"Image · {a.Width}×{a.Height}",
    };
}
