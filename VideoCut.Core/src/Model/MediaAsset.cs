using System.Text.Json.Serialization;
using System;

namespace VideoCut.Core.Model;

/// <summary>A media file known to the project. Clips reference assets by id.</summary>
public sealed class MediaAsset
{
    /// <summary>
    /// A fresh id is generated unless deserialization sets one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public MediaKind Kind { get; set; }
    public double Duration { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; }
    public bool HasAudio { get; set; }
    public bool HasVideo { get; set; }

    /// <summary>Container start time in seconds.</summary>
    public double StartTime { get; set; }

    /// <summary>
    /// Derived from Kind, so it is left out of the JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsVisual => Kind is MediaKind.Video or MediaKind.Image;
}
