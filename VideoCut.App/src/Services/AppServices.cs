using System.IO;
using System.Text.Json;
using VideoCut.Core;
using VideoCut.Core.Ai;
using VideoCut.Core.Playback;
using VideoCut.Core.Speech;
using VideoCut.Core.Storage;

namespace VideoCut.App.Services;

/// <summary>
/// The app's long-lived parts, made once at start and handed to every page: the project store,
/// the settings, sound output, voices and the two AI services.
/// </summary>
public sealed class AppServices : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string SettingsPath => Path.Combine(AppInfo.RoamingDir, "settings.json");

    public AppSettings Settings { get; }
    public ProjectStore Store { get; } = new();
    public AudioPlayer Audio { get; } = new();
    public TtsService Tts { get; }
    public AiBackendClient Ai { get; private set; }
    /// <summary>Set by the Audio tab's backend check; the backend's voices and speech follow it.</summary>
    public bool BackendOnline { get; set; }
    /// <summary>Speech recognition works: the AI backend answers or local Whisper is installed.</summary>
    public bool SpeechReady => BackendOnline || WhisperLocal.Ready;

    /// <summary>Its key and address are fixed when it is made, so a new key makes a new client.</summary>
    public QuataRelClient QuataRel { get; private set; }
    public bool HasQuataRelKey => QuataRel.HasKey;
    /// <summary>Raised after the key changed and <see cref="QuataRel"/> was replaced.</summary>
    public event Action? QuataRelChanged;

    private AppServices(AppSettings settings)
    {
        Settings = settings;
        Audio.Volume = (float)Math.Clamp(settings.Volume, 0, 1);
        Ai = new AiBackendClient(settings.AiBackendUrl);
        Tts = new TtsService(() => Ai, () => BackendOnline);
        QuataRel = NewQuataRel();
    }

    public static AppServices Create()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(SettingsPath))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Json);
        }
        catch (JsonException) { /* unreadable settings start over from the defaults */ }
        return new AppServices(settings ?? new AppSettings());
    }

    public void SaveSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Settings, Json));
    }

    public void SetAiBackendUrl(string url)
    {
        Settings.AiBackendUrl = url.Trim();
        var old = Ai;
        Ai = new AiBackendClient(Settings.AiBackendUrl);
        old.Dispose();
        BackendOnline = false;
        SaveSettings();
    }

    /// <summary>Stores the key (empty removes it) and reconnects with it.</summary>
    public void SetQuataRelKey(string key)
    {
        Settings.QuataRelKey = key.Trim();
        SaveSettings();
        var old = QuataRel;
        QuataRel = NewQuataRel();
        old.Dispose();
        QuataRelChanged?.Invoke();
    }

    /// <summary>VIDEOCUT_QUATAREL_URL points the app at another QuataRel host, such as a local one.</summary>
    private QuataRelClient NewQuataRel() => new(Settings.QuataRelKey, AppInfo.Env("QUATAREL_URL"));

    public void Dispose()
    {
        try { SaveSettings(); } catch (IOException) { }
        Audio.Dispose();
        Ai.Dispose();
        QuataRel.Dispose();
    }
}
