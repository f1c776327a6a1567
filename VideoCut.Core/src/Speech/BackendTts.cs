/*
 * Turns text into speech through the AI backend client. Availability comes from the injected
 * online check. Synthesis passes gender, language, speed and output path to the client's
 * text-to-speech call. The client and the online state are read through delegates on every use, so
 * a changed client or connection is picked up without rebuilding the engine.
 */
using VideoCut.Core.Ai;

namespace VideoCut.Core.Speech;

/// <summary>Speech voices served by the AI backend service. A last resort:
/// it needs the whole backend running.</summary>
public sealed class BackendTts : ITtsEngine
{
    private readonly Func<AiBackendClient> _client;
    private readonly Func<bool> _online;
    private static readonly string[] Langs = { "en", "es", "fr", "de", "it", "pt", "pl",
                                               "tr", "ru", "nl", "cs", "ar", "zh-cn",
                                               "ja", "hu", "ko", "hi" };

    public BackendTts(Func<AiBackendClient> client, Func<bool> online)
    {
        _client = client;
        _online = online;
    }

    public string Name => "Docker voice service";
    public bool Available => _online();

    /// <summary>
    /// Builds a new list on each read, pairing each of the 17 languages with a female and a male
    /// voice to give 34 entries.
    /// </summary>
    public IReadOnlyList<VoiceInfo> Voices => Langs.SelectMany(l =>
        new[] { "female", "male" }.Select(g => new VoiceInfo(
            $"backend:{g}:{l}", "backend", g, l, l + " (AI service)", "", true, 0)))
        .ToList();

    public Task SynthesizeAsync(string text, string voice, double speed, string outputWav, CancellationToken ct)
    {
        // "backend:female:en"
        var parts = voice.Split(':');
        // An id like "backend:male:de" yields gender "male" and language "de". Missing parts fall
        // back to "female" and "en".
        return _client().TextToSpeechAsync(text, outputWav,
            parts.ElementAtOrDefault(1) ?? "female",
            parts.ElementAtOrDefault(2) ?? "en", speed, ct);
    }
}
