using System.Text.Json.Serialization;

namespace VideoCut.Core.Model;

/// <summary>
/// Single source of truth. Time is float seconds from 0.
/// </summary>
public sealed class Project {
    public const int SchemaVersion = 1;
    /// <summary>
    /// New projects get the current schema. Deserialization overwrites this with the number stored
    /// in the file.
    /// </summary>
    public int Version { get; set; } = SchemaVersion;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Untitled project";

    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    /// <summary>
    /// SnapToFrame divides by this value. At 30 fps, 1.02 s snaps to 31/30 ≈ 1.0333 s. Zero makes
    /// snapping return NaN.
    /// </summary>
    public double Fps { get; set; } = 30.0;

    public List<Track> Tracks { get; set; } = new();

    /// <summary>Canvas fill behind/around all clips (#RRGGBB).</summary>
    public string BackgroundColor { get; set; } = "#000000";

    public List<MediaAsset> Media { get; set; } = new();

    /// <summary>Editor-only timeline bookmarks/annotations.</summary>
    public List<Marker> Markers { get; set; } = new();

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Computed overall duration: end of the last clip across all tracks (0 when empty).</summary>
    [JsonIgnore]
    public double Duration =>
        Tracks.SelectMany(t => t.Clips).Select(c => c.End).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Null id (text clips) yields null. With duplicate ids the first asset wins.
    /// </summary>
    public MediaAsset? FindMedia(Guid? id) => id is not null ? Media.FirstOrDefault(m => m.Id == id) : null;

    /// <summary>
    /// Tracks are searched in list order and the first match is returned. Returns null when no clip
    /// has the id.
    /// </summary>
    public (Track Track, Clip Clip)? FindClip(Guid clipId) {
        foreach (var t in Tracks) {
            foreach (var c in t.Clips) {
                if (c.Id == clipId) return (t, c);
            }
        }
        return null;
    }

    public Track? FindTrack(Guid id) => Tracks.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// Lazy: changing Tracks or Clips while enumerating throws.
    /// </summary>
    public IEnumerable<(Track Track, Clip Clip)> AllClips() =>
        Tracks.SelectMany(t => t.Clips.Select(c => (Track: t, Clip: c)));

    /// <summary>Snap a time value to the frame grid (round(t*fps)/fps).</summary>
    public double SnapToFrame(double t) => Math.Round(t * Fps) / Fps;
}
