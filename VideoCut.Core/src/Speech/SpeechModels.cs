namespace VideoCut.Core.Speech;

/// <summary>A line of narration: when it should be said and what it says.</summary>
public sealed record SpeechSegment(double Start, double End, string Text);

/// <summary>
/// One piece actually put on the track, in timeline seconds.
/// </summary>
public sealed record PlacedPiece(Guid ClipId, double Target, double Start, double End, double Speed, string Text)
{
    /// <summary>How late this piece starts after where it was meant to — the audible cost of speeding up.</summary>
    public double Drift => Start - Target;
}

/// <summary>What the sync pass did, in terms of the timeline, for the result report.</summary>
public sealed record SyncReport(List<PlacedPiece> Pieces, string TrackName)
{
    /// <summary>
    /// Max throws on an empty sequence, so an empty track reports zero drift.
    /// </summary>
    public double MaxDrift => Pieces.Count == 0 ? 0 : Pieces.Max(p => p.Drift);
    /// <summary>
    /// The 1.001 margin keeps speeds that are 1.0 give or take rounding from counting as sped up.
    /// </summary>
    public int SpedUp => Pieces.Count(p => p.Speed > 1.001);
    /// <summary>
    /// Drift up to 0.05s counts as on target.
    /// </summary>
    public string Summary =>
        $"{Pieces.Count} piece(s) on '{TrackName}'"
        + (SpedUp > 0 ? $", {SpedUp} sped up (max {Pieces.Max(p => p.Speed):0.00}×)" : "")
        + (MaxDrift > 0.05 ? $", latest piece starts {MaxDrift:0.0}s after its target" : ", all on target");
}
