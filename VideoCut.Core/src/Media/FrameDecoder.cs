using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SkiaSharp;

namespace VideoCut.Core.Media;

/// <summary>One decoded video frame as tightly packed BGRA.</summary>
public sealed class VideoFrame
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required byte[] Pixels { get; init; }  // Width*Height*4, BGRA premultiplied
    /// <summary>Approximate source time in seconds.</summary>
    public double Time { get; init; }

    public SKBitmap ToBitmap()
    {
        var info = new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bmp = new SKBitmap(info);
        // The copy writes Pixels straight into the bitmap buffer, so Pixels must be exactly
        // Width*Height*4 bytes in the same premultiplied BGRA layout.
        Marshal.Copy(Pixels, 0, bmp.GetPixels(), Pixels.Length);
        return bmp;
    }
}

/// <summary>
/// One-shot decoding of sources to BGRA frames and JPEG thumbnails, one ffmpeg run per call.
/// </summary>
public static class FrameDecoder
{

    /// <summary>
    /// Fits inside maxW × maxH, downscaling only — never distorts, never exceeds either bound.
    /// </summary>
    public static (int W, int H) FitSize(int srcW, int srcH, int maxW, int maxH)
    {
        if (srcW <= 0 || srcH <= 0) return (Even(maxW), Even(maxH));
        // Example: 3840x2160 into 1280x720 gives scale 0.333 and 1280x720; 1000x500 into 1920x1080
        // stays 1000x500 because the scale is capped at 1 below.
        var scale = Math.Min((double)maxW / srcW, (double)maxH / srcH);
        scale = Math.Min(scale, 1.0);
        // Rounding and then Even can drop one pixel, and Max(2, ...) keeps each side at least 2
        // for very thin sources.
        return (Math.Max(2, Even((int)Math.Round(srcW * scale))),
                Math.Max(2, Even((int)Math.Round(srcH * scale))));
    }
    /// <summary>
    /// Rounds down to even, so 721 becomes 720.
    /// </summary>
    private static int Even(int v) => v - (v % 2); // yuv420 needs even dims

    /// <summary>
    /// Decodes one frame at <paramref name="time"/> scaled to <paramref name="width"/> × <paramref name="height"/>.
    /// <c>-frames:v 1</c> stops the decode after the first frame.
    /// </summary>
    public static async Task<VideoFrame?> DecodeFrameAsync(
        string path, double time, int width, int height, CancellationToken ct = default)
    {
        var args = new List<string> { "-v", "error" };
        // Time 0 or below adds no seek and decodes from the first frame.
        if (time > 0) args.AddRange(new[] { "-ss", FFmpeg.Inv(time) });
        args.AddRange(new[]
        {
            "-i", path, "-frames:v", "1", "-an", "-sn",
            "-vf", $"scale={width}:{height}:flags=bilinear",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-",
        });

        var data = await FFmpeg.RunAsync(FFmpeg.FFmpegPath, args, ct);
        // Each retry steps 0.25s back, so a request at 1.0 tries 0.75, 0.5, 0.25 and then 0. The
        // returned frame's Time is the time that finally decoded, not the one asked for.
        if (data.Length < width * height * 4)
        {
            // Requested at-or-past the last decodable frame (streams can end slightly before the
            // container duration): step back 0.25s and try again until a frame comes out.
            if (time > 0.1)
                return await DecodeFrameAsync(path, Math.Max(0, time - 0.25), width, height, ct);
            return null;
        }

        // Only the first width*height*4 bytes are kept, so Pixels always matches the size that
        // ToBitmap copies.
        return new VideoFrame
        {
            Width = width,
            Height = height,
            Pixels = data[..(width * height * 4)],
            Time = time,
        };
    }

    /// <summary>
    /// JPEG thumbnail of the frame at <paramref name="time"/>, scaled to <paramref name="width"/> with the
    /// aspect ratio kept.
    /// </summary>
    public static Task<byte[]> ThumbnailJpegAsync(string path, double time, int width, CancellationToken ct = default)
    {
        var args = new List<string> { "-v", "error" };
        if (time > 0) args.AddRange(new[] { "-ss", FFmpeg.Inv(time) });
        // A height of -2 keeps the aspect ratio and rounds the height to an even number.
        args.AddRange(new[]
        {
            "-i", path, "-frames:v", "1", "-an",
            "-vf", $"scale={width}:-2",
            "-q:v", "4", "-f", "image2pipe", "-vcodec", "mjpeg", "-",
        });
        return FFmpeg.RunAsync(FFmpeg.FFmpegPath, args, ct);
    }
}
