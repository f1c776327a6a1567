/*
 * Streams the project's audio mix to an OpenAL output device for live monitoring. The constructor
 * opens the device, a context and one source once. Play stops any earlier run, then starts a
 * background thread that launches FFmpeg to render the mix from the given time as raw 48 kHz
 * stereo 16-bit PCM on its standard output. That thread keeps the AL buffers queued on the source,
 * refills those OpenAL reports as processed, restarts playback after an underrun, and raises
 * Started when the source first plays. Stop sets a shared flag, kills the process and waits for
 * the thread.
 */
using System.Diagnostics;
using Silk.NET.OpenAL;
using VideoCut.Core.Media;
using VideoCut.Core.Model;

namespace VideoCut.Core.Playback;

/// <summary>
/// Low-latency playback through an OpenAL device: one AL source fed by small ring buffers that
/// a feeder thread refills from the FFmpeg mixdown. This is only the live monitor.
/// </summary>
public sealed class AudioPlayer : IDisposable
{
    private const int SampleRate = 48_000;
    private const int BufferCount = 6;
    /// <summary>
    /// 48,000 frames/s × 2 channels × 2 bytes × 0.1 s = 19,200 bytes, so six buffers hold about 600
    /// ms ahead.
    /// </summary>
    private const int BufferBytes = 19_200;     // 100 ms of 48 kHz stereo s16

    private readonly ALContext _alc;
    private readonly AL _al;
    private readonly unsafe Device* _device;
    private readonly unsafe Context* _context;
    private uint _source;
    private Thread? _thread;
    private Process? _proc;
    /// <summary>
    /// Written by Stop on the caller's thread and polled by the feeder loop, hence volatile.
    /// </summary>
    private volatile bool _stop;
    public bool Available { get; }
    public string Error { get; }
    public event Action? Started;     // raised once the source starts playing.
    private float _volume = 1f;

    /// <summary>
    /// Any failure leaves Available false with the message in Error; Play, Volume and Dispose check
    /// Available before touching AL.
    /// </summary>
    public unsafe AudioPlayer()
    {
        try
        {
            _alc = ALContext.GetApi(true);
            _al = AL.GetApi(true);
            _device = _alc.OpenDevice(null);
            if (_device == null) throw new InvalidOperationException("No audio output device.");
            _context = _alc.CreateContext(_device, null);
            _alc.MakeContextCurrent(_context);
            _source = _al.GenSource();
            Available = true;
        }
        catch (Exception ex) { Error = ex.Message; Available = false; }
    }

    public float Volume
    {
        get => _volume;
        set
        {
            // Out-of-range values are clamped, e.g. 1.5 becomes 1, and the gain goes to the source
            // at once.
            _volume = Math.Clamp(value, 0f, 1f);
            if (Available) _al.SetSourceProperty(_source, SourceFloat.Gain, _volume);
        }
    }

    public void Play(Project snapshot, double from)
    {
        Stop();
        // Stop has already run, so returning here leaves audio silent when under 10 ms remain or
        // no audible clip ends after from.
        if (!Available || snapshot.Duration - from <= 0.01
            || !RenderGraphBuilder.AudibleClips(snapshot).Any(x => x.Clip.End > from)) return;
        _stop = false;
        _thread = new Thread(() => Run(snapshot, from)) { IsBackground = true, Name = "AudioPlayer" };
        _thread.Start();
    }

    private unsafe void Run(Project p, double from)
    {
        var graph = RenderGraphBuilder.BuildAudioMix(p, from);
        var args = new List<string> { "-hide_banner", "-v", "error" };
        args.AddRange(graph.InputArgs);
        args.AddRange(FFmpeg.FilterComplexArgs(graph.FilterText,
            Path.Combine(Path.GetTempPath(), "videocut-audio")));
        // This PCM layout must match the Stereo16 format and SampleRate passed to BufferData
        // below.
        args.AddRange(["-map", $"[{graph.AudioOut}]", "-f", "s16le", "-ac", "2", "-ar", SampleRate.ToString(), "pipe:1"]);

        var al = _al;
        var buffers = al.GenBuffers(BufferCount);
        try
        {
            _proc = new Process { StartInfo = FFmpeg.StartInfo(FFmpeg.FFmpegPath, args, false) };
            _proc.Start();
            // Reading stderr keeps FFmpeg from stalling on a full error pipe; the lines are
            // discarded.
            _proc.ErrorDataReceived += (_, _) => { };
            _proc.BeginErrorReadLine();
            var stream = _proc.StandardOutput.BaseStream;
            var buf = new byte[BufferBytes];
            // Every generated buffer starts idle; the queue holds buffers not currently queued on
            // the source.
            var idle = new Queue<uint>(buffers);
            bool started = false;
            bool eof = false;
            while (!_stop)
            {
                // BufferBytes is a multiple of 4 (one stereo s16 frame), so a refilled buffer
                // always holds whole frames; only EOF can leave a partial tail.
                al.GetSourceProperty(_source, GetSourceInteger.BuffersProcessed, out int done);
                if (done > 0)
                {
                    var un = new uint[done];
                    fixed (uint* p2 = un) al.SourceUnqueueBuffers(_source, done, p2);
                    foreach (var b in un) idle.Enqueue(b);
                }
                while (!eof && idle.Count > 0 && !_stop)
                {
                    // A short read happens only at end of stream and is still queued; a zero read
                    // marks EOF.
                    int read = ReadFull(stream, buf);
                    if (read <= 0) { eof = true; break; }
                    uint b = idle.Dequeue();
                    fixed (byte* pcm = buf)
                        al.BufferData(b, BufferFormat.Stereo16, pcm, read - read % 4, SampleRate);
                    al.SourceQueueBuffers(_source, [b]);
                }
                // A stopped source with queued buffers is restarted after an underrun; once the
                // stream has ended and all buffers have played, we are done.
                al.GetSourceProperty(_source, GetSourceInteger.SourceState, out int state);
                if (state != (int)SourceState.Playing && !_stop)
                {
                    al.GetSourceProperty(_source, GetSourceInteger.BuffersQueued, out int queued);
                    if (queued > 0) al.SourcePlay(_source);
                    else if (eof) break;
                }
                // Started is raised on this feeder thread, not the thread that called Play.
                if (!started && state == (int)SourceState.Playing) { started = true; Started?.Invoke(); }
                // A 10 ms poll is far shorter than the 100 ms each buffer plays.
                Thread.Sleep(10);
            }
        }
        catch { }
        finally
        {
            try
            {
                // Stopping the source first lets every queued buffer be unqueued, so the buffers
                // can be deleted.
                al.SourceStop(_source);
                al.GetSourceProperty(_source, GetSourceInteger.BuffersQueued, out int queued);
                if (queued > 0)
                {
                    var un = new uint[queued];
                    fixed (uint* p2 = un) al.SourceUnqueueBuffers(_source, queued, p2);
                }
                al.DeleteBuffers(buffers);
            }
            catch { }
            // FFmpeg is killed however the loop ended: stop request, end of stream or exception.
            if (_proc != null) FFmpeg.TryKill(_proc);
        }
    }

    private static int ReadFull(Stream s, byte[] buf)
    {
        int read = 0;
        while (read < buf.Length)
        {
            int n = s.Read(buf, read, buf.Length - read);
            if (n <= 0) break;
            read += n;
        }
        return read;
    }

    public void Stop()
    {
        _stop = true;
        if (_proc != null) FFmpeg.TryKill(_proc);
        // Join waits at most one second before the thread reference is dropped.
        _thread?.Join(1000);
        _thread = null;
        _proc?.Dispose();
        _proc = null;
    }

    public unsafe void Dispose()
    {
        // Stopping first ends the feeder thread's use of the source before it is deleted.
        Stop();
        if (!Available) return;
        _al.DeleteSource(_source);
        _alc.MakeContextCurrent(null);
        _alc.DestroyContext(_context);
        _alc.CloseDevice(_device);
    }
}
