namespace VideoCut.Core.Model;

/// <summary>An editor-only timeline-time annotation — never rendered.</summary>
public sealed class Marker {
    /// <summary>
    /// Markers get their own id, so identical Time and Label pairs stay distinct.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public double Time { get; set; }
    public string Label { get; set; } = "";
}
