using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using SkiaSharp;
using VideoCut.Core.Model;

namespace VideoCut.Core.Media;

/// <summary>
/// Metadata probing through ffprobe.
/// </summary>
public static class MediaProbe
{
    /// <summary>
    /// Extension alone does not make an image; Parse also checks format_name.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif", ".tif", ".tiff",
    };

    /// <summary>The media types the importer accepts.</summary>
    public static readonly string[] SupportedExtensions =
    {
        ".mp4", ".mov", ".mkv", ".webm", ".avi", ".m4v", ".wmv", ".flv", ".mts", ".m2ts",
        ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".opus", ".wma",
        ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif", ".tif", ".tiff",
    };

    public static async Task<MediaAsset> ProbeAsync(string path, CancellationToken ct = default)
    {
        var json = await FFmpeg.RunAsync(
            FFmpeg.FFprobePath,
            new[] { "-v", "error", "-print_format", "json", "-show_streams", "-show_format", path },
            ct);
        return Parse(path, json);
    }

    public static MediaAsset Parse(string path, byte[] ffprobeJson)
    {
        // The document is disposed on return, so every value is copied into the asset before then.
        using var doc = JsonDocument.Parse(ffprobeJson);
        var root = doc.RootElement;

        var asset = new MediaAsset
        {
            Path = Path.GetFullPath(path),
            Name = Path.GetFileName(path),
        };

        JsonElement? videoStream = null, audioStream = null;
        if (root.TryGetProperty("streams", out var streams))
        {
            foreach (var s in streams.EnumerateArray())
            {
                var codecType = s.TryGetProperty("codec_type", out var t) ? t.GetString() : null;
                // Cover art is a video stream flagged attached_pic (audio files embed it as video),
                // not motion media — ignore it so audio files don't probe as image.
                bool attachedPic = s.TryGetProperty("disposition", out var d)
                    && d.TryGetProperty("attached_pic", out var p) && p.GetInt32() == 1;
                // Only the first video and the first audio stream count; later streams are
                // ignored.
                if (codecType == "video" && videoStream is null && !attachedPic) videoStream = s;
                else if (codecType == "audio" && audioStream is null) audioStream = s;
            }
        }

        asset.HasVideo = videoStream is not null;
        asset.HasAudio = audioStream is not null;

        if (videoStream is { } vs)
        {
            asset.Width = vs.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
            asset.Height = vs.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
            asset.FrameRate = ParseRate(vs, "avg_frame_rate");
            // avg_frame_rate can be "0/0", which ParseRate turns into 0, so r_frame_rate is the
            // fallback.
            if (asset.FrameRate <= 0) asset.FrameRate = ParseRate(vs, "r_frame_rate");
            // Portrait phone footage stores 1920x1080 plus display rotation. ffmpeg auto-rotates on decode,
            // so preview frames, exports, and thumbnails display upright; the asset has to present that
            // same shape.
            var rotation = Rotation(vs);
            // A rotation of 180 keeps the stored width and height.
            if (rotation == 90 || rotation == 270) (asset.Width, asset.Height) = (asset.Height, asset.Width);
        }

        // ffprobe gives duration as a string. A missing or unparseable value becomes 0, which
        // fails the duration check below unless the asset is an image. When "format" is absent,
        // fmt is an undefined element, so later reads check ValueKind first.
        asset.Duration = ParseDouble(root.TryGetProperty("format", out var fmt)
            && fmt.TryGetProperty("duration", out var dur) ? dur.GetString() : null);
        // A stream's timestamps don't have to start at 0, so the start time is kept beside Duration,
        // not folded in.
        if (fmt.ValueKind == JsonValueKind.Object
            && fmt.TryGetProperty("start_time", out var st))
            asset.StartTime = Math.Max(0, ParseDouble(st.GetString()));

        // format_name is a comma-separated list (e.g. "png_pipe" for an image, but
        // "mov,mp4,m4a,3gp,3g2,mj2" for an MP4).
        var formatName = fmt.ValueKind == JsonValueKind.Object && fmt.TryGetProperty("format_name", out var fn)
            ? fn.GetString() ?? ""
            : "";
        // A .gif whose format_name contains "gif" is not counted as an image, so a GIF with a
        // video stream becomes Video. Any "_pipe" format or "image2" counts as an image whatever
        // the extension.
        var isImageFormat = (ImageExtensions.Contains(Path.GetExtension(path)) && !formatName.Contains("gif", StringComparison.Ordinal))
            || formatName.EndsWith("_pipe", StringComparison.Ordinal)
            || formatName == "image2";

        // An image always ends with Duration 0 and HasAudio false, whatever ffprobe reported. Kind
        // is chosen in the order Image, Video, Audio.
        if (isImageFormat && asset.HasVideo)
        {
            asset.Kind = MediaKind.Image;
            asset.Duration = 0;
            asset.HasAudio = false;
        }
        else if (asset.HasVideo) asset.Kind = MediaKind.Video;
        else if (asset.HasAudio) asset.Kind = MediaKind.Audio;
        else throw new InvalidDataException($"'{asset.Name}' has no audio or video streams.");

        // Images are exempt because their Duration was just forced to 0.
        if (asset.Kind != MediaKind.Image && asset.Duration <= 0)
            throw new InvalidDataException($"Could not determine the duration of '{asset.Name}'.");

        return asset;
    }

    /// <summary>Display rotation in degrees (0/90/180/270) — `tags.rotate`, or the rotation in the side data newer ffprobe builds emit instead.</summary>
    private static int Rotation(JsonElement v)
    {
        if (v.TryGetProperty("tags", out var tags) && tags.TryGetProperty("rotate", out var rot)
            && int.TryParse(rot.GetString(), out var r))
            return ((r % 360) + 360) % 360;
        // Side data carries rotation as a number, not a string. The first entry that has one wins.
        if (v.TryGetProperty("side_data_list", out var sides))
            foreach (var s in sides.EnumerateArray())
                if (s.TryGetProperty("rotation", out var rr) && rr.TryGetInt32(out var d))
                    return ((d % 360) + 360) % 360;
        return 0;
    }

    /// <summary>"30000/1001" → 29.97, "25/1" → 25, "0/0" → 0.</summary>
    private static double ParseRate(JsonElement s, string prop)
    {
        if (!s.TryGetProperty(prop, out var v)) return 0;
        var parts = (v.GetString() ?? "").Split('/');
        // A missing part, a non-number or a zero denominator all yield 0, and callers treat 0 as
        // unknown.
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den)
            && den > 0)
            return num / den;
        return 0;
    }

    private static double ParseDouble(string? s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
