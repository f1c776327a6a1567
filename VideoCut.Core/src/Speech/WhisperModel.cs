namespace VideoCut.Core.Speech;

/// <summary>
/// A Whisper model file in the catalogue: its id, file name, label, size in bytes,
/// SHA-256 pin and DTW preset.
/// </summary>
public sealed record WhisperModel(
    string Id, string File, string Label, long Bytes, string Sha256, string DtwPreset)
{
    /// <summary>
    /// Decimal units: 1,500,000,000 bytes shows as 1.5 GB, 466,000,000 as 466 MB.
    /// </summary>
    public string SizeText => Bytes >= 1_000_000_000 ? $"{Bytes / 1e9:0.0} GB" : $"{Bytes / 1e6:0} MB";
    public string Title => $"{Label} · {SizeText}";
}
