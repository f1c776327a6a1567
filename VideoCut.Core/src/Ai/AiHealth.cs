namespace VideoCut.Core.Ai;

/// <summary>Backend health, with its service and model catalogs.</summary>
public sealed record AiHealth(bool Available, List<string> Services, List<string> Models,
    bool GpuAvailable, string Version);
