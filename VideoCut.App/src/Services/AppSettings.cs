using VideoCut.Core.Ai;

namespace VideoCut.App.Services;

/// <summary>What the app remembers between runs (settings.json in the roaming data folder).</summary>
public sealed class AppSettings
{
    /// <summary>Playback volume, 0..1.</summary>
    public double Volume { get; set; } = 1;
    public string? LastImportDir { get; set; }
    public string? LastExportDir { get; set; }
    public string AiBackendUrl { get; set; } = AiBackendClient.DefaultBaseUrl;
    public string? ChatModel { get; set; }
    public string? ImageModel { get; set; }
    public string? VideoModel { get; set; }
    /// <summary>The quatarel.cloud key entered at the top of the AI tab.</summary>
    public string QuataRelKey { get; set; } = "";
}
