using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace VideoCut.Core.Media;

/// <summary>
/// A playback decoder that owns an ffmpeg child which decodes at a fixed framerate and streams one
/// scaled frame at a time as raw BGRA over a pipe.
/// One reader thread fills a small ring and the UI repeatedly takes the frame nearest its play clock,
/// so slightly bursty decode doesn't block drawing.
/// </summary>
public sealed class VideoStream : IDisposable
{
    private readonly Process _proc;
    private readonly Thread _reader;
    /// <summary>
    /// The bound keeps at most six frames in memory, and the reader blocks on Add while all six are
    /// untaken.
    /// </summary>
    private readonly BlockingCollection<VideoFrame> _frames = new(boundedCapacity: 6);
    private volatile bool _disposed;
    private VideoFrame? _current;

    public string Path { get; }
    public double StartTime { get; }
    public double Fps { get; }
    public int Width { get; }
    public int Height { get; }
    public bool Ended { get; private set; }

    public VideoStream(string path, double startTime, double fps, int width, int height)
    {
        Path = path;
        StartTime = startTime;
        Fps = fps;
        Width = width;
        Height = height;

        var args = new List<string> { "-v", "error" };
        if (startTime > 0) args.AddRange(new[] { "-ss", FFmpeg.Inv(startTime) });
        args.AddRange(new[]
        {
            "-i", path, "-an", "-sn",
            "-vf", $"fps={FFmpeg.Inv(fps)},scale={width}:{height}:flags=bilinear",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-",
        });

        _proc = new Process { StartInfo = FFmpeg.StartInfo(FFmpeg.FFmpegPath, args) };
        _proc.Start();
        // stderr isn't consumed (frames come over stdout), so it must be drained or ffmpeg may block on a
        // full pipe partway through a long clip.
        _proc.ErrorDataReceived += static (_, _) => { };
        _proc.BeginErrorReadLine();

        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "VideoStream" };
        _reader.Start();
    }

    private void ReadLoop()
    {
        var stride = Width * Height * 4;
        var stream = _proc.StandardOutput.BaseStream;
        long index = 0;
        try
        {
            while (!_disposed)
            {
                // A new buffer per frame, because a queued frame keeps its array and reuse would
                // overwrite a frame the UI may still be drawing.
                var buf = new byte[stride];
                int got = 0;
                while (got < stride)
                {
                    int n = stream.Read(buf, got, stride - got);
                    if (n <= 0) break;
                    got += n;
                }
                // A partial final frame is discarded.
                if (got < stride) break; // EOF

                // The fps filter makes output constant-rate, so Time comes from the index. At 30
                // fps from 10s, index 15 is 10.5s.
                var frame = new VideoFrame
                {
                    Width = Width, Height = Height, Pixels = buf,
                    Time = StartTime + index / Fps,
                };
                index++;
                _frames.Add(frame); // blocks when full: backpressure from the 6-deep ring
            }
        }
        catch { }
        finally
        {
            // Runs on every exit, including Dispose killing ffmpeg. CompleteAdding lets waiting
            // TryTake calls stop once the ring is empty.
            Ended = true;
            try { _frames.CompleteAdding(); } catch { }
        }
    }

    /// <summary>
    /// The frame nearest the requested source time. Frames older than the requested time are skipped;
    /// when no newer frame arrives in time (decode stall or end of stream) the last frame is returned again.
    /// </summary>
    public VideoFrame? FrameAt(double sourceTime, int waitMs = 40)
    {
        var tolerance = 0.5 / Fps; // half a frame, so exact boundary times don't thrash
        // Advances while the current frame's span ends before the request. At 25 fps the tolerance
        // is 0.02: with current 1.00, a request at 1.03 advances (1.04 <= 1.05), and a request at
        // 1.01 keeps it.
        while (_current is null || _current.Time + 1.0 / Fps <= sourceTime + tolerance)
        {
            // The first frame gets three times the wait (120 ms by default) while the decoder
            // starts up.
            if (!_frames.TryTake(out var next, _current is null ? waitMs * 3 : waitMs)) break;
            _current = next;
            // Stops at the first frame that reaches the requested time, so playback never skips
            // ahead of the clock.
            if (next.Time + tolerance >= sourceTime) break;
        }
        return _current;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Killing ffmpeg ends the reader's Read. Draining the ring afterwards releases a reader
        // blocked on Add so it can see _disposed and exit.
        FFmpeg.TryKill(_proc);
        _proc.Dispose();
        while (_frames.TryTake(out _)) { }
    }
}
