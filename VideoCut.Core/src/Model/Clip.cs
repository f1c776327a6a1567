using System.Text.Json.Serialization;

namespace VideoCut.Core.Model;

/// <summary>A piecewise-linear volume keyframe: <see cref="Time"/> is timeline-absolute seconds,
/// <see cref="Gain"/> is a linear multiplier.</summary>
public sealed record VolumeKeyframe(double Time, double Gain);

/// <summary>Placement of media on a track.</summary>
public sealed class Clip {
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>Source asset; null for text clips.</summary>
    public Guid? MediaId { get; set; }

    /// <summary>Seconds, timeline-absolute.</summary>
    public double Start { get; set; }

    /// <summary>Seconds on the timeline (after speed is applied).</summary>
    public double Duration { get; set; }

    /// <summary>Seconds into the source where playback begins.</summary>
    public double InPoint { get; set; }

    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>1.0 = native size (uniform).</summary>
    public double Scale { get; set; } = 1.0;

    /// <summary>0–1.</summary>
    public double Opacity { get; set; } = 1.0;

    /// <summary>0–1 linear.</summary>
    public double Volume { get; set; } = 1.0;

    public bool Muted { get; set; }

    /// <summary>Piecewise-linear volume envelope. Null ⇒ no envelope.
    /// Time is timeline-absolute.</summary>
    public List<VolumeKeyframe>? VolumeKeyframes { get; set; }

    /// <summary>Source-playback multiplier (1 = normal). Source consumed = Duration × Speed.</summary>
    public double Speed { get; set; } = 1.0;

    /// <summary>Clip-edge fades in seconds (0 = none).</summary>
    public double FadeIn { get; set; }
    public double FadeOut { get; set; }

    /// <summary>Outgoing boundary effect onto the next same-track clip.</summary>
    public TransitionKind Transition { get; set; }

    /// <summary>Transition length in seconds.</summary>
    public double TransitionDuration { get; set; } = 0.5;

    /// <summary>Built-in grade preset name, or "None".</summary>
    public string Filter { get; set; } = "None";
    /// <summary>
    /// The defaults are the neutral values, so a new clip is ungraded: additive terms 0,
    /// multiplicative terms 1.
    /// </summary>
    public double Brightness { get; set; }       // -1..1
    public double Contrast { get; set; } = 1.0;
    public double Saturation { get; set; } = 1.0;
    public double Temperature { get; set; }     // -1..1, warm(+)/cool(−)
    public double BalanceR { get; set; } = 1.0; // channel gains, neutral = 1
    public double BalanceG { get; set; } = 1.0;
    public double BalanceB { get; set; } = 1.0;
    public double Exposure { get; set; }         // EV stops (neutral 0)
    public double Tint { get; set; }             // -1..1 green(-)/magenta(+) (neutral 0)
    public double OffsetR { get; set; }          // -1..1 lift/gain (neutral 0)
    public double OffsetG { get; set; }
    public double OffsetB { get; set; }
    public double Shadows { get; set; }          // -1..1 lifts dark regions (neutral 0)
    public double Midtones { get; set; } = 1.0;
    public double Highlights { get; set; } = 1.0;
    public double Blur { get; set; }             // gaussian sigma px (neutral 0)
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }

    /// <summary>Overlay text (empty when not a text clip).</summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// Text styling is only read for text clips but is stored on every clip.
    /// </summary>
    public double FontSize { get; set; } = 72;
    public string FontFamily { get; set; } = "Inter";
    public bool Bold { get; set; } = true;

    /// <summary>Text color.</summary>
    public string Color { get; set; } = "#FFFFFF";

    /// <summary>Color behind text (#RRGGBBAA).</summary>
    public string Background { get; set; } = "#00000000";

    /// <summary>
    /// Derived and left out of JSON. Example: Start 2, Duration 3 gives End 5. With Speed 2 the
    /// clip consumes 6 s of source.
    /// </summary>
    [JsonIgnore] public double End => Start + Duration;
    /// <summary>
    /// The range is half-open [Start, End). At time End this clip no longer counts, so the adjacent
    /// clip owns it. A zero-duration clip contains no time at all.
    /// </summary>
    public bool Contains(double time) => time >= Start && time < End;
    /// <summary>Seconds of source media the clip consumes.</summary>
    [JsonIgnore] public double SourceDuration => Duration * Speed;

    /// <summary>Source media time at an absolute timeline time (clamped only by caller/source length).</summary>
    public double SourceTimeAt(double timelineTime) => InPoint + (timelineTime - Start) * Speed;

    /// <summary>Duplicate with a fresh id.</summary>
    public Clip CloneWithNewId() {
        var c = (Clip)MemberwiseClone();
        c.Id = Guid.NewGuid();
        // Each keyframe is copied into a new list, so editing the clone's envelope leaves the
        // original untouched. A null envelope stays null.
        c.VolumeKeyframes = VolumeKeyframes is { } ks ? ks.Select(static k => k with { }).ToList() : null;
        return c;
    }
}
