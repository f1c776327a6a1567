namespace VideoCut.Core.Speech;

/// <summary>
/// A local text-to-speech engine. A generated text clip's audio IS the speech:
/// <see cref="SynthesizeAsync"/> renders WAV audio for a block of text, which the
/// audio mix reads like any sound file.
/// </summary>
public interface ITtsEngine
{
    string Name { get; }
    /// <summary>
    /// Name, Available and Voices are plain properties read without awaiting; only synthesis is
    /// asynchronous and cancellable.
    /// </summary>
    bool Available { get; }
    IReadOnlyList<VoiceInfo> Voices { get; }

    /// <summary>Write the spoken audio for `text` as WAV to `outputWav`. `speed` is the
    /// speaking-rate multiplier (1.0 = natural, >1 faster, 0.5-2.0).</summary>
    Task SynthesizeAsync(string text, string voice, double speed, string outputWav, CancellationToken ct);
}
