namespace VideoCut.Core.Media;

/// <summary>
/// Mp3 and Wav hold audio only; only Mp4 carries video.
/// </summary>
public enum ExportFormat { Mp4, Mp3, Wav }
public enum ExportQuality { Draft, Standard, High }
