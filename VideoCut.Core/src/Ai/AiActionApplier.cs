/*
 * Turns an AI model's structured edit actions into changes on a live Project, and describes that
 * project back to the model as a plain object that can be serialised to JSON. TimelineState gives
 * the model the clip and track ids it can name as targets. Apply runs each action through ApplyOne
 * in order, so later actions see the project as earlier ones left it. ApplyOne resolves the
 * affected clips through Targets, reads parameters with Num and Str, and hands most edits to
 * TimelineOps. It sets simple clip properties directly after clamping them.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using VideoCut.Core.Editing;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;

namespace VideoCut.Core.Ai;

/// <summary>
/// Applies structured AI actions to the live project, addressing clips by the id
/// the AI sees in the timeline state. The running project state carries across
/// successive AI turns, so the AI's next reply builds on its own edits.
/// </summary>
public static class AiActionApplier
{
    /// <summary>
    /// The AI's current view of the project: lets it reference a clip by its
    /// stable id across turns.
    /// </summary>
    public static object TimelineState(Project p, double playhead, IReadOnlyCollection<Guid> selected) => new
    {
        duration = Math.Round(p.Duration, 3),
        playhead = Math.Round(playhead, 3),
        selected = selected.Select(id => id.ToString()).ToList(),
        tracks = p.Tracks.Select(t => new
        {
            id = t.Id.ToString(),
            name = t.Name,
            kind = t.Kind.ToString().ToLowerInvariant(),
            clips = t.Clips.Select(c => new
            {
                id = c.Id.ToString(),
                name = c.MediaId is null ? "Text: " + c.Text : c.Name,
                start = Math.Round(c.Start, 3),
                end = Math.Round(c.End, 3),
                volume = c.Volume,
                muted = c.Muted,
                speed = c.Speed,
                filter = c.Filter,
                fadeIn = c.FadeIn,
                fadeOut = c.FadeOut,
                transition = c.Transition == TransitionKind.None ? null : c.Transition.ToString(),
            }).ToList(),
        }).ToList(),
        markers = p.Markers.Select(m => new { time = Math.Round(m.Time, 3), label = m.Label }).ToList(),
    };

    /// <summary>Action schema text sent to the model.</summary>
    public const string ActionSchema = """
        Actions (all times in seconds on the timeline; "target" is a clip id, or omit it to use the selected clips,
        or the clips under the playhead):
        - {"type":"split","target"?,"params":{"time":number}}
        - {"type":"trim","target","params":{"start"?:number,"end"?:number}}   new clip edges
        - {"type":"delete","target"} / {"type":"ripple_delete","target"}
        - {"type":"remove_range","params":{"start":number,"end":number}}   cut a time range out of every track and close the gap
        - {"type":"duplicate","target"} / {"type":"mute","target"}
        - {"type":"move_clip","target","params":{"to_time":number,"to_track"?:trackId}}
        - {"type":"adjust_volume","target","params":{"volume":number}}   1 = 100%, max 2
        - {"type":"set_speed","target","params":{"speed":number}}   0.25 to 4
        - {"type":"fade","target","params":{"fade_in"?:number,"fade_out"?:number}}   seconds
        - {"type":"apply_filter","target","params":{"filter":"None|Vivid|Warm|Cool|Cinematic|Faded|Vintage|Sepia|Mono|Noir"}}
        - {"type":"adjust_color","target","params":{"brightness"?:-1..1,"contrast"?:0..2,"saturation"?:0..2,"temperature"?:-1..1,"blur"?:0..50}}
        - {"type":"add_transition","target","params":{"transition":"Dissolve|SlideLeft|SlideRight|SlideUp|SlideDown|PushLeft|PushRight|PushUp|PushDown|WipeLeft|WipeRight|WipeUp|WipeDown|ZoomIn|ZoomOut|DipToBlack|DipToWhite|None","duration":number}}
          (transition into the target clip from the clip that ends where it starts)
        - {"type":"add_text","params":{"text":string,"start":number,"duration":number,"position"?:"top|center|bottom","fontSize"?:number,"color"?:"#RRGGBB"}}
        - {"type":"add_marker","params":{"time":number,"label":string}}
        """;

    /// <summary>
    /// Action names accepted by ApplyOne, compared case-insensitively. "cut" is not in the schema
    /// text but is handled the same as "split".
    /// </summary>
    public static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    {
        "cut", "split", "trim", "delete", "ripple_delete", "add_text", "adjust_volume", "move_clip",
        "mute", "duplicate", "set_speed", "fade", "apply_filter", "adjust_color", "add_transition",
        "add_marker", "remove_range",
    };

    /// <summary>
    /// Applied counts actions, not clips, so one action that touches three clips adds one.
    /// </summary>
    public sealed record ApplyReport(int Applied, List<string> Skipped);

    /// <summary>
    /// Applies actions in order, continuing past failures (a stale target is skipped,
    /// not fatal). Returns how many applied and a line per skipped action.
    /// </summary>
    public static ApplyReport Apply(
        Project p, IEnumerable<AiAction> actions, double playhead, IReadOnlyCollection<Guid> selected)
    {
        // Each action runs against the project as the previous actions left it, so an id deleted
        // earlier in the batch makes a later action fall back or find nothing.
        int applied = 0;
        var skipped = new List<string>();
        foreach (AiAction a in actions)
        {
            try
            {
                // A false result becomes the "no matching clip" line. This also covers a reversed
                // remove_range or a split that changed nothing, not only missing clips.
                if (ApplyOne(p, a, playhead, selected)) applied++;
                else skipped.Add(a.Type + ": no matching clip");
            }
            catch (Exception ex)
            {
                // Unknown action types land here through the NotSupportedException thrown in
                // ApplyOne. Failures inside TimelineOps also land here, and the loop moves on to
                // the next action.
                skipped.Add(a.Type + ": " + ex.Message);
            }
        }
        return new ApplyReport(applied, skipped);
    }

    /// <summary>
    /// The affected clips: an explicit target id wins, else the selection, else
    /// the clips under the playhead.
    /// </summary>
    private static List<Clip> Targets(Project p, AiAction a, double playhead, IReadOnlyCollection<Guid> selected)
    {
        // The explicit target is used only if it parses as a Guid and still exists. Otherwise
        // resolution falls through to the selection or the playhead rather than failing.
        if (a.Target is string t && Guid.TryParse(t, out var id) && p.FindClip(id) is (_, var c))
        {
            return [c];
        }
        if (selected.Count > 0)
        {
            // Selected ids whose clips no longer exist are dropped, so a stale selection can yield
            // an empty list.
            return selected.Select(s => p.FindClip(s)).Where(x => x is not null).Select(x => x!.Value.Clip).ToList();
        }
        // If nothing is selected, every clip on any track that contains the playhead time is
        // affected, across all tracks.
        return p.AllClips().Where(x => x.Clip.Contains(playhead)).Select(x => x.Clip).ToList();
    }

    private static bool ApplyOne(Project p, AiAction a, double playhead, IReadOnlyCollection<Guid> selected)
    {
        // Lowercasing matters for the switch cases below, which are written in lowercase. The
        // Supported lookup would match either way.
        string type = a.Type.ToLowerInvariant();
        if (!Supported.Contains(type))
        {
            throw new NotSupportedException("not supported in the desktop editor yet");
        }

        // These actions need no target clip.
        switch (type)
        {
            case "add_text":
                {
                    // Missing values fall back to the playhead for start, "Text" for the text, and
                    // the editor's default text duration.
                    var clip = TimelineOps.AddTextClip(p, Num(a, "start") ?? playhead,
                        Str(a, "text") ?? "Text", Num(a, "duration") ?? TimelineOps.DefaultTextDuration);
                    // Only what the AI gave; the rest stays at the clip's own defaults.
                    if (Num(a, "fontSize") is double fs) clip.FontSize = fs;
                    if (Str(a, "color") is string col) clip.Color = col;
                    if (Str(a, "position") is string pos)
                    {
                        // Y is set as a fraction of the project height. With a height of 1080,
                        // "top" gives -378 and "bottom" gives 378. "center" or any unknown word
                        // gives 0.
                        clip.Y = pos.ToLowerInvariant() switch
                        {
                            "top" => -p.Height * 0.35,
                            "bottom" => p.Height * 0.35,
                            _ => 0,
                        };
                    }
                    return true;
                }
            case "add_marker":
                TimelineOps.AddMarker(p, Num(a, "time") ?? playhead, Str(a, "label") ?? "Marker");
                return true;
            case "remove_range":
                {
                    double? start = Num(a, "start");
                    double? end = Num(a, "end");
                    // Both ends are required and the range must have positive length. Start 5 with
                    // end 5, or start 8 with end 3, is rejected before any track is touched.
                    if (start is not double s0 || end is not double e0 || e0 <= s0) return false;
                    return TimelineOps.RemoveRanges(p, new[] { (s0, e0) }) > 0;
                }
        }

        // With no target and no selection, cut/split splits the timeline at the given time.
        if ((type is "cut" or "split") && a.Target is null && selected.Count == 0)
        {
            // This timeline-wide split happens only when the action names no target and nothing is
            // selected. It succeeds if SplitAt reports at least one split.
            double t = Num(a, "time") ?? playhead;
            int n = TimelineOps.SplitAt(p, t);
            return n > 0;
        }

        var targets = Targets(p, a, playhead, selected);
        if (targets.Count == 0)
        {
            return false;
        }
        // The ids are captured before any edit runs. Operations that add, remove or split clips
        // then work from this fixed list rather than from the live clip objects.
        var ids = targets.Select(c => c.Id).ToList();

        switch (type)
        {
            case "cut":
            case "split":
                {
                    double time = Num(a, "time") ?? playhead;
                    // Every target is split at the same time. Clips that SplitClip returns null
                    // for are not counted, and the action succeeds if any split happened.
                    int n = ids.Count(id => TimelineOps.SplitClip(p, id, time) != null);
                    return n > 0;
                }
            case "trim":
                foreach (Clip c in targets)
                {
                    if (Num(a, "start") is double start) TimelineOps.TrimStart(p, c.Id, start);
                    if (Num(a, "end") is double end) TimelineOps.TrimEnd(p, c.Id, end);
                }
                // The action reports success even when neither start nor end was given and nothing
                // changed.
                return true;
            case "delete":
                TimelineOps.DeleteClips(p, ids, ripple: false);
                return true;
            case "ripple_delete":
                TimelineOps.DeleteClips(p, ids, ripple: true);
                return true;
            case "adjust_volume":
                {
                    double v = Num(a, "volume") ?? 1;
                    // Values above 2 are read as percentages: 80 becomes 0.8 and 150 becomes 1.5.
                    // A value like 2.5 also becomes 0.025, and negatives clamp to 0.
                    if (v > 2) v /= 100; // tolerate 0-100 phrasing
                    foreach (Clip c in targets) c.Volume = Math.Clamp(v, 0, 2);
                    return true;
                }
            case "mute":
                foreach (Clip c in targets) c.Muted = true;
                return true;
            case "duplicate":
                foreach (Guid id in ids) TimelineOps.DuplicateClip(p, id);
                return true;
            case "set_speed":
                // Each clip gets the same speed, defaulting to 1.0. Any range limits are left to
                // SetSpeed.
                foreach (Guid id in ids) TimelineOps.SetSpeed(p, id, Num(a, "speed") ?? 1.0);
                return true;
            case "fade":
                foreach (Clip c in targets)
                {
                    // Fades can't exceed the clip they fade.
                    if (Num(a, "fade_in") is double fi) c.FadeIn = Math.Clamp(fi, 0, c.Duration);
                    // A 5-second fade_out on a 3-second clip is clamped to 3. Negative fades
                    // become 0.
                    if (Num(a, "fade_out") is double fo) c.FadeOut = Math.Clamp(fo, 0, c.Duration);
                }
                return true;
            case "apply_filter":
                {
                    // Presets live in ColorGrade.
                    var preset = ColorGrade.PresetFor(Str(a, "filter"));
                    // The stored name comes from the preset that PresetFor returned, not from the
                    // raw string the model sent.
                    foreach (Clip c in targets) c.Filter = preset.Name;
                    return true;
                }
            case "adjust_color":
                foreach (Clip c in targets)
                {
                    // These bounds match the ranges given in ActionSchema. Only the properties the
                    // action supplies are changed.
                    if (Num(a, "brightness") is double b) c.Brightness = Math.Clamp(b, -1, 1);
                    if (Num(a, "contrast") is double ct) c.Contrast = Math.Clamp(ct, 0, 2);
                    if (Num(a, "saturation") is double s) c.Saturation = Math.Clamp(s, 0, 2);
                    if (Num(a, "temperature") is double te) c.Temperature = Math.Clamp(te, -1, 1);
                    if (Num(a, "blur") is double bl) c.Blur = Math.Clamp(bl, 0, 50);
                }
                return true;
            case "add_transition":
                {
                    // The transition belongs to the clip where it's announced: it joins
                    // this clip to the one that ends where this one starts.
                    var kind = Enum.TryParse<TransitionKind>(Str(a, "transition") ?? "Dissolve",
                        true, out var k) ? k : TransitionKind.Dissolve;
                    // A missing or unparseable transition name falls back to Dissolve, and name
                    // matching ignores case.
                    foreach (Clip c in targets)
                    {
                        c.Transition = kind;
                        // The Math.Max keeps the upper bound at least 0.1 so Math.Clamp never gets
                        // a max below its min. A 2-second request on a 1.2-second clip gives 1.2,
                        // and 0.05 gives 0.1.
                        c.TransitionDuration = Math.Clamp(Num(a, "duration") ?? 0.5, 0.1,
                            Math.Max(0.1, c.Duration));
                    }
                    return true;
                }
            case "move_clip":
                {
                    double? to = Num(a, "to_time");
                    // A missing or unparseable to_track passes null to MoveClip. A missing to_time
                    // keeps each clip at its current start.
                    Guid? toTrack = Str(a, "to_track") is string s && Guid.TryParse(s, out var g) ? g : null;
                    foreach (Clip c in targets) TimelineOps.MoveClip(p, c.Id, to ?? c.Start, toTrack);
                    return true;
                }
        }
        // Reached only by a supported type with no case here. It counts as a skip.
        return false;
    }

    /// <summary>
    /// Accepts JSON numbers, and strings that parse as invariant-culture floats, so "2.5" works but
    /// "2,5" yields null. Any other kind, or a missing key, yields null, which lets callers apply
    /// their own defaults.
    /// </summary>
    private static double? Num(AiAction a, string key)
    {
        if (!a.Params.TryGetValue(key, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.GetDouble(),
            JsonValueKind.String when double.TryParse(v.GetString(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double d) => d,
            _ => null,
        };
    }

    /// <summary>
    /// Returns only genuine JSON strings. A number or boolean under the key gives null, which
    /// callers treat like a missing value.
    /// </summary>
    private static string? Str(AiAction a, string key) =>
        a.Params.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
