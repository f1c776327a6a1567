using VideoCut.Core.Model;

namespace VideoCut.Core.Speech;

/// <summary>One planned piece of the corrected track.</summary>
/// <param name="Speech">True for a piece the voice says, false for the original's own audio.</param>
/// <param name="SrcStart">Seconds into the source where this piece starts.</param>
/// <param name="SrcEnd">Seconds into the source where this piece ends.</param>
/// <param name="OutStart">Where this piece lands in the corrected track, seconds.</param>
/// <param name="OutLength">How long it plays.</param>
/// <param name="Target">Where the original's matching section started, seconds.</param>
/// <param name="Tempo">The tempo the speech was rendered at to fit (1.0 = as recorded); &gt;1 is a speed-up, which costs naturalness.</param>
/// <param name="Text">What is said.</param>
/// <param name="OriginalText">What the original says there.</param>
public sealed record MatchPiece(
    bool Speech, double SrcStart, double SrcEnd,
    double OutStart, double OutLength, double Target,
    double Tempo, string Text, string OriginalText)
{
    /// <summary>Where this piece ends in the corrected track.</summary>
    public double OutEnd => OutStart + OutLength;

    /// <summary>How far this piece's start is from where the original's section started, seconds.</summary>
    public double Drift => OutStart - Target;
}

/// <summary>
/// A complete placement plan for the corrected track.  Every section sits at (or, for a section
/// that can't fit, as close to) the original's start; nothing is cut; sections that don't fit
/// are sped up to a limit and then run a little over.
/// </summary>
public sealed record MatchPlan(
    List<MatchPiece> Pieces, double Length, double TargetLength,
    int OriginalSentences, int Paired, double AnchoredShare)
{
    /// <summary>Just the pieces the voice says (not the ones carrying the original's own audio).</summary>
    public IEnumerable<MatchPiece> Speech => Pieces.Where(p => p.Speech);

    /// <summary>The biggest distance between a section's start and the original's, seconds.</summary>
    public double MaxDrift => Speech.Select(p => Math.Abs(p.Drift)).DefaultIfEmpty(0).Max();
}

/// <summary>
/// The result of a match: the plan, the clip it produced, and a
/// readable account of where the corrected track lines up.
/// </summary>
public sealed record MatchReport(
    MatchPlan Plan, Clip Clip, string Path, string TrackName,
    IReadOnlyList<MatchPiece> Stretched)
{
    /// <summary>How many other parts the original is cut into besides the matched one.</summary>
    public int OtherParts { get; init; }

    /// <summary>Human-readable account of the result.</summary>
    public string Summary
    {
        get
        {
            var s = new System.Text.StringBuilder();
            var speech = Plan.Speech.ToList();
            s.Append($"Matched {speech.Count} section(s) to the original's timing ({Plan.Paired} of {Plan.OriginalSentences} sentence breaks lined up); ");

            // Lengths within 10 ms of each other are reported as the same.
            s.Append(Math.Abs(Plan.Length - Plan.TargetLength) < 0.01
                ? $"length {Fmt(Plan.Length)}, same as the original"
                : $"length {Fmt(Plan.Length)} vs the original's {Fmt(Plan.TargetLength)}");
            // Only tempos above 1.005 count as sped up. Anything listed as sped up therefore
            // prints as at least 1.01×, never 1.00×.
            var sped = speech.Where(x => x.Tempo > 1.005).ToList();
            s.Append(sped.Count > 0 ? $". {sped.Count} section(s) sped up to fit (up to {sped.Max(x => x.Tempo):0.00}×), the rest play at their recorded speed" : ". Every section plays at its recorded speed");

            // A largest drift of 50 ms or less is left out of the account.
            if (Plan.MaxDrift > 0.05)
            {
                s.Append($"; the latest start is {Plan.MaxDrift:0.0} s after the original's");
            }

            s.Append($". Saved as '{System.IO.Path.GetFileName(Path)}' on '{TrackName}'; the original and corrected clips are muted.");

            // The overrun note appears only when the plan ends more than 50 ms past the original's
            // length.
            if (Plan.Length > Plan.TargetLength + 0.05)
            {
                s.Append(" The corrected take has more to say than fits even at double speed, so it runs past the original's end.");
            }

            // OtherParts leaves out the matched clip, hence the +1. With 2 other parts, the text
            // reads "cut into 3 clips".
            if (OtherParts > 0)
            {
                s.Append($" The original is cut into {OtherParts + 1} clips and only one was matched: select another part on the timeline and press Match again for it.");
            }

            // The pairing warning is added when less than 30% of the plan is anchored.
            if (Plan.AnchoredShare < 0.3)
            {
                s.Append(" The wording differs a lot from the original, so sentence pairing is rough: check it by ear.");
            }

            if (Stretched.Count > 0)
            {
                s.Append(" Sped up a lot to fit (worth re-recording shorter): ");
                // At most four pieces are quoted and the rest are only counted. With six stretched
                // pieces, the text ends "and 2 more".
                s.Append(string.Join("; ", Stretched.Take(4).Select(p => $"\"{Short(p.Text)}\" at {p.Tempo:0.00}×")));
                s.Append(Stretched.Count > 4 ? $" and {Stretched.Count - 4} more" : "");
                s.Append('.');
            }

            return s.ToString();
        }
    }

    /// <summary>
    /// Formats as minutes and seconds with hundredths: 125.5 gives "2:05.50".
    /// </summary>
    private static string Fmt(double s) => $"{(int)(Math.Round(s, 2) / 60)}:{Math.Round(s, 2) % 60:00.00}";

    /// <summary>
    /// Text longer than 40 characters keeps its first 38, drops trailing spaces and gains an
    /// ellipsis. Text of 40 characters or fewer passes through unchanged.
    /// </summary>
    private static string Short(string s) => s.Length > 40 ? s[..38].TrimEnd() + "…" : s;
}
