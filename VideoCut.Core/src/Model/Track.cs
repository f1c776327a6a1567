/*
 * Holds one timeline lane's clips, kind and mute, hide and lock flags.
 */
using System.Text.Json.Serialization;

namespace VideoCut.Core.Model;

public sealed class Track {
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    public List<Clip> Clips { get; set; } = new();

    public TrackKind Kind { get; set; }
    public bool Muted { get; set; }
    public bool Hidden { get; set; }
    public bool Locked { get; set; }

    /// <summary>
    /// Orders by Start only; List.Sort is unstable, so clips with equal starts may swap.
    /// </summary>
    public void SortClips() => Clips.Sort((a, b) => a.Start.CompareTo(b.Start));

    [JsonIgnore] public bool IsVisual => Kind is TrackKind.Video or TrackKind.Text;
}
