namespace VideoCut.Core.Speech;

/// <summary>
/// What happens to a clip's ORIGINAL soundtrack once the agent has laid a voice-over
/// over the captions it generated: keep playing under it, dropped to a low bed for the
/// voice to sit on, or silenced.
/// </summary>
public enum OriginalAudio
{
    /// <summary>The original plays lowered.</summary>
    Duck,

    /// <summary>The original is silenced.</summary>
    Mute,

    /// <summary>The original plays unchanged.</summary>
    Keep,
}
