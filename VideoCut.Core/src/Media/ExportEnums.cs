namespace VideoCut.Core.Media;

/// <summary>
/// Container/codec choice for the export. Video (MP4) is the default.
/// Mp3 and Wav hold audio only; only Video carries video.
/// </summary>
public enum ExportFormat { Video, Mp3, Wav }
public enum ExportQuality { Draft, Standard, High }
