using VideoCut.Core.Ai;

namespace VideoCut.Core.Speech;

/// <summary>
/// The local text-to-speech facade.
/// </summary>
/// <remarks>
/// Three engines, registered in order of how we'd like to pick the winner:
/// Piper (real, on-device, robot-free), the VideoCut AI Backend's clone
/// voices (real, but needs the server), and Flite (robotic, but works out of
/// the box - the honest last resort).  A language maps to a voice family
/// (vi, en, ...) and the best engine wins.
/// </remarks>
public sealed class TtsService
{
    /// <summary>
    /// Case-insensitive, so "English" and "ENGLISH" both match. Names not listed here fall through
    /// to the locale split at the end of LanguageFamily.
    /// </summary>
    private static readonly Dictionary<string, string> LanguageNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["english"] = "en", ["vietnamese"] = "vi", ["spanish"] = "es", ["french"] = "fr",
        ["german"] = "de", ["italian"] = "it", ["portuguese"] = "pt", ["japanese"] = "ja",
        ["korean"] = "ko", ["chinese"] = "zh", ["chinese (simplified)"] = "zh",
        ["hindi"] = "hi", ["arabic"] = "ar", ["russian"] = "ru", ["indonesian"] = "id",
        ["thai"] = "th", ["turkish"] = "tr", ["dutch"] = "nl", ["polish"] = "pl",
        ["ukrainian"] = "uk", ["czech"] = "cs", ["swedish"] = "sv", ["greek"] = "el",
        ["hungarian"] = "hu", ["romanian"] = "ro"
    };

    /// <summary>The AI backend's clone-voice engine.</summary>
    public ITtsEngine Backend { get; }

    /// <summary>The on-device Piper neural engine.</summary>
    public PiperTts Piper { get; } = new();

    /// <summary>The offline fallback engine.</summary>
    public FliteTts Flite { get; } = new();

    /// <summary>Creates the service; the backend engine reaches the server through <paramref name="client"/>.</summary>
    public TtsService(Func<AiBackendClient> client, Func<bool> online)
    {
        Backend = new BackendTts(client, online);
    }

    /// <summary>All engines, best first.</summary>
    public IEnumerable<ITtsEngine> Engines => new ITtsEngine[] { Piper, Backend, Flite };

    /// <summary>All voices the installed engines can actually use, best first within a language.</summary>
    public IReadOnlyList<VoiceInfo> ReadyVoices
    {
        get
        {
            // Piper voices count only once installed and backend voices only while that engine is
            // available. Flite voices are always listed.
            var piper = Piper.Available
                ? Piper.Voices.Where(v => v.Installed)
                : Enumerable.Empty<VoiceInfo>();
            var backend = Backend.Available
                ? Backend.Voices : Enumerable.Empty<VoiceInfo>();
            return piper.Concat(backend).Concat(Flite.Voices).ToList();
        }
    }

    /// <summary>
    /// The best voice for a language: a Piper voice for that language if installed, then the
    /// backend's clone voice (female by default), then Flite.
    /// </summary>
    public VoiceInfo? VoiceFor(string language)
    {
        string family = LanguageFamily(language);
        var ready = ReadyVoices;
        // Ranks medium above high and any other quality last. OrderBy is stable, so ties keep
        // their ReadyVoices order.
        var bestPiper = ready.Where(v => v.Engine == "piper" && v.Family == family)
            .OrderBy(v => v.Quality == "medium" ? 0 : v.Quality == "high" ? 1 : 2).FirstOrDefault();
        // Yields null when no engine has a voice in the family, for example for a language name
        // that isn't in the table.
        return bestPiper
               ?? ready.FirstOrDefault(v => v.Engine == "backend" && v.Family == family && v.Name == "female")
               ?? ready.FirstOrDefault(v => v.Engine == "flite" && v.Family == family);
    }

    /// <summary>Render <paramref name="text"/> with the voice <paramref name="voiceId"/>.</summary>
    public async Task SynthesizeAsync(string text, string voiceId, double speed, string outputWav, CancellationToken ct)
    {
        // The engine is the text before the first colon, so "piper:x" picks Piper. An id with an
        // unknown prefix throws here.
        ITtsEngine engine = voiceId.Split(':')[0] switch
        {
            "piper" => Piper,
            "backend" => Backend,
            "flite" => Flite,
            _ => throw new ArgumentException($"Unknown voice '{voiceId}'.")
        };
        // Checked before the output directory is created, so a rejected call writes nothing to
        // disk.
        if (!engine.Available)
        {
            throw new InvalidOperationException($"{engine.Name} isn't available.");
        }

        // GetFullPath gives a bare file name a directory, so GetDirectoryName has something to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputWav))!);
        await engine.SynthesizeAsync(text, voiceId, speed, outputWav, ct);
    }

    /// <summary>Language name or code to a voice family.</summary>
    public static string LanguageFamily(string language)
    {
        // Null, empty or whitespace-only input defaults to English.
        if (string.IsNullOrWhiteSpace(language))
        {
            return "en";
        }

        // Trimmed before the lookup so " english " still hits the table.
        language = language.Trim();
        if (LanguageNames.TryGetValue(language, out var code))
        {
            return code;
        }

        // "en-US" -> "en", "zh-CN" -> "zh". Underscored locales too.
        return language.Split('-', '_')[0].ToLowerInvariant();
    }
}
