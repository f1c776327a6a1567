/*
 * Builds the set of tools an AI agent can call to read and edit the video project, and serializes
 * the project for the agent. Create registers each tool with a name, a description, a JSON schema,
 * a kind and a handler. Handlers read loosely typed JSON arguments through local helpers and
 * resolve the agent's short clip, track and media ids by prefix. Slow analysis runs before the
 * change; the change itself is then applied inside host.Edit as one named edit. Results are
 * JsonObjects with "ok"/"summary" or data arrays, times rounded to milliseconds; failures throw
 * AgentToolException with a message written for the agent.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using VideoCut.Core.Editing;
using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;
using VideoCut.Core.Speech;

namespace VideoCut.Core.Ai;

/// <summary>
/// The timeline editing tools every agent gets: anything the user can do by hand (cut, place,
/// time, colour, write, animate, mix), the agent can do with the same rules, because both edit
/// through the same <see cref="TimelineOps"/>.
/// </summary>
public static class AgentTools
{
    /// <summary>
    /// Rounds to three decimals (millisecond precision) so times sent to the agent stay short, e.g.
    /// 12.34567 becomes 12.346; Math.Round uses round-half-to-even by default.
    /// </summary>
    private static double R(double v) => Math.Round(v, 3);

    /// <summary>
    /// Takes the first 8 of the 32 lowercase hex digits of the Guid's "N" form. This is the id the
    /// agent sees, and ClipById and TrackById accept it back by prefix match; two ids sharing these
    /// 8 digits make ClipById report ambiguity.
    /// </summary>
    public static string ShortId(Guid id) => id.ToString("N")[..8];

    /// <summary>
    /// Parses the schema text once, at registration; the cast throws if the text is not a JSON
    /// object.
    /// </summary>
    private static JsonObject Schema(string json) => (JsonObject)JsonNode.Parse(json)!;

    /// <summary>
    /// When extra is given it is filled in and returned, so tool-specific fields and ok/summary
    /// travel in one object; an "ok" or "summary" key already in extra is overwritten.
    /// </summary>
    private static JsonObject Ok(string summary, JsonObject? extra = null)
    {
        var result = extra ?? [];
        result["ok"] = true;
        result["summary"] = summary;
        return result;
    }

    // ------------------------------------------------------------------ List factory

    public static List<AgentTool> Create(IAgentHost host)
    {
        // Tools are returned in the order they are registered below.
        var tools = new List<AgentTool>();

        // Wraps a handler into an AgentTool, parsing the schema string into a JsonObject at that
        // moment.
        void Add(string name, string description, string schema, AgentToolKind kind,
            Func<JsonElement, CancellationToken, Task<JsonNode>> run) =>
            tools.Add(new AgentTool(name, description, Schema(schema), kind, run));

        // Adapts a synchronous handler: the cancellation token is ignored, and because run
        // executes before Task.FromResult, an exception from run is thrown by the delegate call
        // itself instead of coming back as a faulted task.
        void Sync(string name, string description, string schema, AgentToolKind kind, Func<JsonElement, JsonNode> run) =>
            Add(name, description, schema, kind, (a, _) => Task.FromResult(run(a)));

        // ---------------------------------------------------------- Understanding

        Sync("get_timeline", "The current timeline: tracks, clips (ids, times, effects), media and markers.",
            """{"type":"object","properties":{}}""", AgentToolKind.Read, _ =>
        {
            // Reuses Timeline's object and adds a summary: the clip count summed over all tracks,
            // the track count and the duration with up to two decimals.
            var project = host.Project;
            var result = Timeline(host);
            result["summary"] = $"{project.Tracks.Sum(x => x.Clips.Count)} clips on {project.Tracks.Count} tracks, {project.Duration:0.##}s";
            return result;
        });

        Sync("get_transcript", "What is said, with timeline times. level 'lines' (caption-sized) or 'words' (each word, to cut fillers precisely). Optional from/to window.",
            """{"type":"object","properties":{"level":{"type":"string","enum":["lines","words"]},"from":{"type":"number"},"to":{"type":"number"}}}""",
            AgentToolKind.Read, a =>
            {
                // Without a window, from 0 to double.MaxValue lets every item through. An item is
                // kept when it overlaps the window at all (End > from and Start < to), so one
                // ending exactly at from is dropped.
                var from = Num(a, "from") ?? 0;
                var to = Num(a, "to") ?? double.MaxValue;
                if (Str(a, "level") is "words")
                {
                    // Only the level "words" selects words; any other or missing level falls
                    // through to lines.
                    var words = host.TranscriptWords().Where(w => w.End > from && w.Start < to).ToList();
                    // An empty result also throws when a transcript exists but nothing falls
                    // inside the from/to window.
                    if (words.Count == 0) throw new AgentToolException("No transcript. Use transcribe_clip first.");
                    // At most 3000 words go into the array, but the summary counts all of them, so
                    // it can be larger than the array.
                    return new JsonObject
                    {
                        ["words"] = new JsonArray(words.Take(3000).Select(w =>
                            (JsonNode)new JsonArray(R(w.Start), R(w.End), w.Text)).ToArray()),
                        ["format"] = "[start, end, word]",
                        ["summary"] = $"{words.Count} words",
                    };
                }
                // Lines are capped at 1500 in the array below while the summary again reports the
                // full count.
                var lines = host.TranscriptLines().Where(l => l.End > from && l.Start < to).ToList();
                if (lines.Count == 0) throw new AgentToolException("No transcript or captions. Use transcribe_clip first.");
                return new JsonObject
                {
                    ["lines"] = new JsonArray(lines.Take(1500).Select(l =>
                        (JsonNode)new JsonArray(R(l.Start), R(l.End), l.Text)).ToArray()),
                    ["format"] = "[start, end, text]",
                    ["summary"] = $"{lines.Count} lines",
                };
            });

        Add("transcribe_clip", "Transcribe a clip's speech on this PC (takes a while). Afterwards get_transcript returns it.",
            """{"type":"object","properties":{"clip_id":{"type":"string"}},"required":["clip_id"]}""",
            AgentToolKind.Slow, async (a, ct) =>
            {
                // Checked before the clip id is resolved, so without speech recognition even a
                // wrong id gets this message.
                if (!host.SpeechAvailable) throw new AgentToolException("Speech recognition isn't installed (the user can install it in the Audio tab), so transcription isn't available. Captions on the timeline can be used instead.");
                var clip = ClipById(host.Project, Str(a, "clip_id"));
                // Whatever text TranscribeAsync returns becomes the tool's summary.
                return Ok(await host.TranscribeAsync(clip.Id, ct));
            });

        Add("find_silences", "Find silent stretches (timeline ranges) in a clip's audio, or every audible clip if no clip_id.",
            """{"type":"object","properties":{"clip_id":{"type":"string"},"threshold_db":{"type":"number","description":"default -35"},"min_duration":{"type":"number","description":"seconds, default 0.6"}}}""",
            AgentToolKind.Read, async (a, ct) =>
            {
                // With clip_id only that clip is scanned, whatever its mute state. Without it,
                // every clip on an unmuted track whose media reports audio is scanned; the clip's
                // own Muted flag is not checked here.
                var project = host.Project;
                List<Clip> clips;
                if (Str(a, "clip_id") is { } id)
                {
                    clips = [ClipById(project, id)];
                }
                else
                {
                    clips = project.AllClips()
                        .Where(x => !x.Track.Muted && project.FindMedia(x.Clip.MediaId)?.HasAudio == true)
                        .Select(x => x.Clip).ToList();
                }
                // Ranges are appended clip by clip, not sorted or merged, so ranges from
                // overlapping tracks can overlap each other.
                var ranges = new JsonArray();
                foreach (var clip in clips)
                {
                    // Only the clip's used source span, InPoint for SourceDuration seconds, is
                    // analysed, with defaults of -35 dB and 0.6 s. MediaFor throws if any clip's
                    // file is missing, which ends the whole call.
                    foreach (var (srcStart, srcDur) in await Analysis.DetectSilencesAsync(
                        MediaFor(project, clip).Path, clip.InPoint, clip.SourceDuration,
                        Num(a, "threshold_db") ?? -35, Num(a, "min_duration") ?? 0.6, ct))
                    {
                        // A silence seen through a trimmed clip only counts where it's still playing.
                        if (TimelineOps.SourceToTimeline(clip, srcStart, srcDur) is var (tlStart, tlDur))
                            ranges.Add(new JsonArray(R(tlStart), R(tlDur)));
                    }
                }
                return new JsonObject
                {
                    ["silences"] = ranges,
                    ["format"] = "[start, end] on the timeline",
                    ["summary"] = $"{ranges.Count} silence(s)",
                };
            });

        Add("detect_scenes", "Scene-change times (timeline) inside a video clip.",
            """{"type":"object","properties":{"clip_id":{"type":"string"},"threshold":{"type":"number","description":"0.1-0.6, default 0.3"}},"required":["clip_id"]}""",
            AgentToolKind.Read, async (a, ct) =>
            {
                // The threshold defaults to 0.3; the schema's description suggests 0.1-0.6, but no
                // clamp is applied here.
                var clip = ClipById(host.Project, Str(a, "clip_id"));
                // Source times become timeline times by offset and speed: a clip starting at 10
                // with InPoint 5 and Speed 2 maps a cut at source 9 to 10 + (9 - 5) / 2 = 12.
                var scenes = (await Analysis.DetectScenesAsync(MediaFor(host.Project, clip).Path, clip.InPoint,
                    clip.SourceDuration, Num(a, "threshold") ?? 0.3, ct))
                    .Select(src => R(clip.Start + (src - clip.InPoint) / clip.Speed)).ToList();
                return new JsonObject
                {
                    ["scene_changes"] = new JsonArray(scenes.Select(t => (JsonNode)t).ToArray()),
                    ["summary"] = $"{scenes.Count} scene change(s)",
                };
            });

        // -------------------------------------------------------- Cutting and placing

        Sync("split_clip", "Split clips at a timeline time. With clip_id only that clip, otherwise every clip under that time.",
            """{"type":"object","properties":{"time":{"type":"number"},"clip_id":{"type":"string"}},"required":["time"]}""",
            AgentToolKind.Edit, a =>
            {
                // Need throws before anything is edited when time is absent or not numeric.
                var time = Need(a, "time");
                // A null id list asks SplitAt to split every clip under the time.
                List<Guid>? ids = Str(a, "clip_id") is { } id ? [ClipById(host.Project, id).Id] : null;
                var made = 0;
                // The time is snapped to a frame before splitting. The split count is written from
                // inside the edit callback; if the callback never ran, made stays 0 and the tool
                // reports nothing to split.
                host.Edit("Split", p => made = TimelineOps.SplitAt(p, p.SnapToFrame(time), ids));
                if (made == 0) throw new AgentToolException("Nothing to split at that time.");
                // The reported time is the requested one, not the frame-snapped value that was
                // used.
                return Ok($"split {made} clip(s) at {time:0.##}s");
            });

        Sync("trim_clip", "Move a clip's start and/or end edge to new timeline times (keeps the rest in place).",
            """{"type":"object","properties":{"clip_id":{"type":"string"},"start":{"type":"number"},"end":{"type":"number"}},"required":["clip_id"]}""",
            AgentToolKind.Edit, a =>
            {
                // Resolving the clip first makes an unknown or ambiguous id fail before any edit
                // is opened.
                var clip = ClipById(host.Project, Str(a, "clip_id"));
                host.Edit("Trim", p =>
                {
                    // Start is applied before end, and each is only applied when given, so one
                    // call can move one edge or both.
                    if (Num(a, "start") is { } s) TimelineOps.TrimStart(p, clip.Id, s);
                    if (Num(a, "end") is { } e) TimelineOps.TrimEnd(p, clip.Id, e);
                });
                // Reads the Clip instance resolved before the edit, so this shows the trimmed
                // edges when the trim changed that same object.
                return Ok($"clip now {clip.Start:0.##}–{clip.End:0.##}s");
            });

        Sync("delete_clips", "Delete clips. ripple=true closes the gap on their track.",
            """{"type":"object","properties":{"clip_ids":{"type":"array","items":{"type":"string"}},"ripple":{"type":"boolean"}},"required":["clip_ids"]}""",
            AgentToolKind.Edit, a =>
            {
                // Every id is resolved before the edit, so one bad id aborts the call with nothing
                // deleted. Repeated ids are counted again in the summary.
                var ids = StrList(a, "clip_ids").Select(id => ClipById(host.Project, id).Id).ToList();
                host.Edit("Delete", p => TimelineOps.DeleteClips(p, ids, Bool(a, "ripple") ?? false));
                return Ok($"deleted {ids.Count} clip(s)");
            });

        Sync("remove_ranges", "Cut timeline ranges out of every unlocked track and close the gaps (ripple). Pass all ranges in one call, in pre-cut times.",
            """{"type":"object","properties":{"ranges":{"type":"array","items":{"type":"array","items":{"type":"number"},"minItems":2,"maxItems":2},"description":"[[start, end], ...]"}},"required":["ranges"]}""",
            AgentToolKind.Edit, a =>
            {
                // Accepts both [start, end] pairs and {"start", "end"} objects; items of any other
                // shape are skipped. A pair holding a non-number makes GetDouble throw.
                var ranges = new List<(double Start, double End)>();
                if (a.TryGetProperty("ranges", out var list) && list.ValueKind == JsonValueKind.Array)
                    foreach (var item in list.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.Array && item.GetArrayLength() >= 2)
                            ranges.Add((item[0].GetDouble(), item[1].GetDouble()));
                        else if (item.ValueKind == JsonValueKind.Object && Num(item, "start") is { } s && Num(item, "end") is { } e)
                            ranges.Add((s, e));
                    }
                // Empty or reversed ranges are dropped, not swapped: [5, 3] and [4, 4] both
                // disappear.
                ranges = ranges.Where(r => r.End > r.Start).ToList();
                if (ranges.Count == 0) throw new AgentToolException("Give ranges as [[start, end], ...].");
                double removed = 0;
                // RemoveRanges returns the seconds it took out; ranges are given in times from
                // before the cut, so the caller never shifts later ranges itself.
                host.Edit("Remove ranges", p => removed = TimelineOps.RemoveRanges(p, ranges));
                return Ok($"removed {removed:0.##}s in {ranges.Count} range(s); timeline is now {host.Project.Duration:0.##}s");
            });

        Sync("move_clip", "Move a clip to a new start time, optionally onto another track of the same kind (id or name).",
            """{"type":"object","properties":{"clip_id":{"type":"string"},"start":{"type":"number"},"track":{"type":"string"}},"required":["clip_id","start"]}""",
            AgentToolKind.Edit, a =>
            {
                var clip = ClipById(host.Project, Str(a, "clip_id"));
                // An absent or unmatched track yields null, and MoveClip then receives a null
                // track id.
                var track = TrackById(host.Project, Str(a, "track"));
                bool ok = false;
                // Need runs inside the callback, so a missing start throws from within host.Edit.
                // A false result covers the cases the message names.
                host.Edit("Move", p => ok = TimelineOps.MoveClip(p, clip.Id, Need(a, "start"), track?.Id));
                if (!ok) throw new AgentToolException("Can't move there (track locked or of another kind).");
                return Ok($"clip now starts at {clip.Start:0.##}s");
            });

        Sync("duplicate_clip", "Duplicate a clip (placed right after it).",
            """{"type":"object","properties":{"clip_id":{"type":"string"}},"required":["clip_id"]}""",
            AgentToolKind.Edit, a =>
            {
                var clip = ClipById(host.Project, Str(a, "clip_id"));
                Clip? copy = null;
                // The null-forgiving operator assumes the callback ran and DuplicateClip returned
                // a clip. The new clip's short id is returned so the agent can address it next.
                host.Edit("Duplicate", p => copy = TimelineOps.DuplicateClip(p, clip.Id));
                return Ok($"new clip {ShortId(copy!.Id)} at {copy.Start:0.##}s", new JsonObject { ["clip_id"] = ShortId(copy.Id) });
            });

        Sync("set_clip_properties", "Change properties of one or more clips. Any of: volume (1 = 100%, max 2), muted, speed (0.25-4, changes length), fade_in, fade_out (s), filter (None|Vivid|Warm|Cool|Cinematic|Faded|Vintage|Sepia|Mono|Noir), brightness (-1..1), contrast (0..2), saturation (0..2), temperature (-1..1), tint (-1 green..1 magenta), exposure (stops -2..2), shadows (-0.3..0.3), midtones (gamma 0.5..2, >1 brighter), highlights (0.5..1.5), balance_r, balance_g, balance_b (channel gains 0.5..1.5), blur (0..50), opacity (0..1), scale (1 = fit), x, y (pixels from centre), transition (None|Dissolve|SlideLeft|SlideRight|SlideUp|SlideDown|PushLeft|PushRight|PushUp|PushDown|WipeLeft|WipeRight|WipeUp|WipeDown|ZoomIn|ZoomOut|DipToBlack|DipToWhite — into this clip from the one before it; Slide/Push name the direction of motion, Wipe the direction the edge travels), transition_duration (s), text, font_size, color (#RRGGBB), background (#AARRGGBB) for text clips.",
            """{"type":"object","properties":{"clip_ids":{"type":"array","items":{"type":"string"}},"properties":{"type":"object"}},"required":["clip_ids","properties"]}""",
            AgentToolKind.Edit, a =>
            {
                // Every id is resolved first, so an unknown id aborts the batch before any change.
                var ids = StrList(a, "clip_ids").Select(id => ClipById(host.Project, id).Id).ToList();
                if (ids.Count == 0) throw new AgentToolException("clip_ids is required.");
                if (!a.TryGetProperty("properties", out var props) || props.ValueKind != JsonValueKind.Object)
                    throw new AgentToolException("properties is required.");
                // Validate every key and value before touching the project — a typo must never
                // half-apply a batch of changes.
                var known = new HashSet<string>
                {
                    "volume", "muted", "speed", "fade_in", "fade_out", "filter", "brightness", "contrast",
                    "saturation", "temperature", "blur", "opacity", "scale", "x", "y", "transition",
                    "transition_duration", "text", "font_size", "color", "background", "tint",
                    "exposure", "shadows", "midtones", "highlights", "balance_r", "balance_g", "balance_b",
                };
                // Keys are matched in lowercase, so "Volume" and "volume" are the same property.
                var unknown = props.EnumerateObject().Select(x => x.Name).Where(n => !known.Contains(n.ToLowerInvariant())).ToList();
                if (unknown.Count > 0) throw new AgentToolException($"Unknown property '{string.Join("', '", unknown)}'. Nothing was changed.");
                // Transitions are checked here as well as in the switch, so a bad transition name
                // is rejected before the edit starts.
                if (props.TryGetProperty("transition", out var badTransition) && !Enum.TryParse<TransitionKind>(badTransition.ToString(), true, out _))
                    throw new AgentToolException($"Unknown transition '{badTransition}'. Nothing was changed.");

                // Collects property names once per clip, later reduced with Distinct for the
                // summary.
                var changed = new List<string>();
                host.Edit("Change clips", p =>
                {
                    foreach (var id in ids)
                    {
                        // A clip not found in the edited project is skipped without error.
                        if (p.FindClip(id) is not { Clip: var c }) continue;
                        // Properties are applied in the order they appear in the JSON object,
                        // which matters where one depends on another, like speed and fades.
                        foreach (var prop in props.EnumerateObject())
                        {
                            // Shadows the outer Num helper: JSON numbers are read directly,
                            // anything else is parsed as invariant-culture text, so "1.5" works
                            // while "1,5" or true makes double.Parse throw.
                            static double Num(JsonElement v) => v.ValueKind == JsonValueKind.Number
                                ? v.GetDouble()
                                : double.Parse(v.ToString(), CultureInfo.InvariantCulture);
                            switch (prop.Name.ToLowerInvariant())
                            {
                                case "volume":
                                {
                                    var value = Num(prop.Value);
                                    // Values above 2 are read as percentages: 150 becomes 1.5, 80
                                    // stays 0.8 only if sent as 0.8 (sent as 80 it becomes 0.8
                                    // too), 250 becomes 2.5 and then clamps to 2.
                                    c.Volume = Math.Clamp(value > 2 ? value / 100 : value, 0, 2);
                                    break;
                                }
                                // Only the JSON literal true mutes; the string "true" or any other
                                // value unmutes.
                                case "muted": c.Muted = prop.Value.ValueKind == JsonValueKind.True; break;
                                // Speed goes through SetSpeed, not a field write, because a speed
                                // change alters the clip's length.
                                case "speed": TimelineOps.SetSpeed(p, c.Id, Num(prop.Value)); break;
                                // Fades are clamped to the clip's current Duration, so a speed set
                                // earlier in the same object changes the limit used here.
                                case "fade_in": c.FadeIn = Math.Clamp(Num(prop.Value), 0, c.Duration); break;
                                case "fade_out": c.FadeOut = Math.Clamp(Num(prop.Value), 0, c.Duration); break;
                                // The preset's own Name is stored, not the raw argument, so the
                                // spelling kept on the clip comes from ColorGrade.
                                case "filter": c.Filter = ColorGrade.PresetFor(prop.Value.ToString()).Name; break;
                                case "brightness": c.Brightness = Math.Clamp(Num(prop.Value), -1, 1); break;
                                case "contrast": c.Contrast = Math.Clamp(Num(prop.Value), 0, 2); break;
                                case "saturation": c.Saturation = Math.Clamp(Num(prop.Value), 0, 2); break;
                                case "temperature": c.Temperature = Math.Clamp(Num(prop.Value), -1, 1); break;
                                case "tint": c.Tint = Math.Clamp(Num(prop.Value), -1, 1); break;
                                case "exposure": c.Exposure = Math.Clamp(Num(prop.Value), -2, 2); break;
                                case "shadows": c.Shadows = Math.Clamp(Num(prop.Value), -0.3, 0.3); break;
                                case "midtones": c.Midtones = Math.Clamp(Num(prop.Value), 0.5, 2); break;
                                case "highlights": c.Highlights = Math.Clamp(Num(prop.Value), 0.5, 1.5); break;
                                // Channel gains are clamped to 0.3..2.5.
                                case "balance_r": c.BalanceR = Math.Clamp(Num(prop.Value), 0.3, 2.5); break;
                                case "balance_g": c.BalanceG = Math.Clamp(Num(prop.Value), 0.3, 2.5); break;
                                case "balance_b": c.BalanceB = Math.Clamp(Num(prop.Value), 0.3, 2.5); break;
                                case "blur": c.Blur = Math.Clamp(Num(prop.Value), 0, 50); break;
                                case "opacity": c.Opacity = Math.Clamp(Num(prop.Value), 0, 1); break;
                                case "scale": c.Scale = Math.Clamp(Num(prop.Value), 0.05, 10); break;
                                // Position offsets are written as given, with no clamp.
                                case "x": c.X = Num(prop.Value); break;
                                case "y": c.Y = Num(prop.Value); break;
                                case "transition":
                                    if (!Enum.TryParse<TransitionKind>(prop.Value.ToString(), true, out var transition))
                                        throw new AgentToolException($"Unknown transition '{prop.Value}'.");
                                    c.Transition = transition;
                                    break;
                                // The duration is at least 0.1 s and at most the clip's length;
                                // for a clip shorter than 0.1 s the upper bound is raised to 0.1.
                                case "transition_duration": c.TransitionDuration = Math.Clamp(Num(prop.Value), 0.1, Math.Max(0.1, c.Duration)); break;
                                case "text": c.Text = prop.Value.ToString(); break;
                                case "font_size": c.FontSize = Math.Clamp(Num(prop.Value), 6, 600); break;
                                case "color": c.Color = prop.Value.ToString(); break;
                                case "background": c.Background = prop.Value.ToString(); break;
                                // Reached only if the known set above and this switch list
                                // different names; both hold the same 29 today.
                                default: throw new AgentToolException($"Unknown property '{prop.Name}'.");
                            }
                            // Recorded only after the property was applied without throwing.
                            changed.Add(prop.Name);
                        }
                    }
                });
                return Ok($"updated {string.Join(", ", changed.Distinct())} on {ids.Count} clip(s)");
            });

        // ------------------------------------------------------------------ Text and overlays

        Sync("add_text", "Add a text/title clip. position: top|center|bottom. style: title|subtitle|lower_third.",
            """{"type":"object","properties":{"text":{"type":"string"},"start":{"type":"number"},"duration":{"type":"number"},"position":{"type":"string"},"style":{"type":"string"},"font_size":{"type":"number"},"color":{"type":"string"}},"required":["text","start"]}""",
            AgentToolKind.Edit, a =>
            {
                Clip? clip = null;
                host.Edit("Add text", p =>
                {
                    // Missing text becomes "Text" and a missing duration uses
                    // TimelineOps.DefaultTextDuration.
                    clip = TimelineOps.AddTextClip(p, Need(a, "start"), Str(a, "text") ?? "Text",
                        Num(a, "duration") ?? TimelineOps.DefaultTextDuration);
                    var style = Str(a, "style") ?? "title";
                    // Size scales with canvas height: on a 1080-high canvas a title gets 1080 / 10
                    // = 108 and other styles 1080 / 22 ≈ 49.
                    clip.FontSize = Num(a, "font_size") ?? style switch
                    {
                        "title" => Math.Round(p.Height / 10.0),
                        _ => Math.Round(p.Height / 22.0),
                    };
                    // The title style keeps AddTextClip's defaults; subtitle gets a plain
                    // background and no bold, lower_third gets bold and its own background, both
                    // in #AARRGGBB form.
                    if (style != "title")
                    {
                        clip.Bold = style == "lower_third";
                        clip.Background = style == "lower_third" ? "#CC8B5CF6" : "#99000000";
                    }
                    // The colour string is stored as given, without checking its format.
                    if (Str(a, "color") is { } color) clip.Color = color;
                    // Position defaults to center for titles and bottom otherwise; on a 1080-high
                    // canvas top is -378 and bottom 388.8, and any unknown position lands at 0.
                    clip.Y = (Str(a, "position") ?? (style == "title" ? "center" : "bottom")) switch
                    {
                        "top" => -p.Height * 0.35,
                        "bottom" => p.Height * 0.36,
                        _ => 0,
                    };
                    // Lower thirds are moved left by a quarter of the width, -480 on a 1920-wide
                    // canvas.
                    if (style == "lower_third") clip.X = -p.Width * 0.25;
                });
                return Ok($"text clip {ShortId(clip!.Id)} at {clip.Start:0.##}s", new JsonObject { ["clip_id"] = ShortId(clip.Id) });
            });

        Sync("add_captions", "Add captions for the whole transcript on a new 'Captions' text track (replaces an existing one). words_per_caption default 6.",
            """{"type":"object","properties":{"words_per_caption":{"type":"integer"},"position":{"type":"string","enum":["bottom","center","top"]},"style":{"type":"string","enum":["boxed","outline"]}}}""",
            AgentToolKind.Edit, a =>
            {
                // Words are sorted by start so each chunk spans consecutive speech.
                var words = host.TranscriptWords().OrderBy(w => w.Start).ToList();
                if (words.Count == 0) throw new AgentToolException("No transcript. Use transcribe_clip first.");
                // Fractional counts are truncated before clamping to 1..20, so 6.9 becomes 6 and 0
                // becomes 1.
                var perCaption = Math.Clamp((int)(Num(a, "words_per_caption") ?? 6), 1, 20);
                var chunks = new List<(double Start, double End, string Text)>();
                // Steps through the words in groups; the last group can hold fewer words.
                for (var i = 0; i < words.Count; i += perCaption)
                {
                    var chunk = words.Skip(i).Take(perCaption).ToList();
                    // A caption runs from its first word's start to its last word's end, with
                    // words trimmed and joined by single spaces.
                    chunks.Add((chunk[0].Start, chunk[^1].End, string.Join(' ', chunk.Select(w => w.Text.Trim()))));
                }
                host.Edit("Add captions", p =>
                {
                    // Every text track named "Captions" is removed, including one the user made by
                    // hand with that name.
                    p.Tracks.RemoveAll(t => t.Kind == TrackKind.Text && t.Name == "Captions");
                    var track = TimelineOps.AddTrack(p, TrackKind.Text);
                    track.Name = "Captions";
                    // Unknown or missing positions fall to the bottom, 388.8 on a 1080-high
                    // canvas.
                    var y = (Str(a, "position") ?? "bottom") switch
                    {
                        "top" => -p.Height * 0.36,
                        "center" => 0,
                        _ => p.Height * 0.36,
                    };
                    for (var i = 0; i < chunks.Count; i++)
                    {
                        var (start, end, text) = chunks[i];
                        // Keep a caption on screen until the next one so speech gaps don't flicker.
                        var nextStart = i + 1 < chunks.Count ? Math.Min(Math.Max(end, start + 0.4), chunks[i + 1].Start) : Math.Max(end, start + 0.4);
                        var duration = nextStart - start;
                        // Skips captions under 0.05 s, which happen when the next chunk starts
                        // almost at once or earlier. The summary still counts chunks, including
                        // any skipped here.
                        if (duration < 0.05) continue;
                        track.Clips.Add(new Clip
                        {
                            Name = "Caption",
                            Text = text,
                            Start = start,
                            Duration = duration,
                            FontSize = Math.Round(p.Height / 20.0),
                            Bold = true,
                            Y = y,
                            Background = Str(a, "style") == "outline" ? "#00000000" : "#B0000000",
                        });
                    }
                });
                return Ok($"added {chunks.Count} captions");
            });

        Sync("add_marker", "Add a labelled marker (e.g. chapter) at a timeline time.",
            """{"type":"object","properties":{"time":{"type":"number"},"label":{"type":"string"}},"required":["time","label"]}""",
            AgentToolKind.Edit, a =>
            {
                // A missing label becomes "Marker"; time is required through Need.
                host.Edit("Add marker", p => TimelineOps.AddMarker(p, Need(a, "time"), Str(a, "label") ?? "Marker"));
                return Ok("marker added");
            });

        Sync("add_media_to_timeline", "Place an imported media item (id from get_timeline media) on the timeline at a time, optionally on a named track.",
            """{"type":"object","properties":{"media_id":{"type":"string"},"start":{"type":"number"},"track":{"type":"string"},"duration":{"type":"number"}},"required":["media_id","start"]}""",
            AgentToolKind.Edit, a =>
            {
                // The media id is trimmed and lowercased; unlike ClipById, hyphens are kept.
                var mediaId = (Str(a, "media_id") ?? "").Trim().ToLowerInvariant();
                // The Length check stops an empty id from matching the first item, since every
                // string starts with "". The first matching media wins, with no ambiguity check.
                var media = host.Project.Media.FirstOrDefault(x => x.Id.ToString("N").StartsWith(mediaId, StringComparison.Ordinal) && mediaId.Length > 0)
                    ?? throw new AgentToolException($"No media with id '{mediaId}'.");
                Clip? clip = null;
                host.Edit("Add clip", p =>
                {
                    // The track is resolved against the project inside the edit.
                    var track = TrackById(p, Str(a, "track"));
                    clip = TimelineOps.AddMediaClip(p, media, Need(a, "start"), track?.Id);
                    // A given positive duration is capped at the media's length when that length
                    // is known: 10 on 6-second media gives 6, and on media with duration 0 stays
                    // 10. Zero or negative durations are ignored.
                    if (Num(a, "duration") is { } d && d > 0) clip.Duration = Math.Min(d, media.Duration > 0 ? media.Duration : d);
                });
                return Ok($"clip {ShortId(clip!.Id)} at {clip.Start:0.##}s", new JsonObject { ["clip_id"] = ShortId(clip.Id) });
            });

        Sync("set_volume_envelope", "Set a clip's volume keyframes: points at timeline times with gain (1 = 100%). Replaces existing keyframes; empty list clears.",
            """{"type":"object","properties":{"clip_id":{"type":"string"},"points":{"type":"array","items":{"type":"array","items":{"type":"number"}},"description":"[[time, gain], ...]"}},"required":["clip_id","points"]}""",
            AgentToolKind.Edit, a =>
            {
                // Point times are converted through this clip's SourceTimeAt, using the clip as it
                // stands before the edit.
                var clip = ClipById(host.Project, Str(a, "clip_id"));
                var keys = new List<VolumeKeyframe>();
                if (a.TryGetProperty("points", out var points) && points.ValueKind == JsonValueKind.Array)
                    foreach (var item in points.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.Array && item.GetArrayLength() >= 2)
                            keys.Add(new VolumeKeyframe(clip.SourceTimeAt(item[0].GetDouble()), Math.Clamp(item[1].GetDouble(), 0, 2)));
                host.Edit("Volume envelope", p =>
                {
                    if (p.FindClip(clip.Id) is { Clip: var c })
                        c.VolumeKeyframes = keys.Count == 0 ? null : keys.OrderBy(k => k.Time).ToList();
                });
                return Ok($"{keys.Count} keyframe(s)");
            });

        Add("duck_music", "Lower music clips automatically wherever other clips have speech or sound.",
            """{"type":"object","properties":{"music_clip_ids":{"type":"array","items":{"type":"string"}},"duck_gain":{"type":"number","description":"default 0.25"}},"required":["music_clip_ids"]}""",
            AgentToolKind.Edit, async (a, ct) =>
            {
                var project = host.Project;
                // A set, so repeated ids count once.
                var music = StrList(a, "music_clip_ids").Select(id => ClipById(project, id).Id).ToHashSet();
                var speech = new List<(double Start, double End)>();
                // The clip list is copied before the awaits below, so the loop walks a fixed
                // snapshot.
                foreach (var (track, clip) in project.AllClips().ToList())
                {
                    // Music clips are never treated as sound to duck under, nor are muted tracks
                    // or clips.
                    if (music.Contains(clip.Id) || track.Muted || clip.Muted) continue;
                    var media = project.FindMedia(clip.MediaId);
                    // Clips without audio or with a missing file are skipped, unlike the tools
                    // that use MediaFor and throw.
                    if (media is null || !media.HasAudio || !File.Exists(media.Path)) continue;
                    // Sound detection uses a fixed -35 dB and 0.35 s minimum; the spans are mapped
                    // to timeline times like the silences above.
                    foreach (var (srcStart, srcEnd) in await Analysis.DetectSoundAsync(media.Path, clip.InPoint, clip.SourceDuration, -35, 0.35, ct))
                        if (TimelineOps.SourceToTimeline(clip, srcStart, srcEnd) is var (start, end))
                            speech.Add((start, end));
                }
                // Ducking gain defaults to 0.25, clamped to 0..1.
                var gain = Math.Clamp(Num(a, "duck_gain") ?? 0.25, 0, 1);
                // All analysis finished before this edit, so clips are found again by id in the
                // edited project and ids no longer present are skipped.
                host.Edit("Duck music", proj =>
                {
                    foreach (var id in music)
                        if (proj.FindClip(id) is { Clip: var c })
                            c.VolumeKeyframes = Analysis.DuckKeyframes(c, speech, gain);
                });
                return Ok($"ducked {music.Count} clip(s) under {speech.Count} sound stretch(es)");
            });

        Add("normalize_loudness", "Set clip volumes so each plays at about -16 LUFS.",
            """{"type":"object","properties":{"clip_ids":{"type":"array","items":{"type":"string"}}},"required":["clip_ids"]}""",
            AgentToolKind.Edit, async (a, ct) =>
            {
                var project = host.Project;
                var gains = new Dictionary<Guid, double>();
                foreach (var id in StrList(a, "clip_ids"))
                {
                    var clip = ClipById(project, id);
                    // The gain moves the clip to -16 LUFS: a clip measuring -22 gets 10^(6/20) ≈
                    // 1.995 and one measuring -10 gets 10^(-6/20) ≈ 0.501, clamped to 0.05..2.
                    // Clips without a measurement are left out.
                    if (await Analysis.MeasureLoudnessAsync(MediaFor(project, clip).Path, clip.InPoint, clip.SourceDuration, ct) is { } lufs)
                        gains[clip.Id] = Math.Clamp(Math.Pow(10, (-16 - lufs) / 20.0), 0.05, 2.0);
                }
                host.Edit("Normalize loudness", p =>
                {
                    foreach (var (id, gain) in gains)
                        if (p.FindClip(id) is { Clip: var c })
                            c.Volume = Math.Round(gain, 3);
                });
                return Ok($"normalized {gains.Count} clip(s)");
            });

        Add("match_color", "Make shots look consistent: measures the reference clip and sets each target clip's colour so its brightness, contrast and colour balance match (replaces the targets' looks). Use for AI-generated shots that vary. strength 0-1 (default 1).",
            """{"type":"object","properties":{"reference_clip_id":{"type":"string"},"clip_ids":{"type":"array","items":{"type":"string"}},"strength":{"type":"number"}},"required":["reference_clip_id","clip_ids"]}""",
            AgentToolKind.Edit, async (a, ct) =>
            {
                var project = host.Project;
                var reference = ClipById(project, Str(a, "reference_clip_id"));
                // The reference is measured with graded: true and every target with graded: false
                // before any edit begins.
                var refStats = await ColorMatch.MeasureAsync(project, reference, graded: true, ct: ct);
                var results = new List<(Guid Id, ColorStats Stats)>();
                foreach (var id in StrList(a, "clip_ids"))
                {
                    var target = ClipById(project, id);
                    // The reference clip is skipped if it also appears in clip_ids.
                    if (target.Id == reference.Id) continue;
                    results.Add((target.Id, await ColorMatch.MeasureAsync(project, target, graded: false, ct: ct)));
                }
                // Strength defaults to 1, clamped to 0..1, and is passed to MatchTo for every
                // target.
                var strength = Math.Clamp(Num(a, "strength") ?? 1, 0, 1);
                host.Edit("Match colour", p =>
                {
                    foreach (var (id, stats) in results)
                        if (p.FindClip(id) is { Clip: var c })
                            ColorMatch.MatchTo(c, stats, refStats, strength);
                });
                // The summary includes refStats through its string form.
                return Ok($"matched {results.Count} clip(s) to {ShortId(reference.Id)} ({refStats})");
            });

        Add("auto_color", "Automatic colour correction for clips: removes colour casts and stretches dull levels (replaces their looks).",
            """{"type":"object","properties":{"clip_ids":{"type":"array","items":{"type":"string"}},"strength":{"type":"number"}},"required":["clip_ids"]}""",
            AgentToolKind.Edit, async (a, ct) =>
            {
                var project = host.Project;
                var results = new List<(Guid Id, ColorStats Stats)>();
                foreach (var id in StrList(a, "clip_ids"))
                {
                    var clip = ClipById(project, id);
                    // All clips are measured first; the corrections are applied together in a
                    // single edit.
                    results.Add((clip.Id, await ColorMatch.MeasureAsync(project, clip, graded: false, ct: ct)));
                }
                var strength = Math.Clamp(Num(a, "strength") ?? 1, 0, 1);
                host.Edit("Auto colour", p =>
                {
                    foreach (var (id, stats) in results)
                        if (p.FindClip(id) is { Clip: var c })
                            ColorMatch.AutoColor(c, stats, strength);
                });
                return Ok($"auto-corrected {results.Count} clip(s)");
            });

        // ---------------------------------------------------------- Canvas & generation

        Sync("set_canvas", "Change the canvas aspect (16:9, 9:16, 1:1, 4:5, 4:3) and fill or fit every video/image clip.",
            """{"type":"object","properties":{"aspect":{"type":"string"},"mode":{"type":"string","enum":["fill","fit"]}},"required":["aspect"]}""",
            AgentToolKind.Edit, a =>
            {
                // Unknown aspects, including "16:9" itself, fall to 1920x1080.
                var (w, h) = (Str(a, "aspect") ?? "16:9") switch
                {
                    "9:16" => (1080, 1920),
                    "1:1" => (1080, 1080),
                    "4:5" => (1080, 1350),
                    "4:3" => (1440, 1080),
                    _ => (1920, 1080),
                };
                // Anything but "fit", including no mode, fills.
                var fill = Str(a, "mode") != "fit";
                host.Edit("Change canvas", p =>
                {
                    p.Width = w;
                    p.Height = h;
                    foreach (var (track, clip) in p.AllClips())
                    {
                        // Clips on locked tracks keep their scale and position.
                        if (track.Locked) continue;
                        var media = p.FindMedia(clip.MediaId);
                        // Text clips, non-visual media and media with unknown width are left
                        // alone.
                        if (media is null || !media.IsVisual || media.Width <= 0) continue;
                        // Scale 1 means fit, so fill is the cover/fit ratio: 1920x1080 media on a
                        // 1080x1920 canvas has fit 0.5625 and cover ≈ 1.778, giving scale ≈ 3.16.
                        var fit = Math.Min((double)w / media.Width, (double)h / media.Height);
                        var cover = Math.Max((double)w / media.Width, (double)h / media.Height);
                        clip.Scale = fill ? cover / fit : 1;
                        // Position is reset to centre in both modes.
                        clip.X = 0;
                        clip.Y = 0;
                    }
                });
                return Ok($"canvas {w}x{h}, clips {(fill ? "fill" : "fit")} the frame");
            });

        // Registered only when the host reports it can generate video, so the agent never sees the
        // tool otherwise.
        if (host.CanGenerateVideo)
        {
            Add("generate_video", "COSTS MONEY (user approves). Generate a video shot from a prompt and place it at a time on a track (default 'B-roll', muted). seconds 4-15.",
                """{"type":"object","properties":{"prompt":{"type":"string"},"seconds":{"type":"integer"},"start":{"type":"number"},"track":{"type":"string"},"from_frame":{"type":"boolean","description":"start from the timeline frame at 'start' (to continue a shot)"},"with_sound":{"type":"boolean"}},"required":["prompt","start"]}""",
                AgentToolKind.Costly, async (a, ct) =>
                {
                    // Seconds default to 5, truncated and clamped to 4..15. A null result from the
                    // host is reported as the user declining.
                    var clip = await host.GenerateVideoAsync(
                        Str(a, "prompt") ?? throw new AgentToolException("prompt is required."),
                        Math.Clamp((int)(Num(a, "seconds") ?? 5), 4, 15), Need(a, "start"),
                        Str(a, "track") ?? "B-roll", Bool(a, "from_frame") ?? false, Bool(a, "with_sound") ?? false, ct)
                        ?? throw new AgentToolException("The user declined this generation.");
                    return Ok($"video clip {ShortId(clip.Id)} at {clip.Start:0.##}–{clip.End:0.##}s",
                        new JsonObject { ["clip_id"] = ShortId(clip.Id) });
                });
        }

        // Same gating as video: absent from the list unless the host can generate images.
        if (host.CanGenerateImages)
        {
            Add("generate_image", "COSTS MONEY (user approves). Generate an image and place it at a time on a track (default 'AI images').",
                """{"type":"object","properties":{"prompt":{"type":"string"},"start":{"type":"number"},"duration":{"type":"number"},"track":{"type":"string"}},"required":["prompt","start"]}""",
                AgentToolKind.Costly, async (a, ct) =>
                {
                    // Duration defaults to 4 s and is passed without clamping; a null result means
                    // the user declined.
                    var clip = await host.GenerateImageAsync(
                        Str(a, "prompt") ?? throw new AgentToolException("prompt is required."),
                        Need(a, "start"), Num(a, "duration") ?? 4, Str(a, "track") ?? "AI images", ct)
                        ?? throw new AgentToolException("The user declined this generation.");
                    return Ok($"image clip {ShortId(clip.Id)} at {clip.Start:0.##}s",
                        new JsonObject { ["clip_id"] = ShortId(clip.Id) });
                });
        }

        // ------------------------------------------------------------ Voice and dubbing

        Sync("list_voices", "Voices that can speak now (id, language). Use a voice id with generate_voiceover or dub.",
            """{"type":"object","properties":{"language":{"type":"string","description":"optional filter, e.g. vi or Vietnamese"}}}""",
            AgentToolKind.Read, a =>
            {
                // The language is reduced to a family with TtsService.LanguageFamily and voices
                // are compared by family; at most 60 are returned.
                var family = Str(a, "language") is { } l ? TtsService.LanguageFamily(l) : null;
                var voices = host.ReadyVoices.Where(v => family is null || v.Family == family).Take(60).ToList();
                return new JsonObject
                {
                    ["voices"] = new JsonArray(voices.Select(v => (JsonNode)new JsonObject
                    {
                        ["id"] = v.Id, ["language"] = v.LanguageName, ["quality"] = v.Quality,
                    }).ToArray()),
                    ["summary"] = voices.Count == 0 ? "no voices ready" + (family is null ? "" : $" for {family}") : $"{voices.Count} voice(s)",
                };
            });

        Add("generate_voiceover", "Speak text (TTS) and place it on a Narration track at a time. voice: an id from list_voices (default: best voice for language). speed 0.7-1.5.",
            """{"type":"object","properties":{"text":{"type":"string"},"start":{"type":"number"},"voice":{"type":"string"},"language":{"type":"string"},"speed":{"type":"number"}},"required":["text","start"]}""",
            AgentToolKind.Slow, async (a, ct) =>
            {
                // Speed defaults to 1, clamped to 0.7..1.5; text is required, while voice and
                // language may be null.
                var clip = await Dubbing.VoiceoverAsync(host,
                    Str(a, "text") ?? throw new AgentToolException("text is required."),
                    Need(a, "start"), Str(a, "voice"), Str(a, "language"),
                    Math.Clamp(Num(a, "speed") ?? 1, 0.7, 1.5), ct);
                return Ok($"voiceover {ShortId(clip.Id)} at {clip.Start:0.##}–{clip.End:0.##}s",
                    new JsonObject { ["clip_id"] = ShortId(clip.Id) });
            });

        Add("sync_voiceover", "Chop a recorded voiceover clip into sentences and move each sentence to its target time: 'captions' (each caption start), 'markers', 'scenes' (each scene change of the video), or 'times' with an explicit list. Long sentences are sped up slightly to fit.",
            """{"type":"object","properties":{"clip_id":{"type":"string"},"to":{"type":"string","enum":["captions","markers","scenes","times"]},"times":{"type":"array","items":{"type":"number"}},"max_speed_up":{"type":"number","description":"default 1.2"}},"required":["clip_id","to"]}""",
            AgentToolKind.Slow, async (a, ct) =>
            {
                var clip = ClipById(host.Project, Str(a, "clip_id"));
                // Times are read only from a JSON array; a non-number element makes GetDouble
                // throw.
                var times = a.TryGetProperty("times", out var t) && t.ValueKind == JsonValueKind.Array
                    ? t.EnumerateArray().Select(x => x.GetDouble()).ToList()
                    : null;
                // Target defaults to "captions"; max_speed_up defaults to 1.2 and is clamped to
                // 1..1.5.
                var report = await Dubbing.SyncVoiceoverAsync(host, clip.Id, Str(a, "to") ?? "captions", times,
                    Math.Clamp(Num(a, "max_speed_up") ?? 1.2, 1, 1.5), ct);
                return Ok(report.Summary, new JsonObject
                {
                    ["pieces"] = new JsonArray(report.Pieces.Select(x => (JsonNode)new JsonObject
                    {
                        ["clip_id"] = ShortId(x.ClipId), ["target"] = R(x.Target), ["start"] = R(x.Start),
                        ["end"] = R(x.End), ["speed"] = x.Speed, ["text"] = x.Text,
                    }).ToArray()),
                });
            });

        Add("match_voiceover", "Re-time a corrected (re-recorded) voiceover to follow the original voiceover: both are transcribed, paired sentence by sentence, and each corrected sentence starts where its original started, at its recorded speed (sped up only when it would run into the next one, never slowed). Saves a new file the original's length on a 'Voiceover (matched)' track where the original plays, and mutes both source clips. Pass the two clips' ids.",
            """{"type":"object","properties":{"original_clip_id":{"type":"string"},"corrected_clip_id":{"type":"string"}},"required":["original_clip_id","corrected_clip_id"]}""",
            AgentToolKind.Slow, async (a, ct) =>
            {
                var original = ClipById(host.Project, Str(a, "original_clip_id"));
                var corrected = ClipById(host.Project, Str(a, "corrected_clip_id"));
                // A clip with a null MediaId, such as a text clip, is rejected before any
                // transcription starts.
                var report = await VoiceMatch.MatchAsync(host,
                    original.MediaId ?? throw new AgentToolException("original_clip_id is not an audio clip."),
                    corrected.MediaId ?? throw new AgentToolException("corrected_clip_id is not an audio clip."),
                    progress: null, ct, originalClipId: original.Id, correctedClipId: corrected.Id);
                return Ok(report.Summary, new JsonObject
                {
                    ["clip_id"] = ShortId(report.Clip.Id),
                    ["sections"] = new JsonArray(report.Plan.Speech.Select(x => (JsonNode)new JsonObject
                    {
                        ["start"] = R(x.OutStart), ["end"] = R(x.OutEnd), ["tempo"] = Math.Round(x.Tempo, 2), ["text"] = x.Text,
                    }).ToArray()),
                });
            });

        Add("dub", "Dub the video into another language: translate each spoken sentence, speak it (TTS), place it at the original sentence's time (sped up a little if long), then duck, mute or keep the original voice, and add translated captions.",
            """{"type":"object","properties":{"language":{"type":"string","description":"e.g. Vietnamese, Spanish"},"voice":{"type":"string"},"original":{"type":"string","enum":["duck","mute","keep"]},"captions":{"type":"boolean"},"clip_ids":{"type":"array","items":{"type":"string"},"description":"only dub these clips"}},"required":["language"]}""",
            AgentToolKind.Slow, async (a, ct) =>
            {
                // An empty list is passed as null in the options below.
                var ids = StrList(a, "clip_ids").Select(id => ClipById(host.Project, id).Id).ToList();
                // Any value other than mute or keep, including none, ducks the original voice.
                var original = (Str(a, "original") ?? "duck") switch
                {
                    "mute" => OriginalAudio.Mute,
                    "keep" => OriginalAudio.Keep,
                    _ => OriginalAudio.Duck,
                };
                // Language defaults to English and captions to on; no progress callback is given.
                var report = await Dubbing.DubAsync(host,
                    new DubOptions(Str(a, "language") ?? "English", Str(a, "voice"), original,
                        Captions: Bool(a, "captions") ?? true, SourceClipIds: ids.Count > 0 ? ids : null), null, ct);
                return Ok(report.Summary);
            });

        Add("export_video", "Only when the user asks for a file. Renders an MP4 (user approves). short_side: 2160, 1080, 720 or 480 (default 1080).",
            """{"type":"object","properties":{"file_name":{"type":"string"},"short_side":{"type":"integer"}}}""",
            AgentToolKind.Costly, async (a, ct) =>
            {
                // Short side defaults to 1080 and fractions are truncated; file_name may be null.
                var path = await host.ExportAsync(Str(a, "file_name"), (int)(Num(a, "short_side") ?? 1080), ct);
                return Ok($"exported {path}");
            });

        // Everything below is static local functions used by the handlers above; being local
        // functions, they are callable even though they follow the return.
        return tools;

        // ------------------------------------------------------------------ Argument helpers

        static double? Num(JsonElement a, string key) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(key, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.Number => v.GetDouble(),
                JsonValueKind.String when double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
                _ => null,
            }
            : null;

        // Only string values count; a number or boolean under the key returns null.
        static string? Str(JsonElement a, string key) =>
            a.ValueKind == JsonValueKind.Object && a.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;

        // Only the JSON literals true and false count; the string "true" returns null.
        static bool? Bool(JsonElement a, string key) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(key, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

        // Turns an absent or unreadable number into the agent-facing "'key' is required." error.
        static double Need(JsonElement a, string key) =>
            Num(a, key) ?? throw new AgentToolException($"'{key}' is required.");

        // A lone string counts as a one-item list, and non-string array items are skipped. The
        // iterator is lazy, so callers' ToList is what runs it.
        static IEnumerable<string> StrList(JsonElement a, string key)
        {
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(key, out var v)) yield break;
            if (v.ValueKind == JsonValueKind.String) yield return v.GetString()!;
            else if (v.ValueKind == JsonValueKind.Array)
                foreach (var x in v.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.String) yield return x.GetString()!;
        }

        // Resolves an agent-supplied id to exactly one clip across all tracks.
        static Clip ClipById(Project p, string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new AgentToolException("clip_id is required.");
            id = id.Trim().ToLowerInvariant();
            // Hyphens are removed only for the comparison, so a full hyphenated Guid, the 32-digit
            // form or an 8-digit short id all match. A very short prefix such as "a" is likely to
            // hit several clips.
            var matches = p.AllClips().Where(x => x.Clip.Id.ToString("N").StartsWith(id.Replace("-", ""), StringComparison.Ordinal)).ToList();
            // Zero or several matches throw; the messages show the trimmed, lowercased id with its
            // hyphens.
            return matches.Count switch
            {
                1 => matches[0].Clip,
                0 => throw new AgentToolException($"No clip with id '{id}'. Call get_timeline for current ids."),
                _ => throw new AgentToolException($"Clip id '{id}' is ambiguous."),
            };
        }

        // Id prefix is tried before name, so a track named like a hex prefix of another track's id
        // resolves to that other track. Names match case-insensitively; hyphens are not removed
        // here.
        static Track? TrackById(Project p, string? id) => string.IsNullOrWhiteSpace(id)
            ? null
            : p.Tracks.FirstOrDefault(t => t.Id.ToString("N").StartsWith(id.Trim().ToLowerInvariant(), StringComparison.Ordinal))
              ?? p.Tracks.FirstOrDefault(t => string.Equals(t.Name, id.Trim(), StringComparison.OrdinalIgnoreCase));

        // Throws for clips with no media, such as text clips, and for media whose file no longer
        // exists.
        static MediaAsset MediaFor(Project p, Clip c)
        {
            var media = p.FindMedia(c.MediaId);
            return media is not null && File.Exists(media.Path)
                ? media
                : throw new AgentToolException("That clip has no media file (text clip or missing file).");
        }
    }

    /// <summary>
    /// Serializes the project and editor state into the object get_timeline returns and other tools
    /// point the agent to for ids.
    /// </summary>
    public static JsonObject Timeline(IAgentHost host)
    {
        var p = host.Project;
        return new JsonObject
        {
            ["duration"] = R(p.Duration),
            ["fps"] = p.Fps,
            ["canvas"] = $"{p.Width}x{p.Height}",
            ["playhead"] = R(host.Playhead),
            ["selected"] = new JsonArray(host.Selection.Select(id => (JsonNode)ShortId(id)).ToArray()),
            ["tracks"] = new JsonArray(p.Tracks.Select(t => (JsonNode)new JsonObject
            {
                ["id"] = ShortId(t.Id),
                ["name"] = t.Name,
                ["kind"] = t.Kind.ToString().ToLowerInvariant(),
                ["muted"] = t.Muted,
                ["hidden"] = t.Hidden,
                ["locked"] = t.Locked,
                ["clips"] = new JsonArray(t.Clips.OrderBy(c => c.Start).Select(c =>
                {
                    var clip = new JsonObject
                    {
                        ["id"] = ShortId(c.Id),
                        ["start"] = R(c.Start),
                        ["end"] = R(c.End),
                    };
                    // A null MediaId marks a text clip, shown with its text; media clips show
                    // their name and source in-point.
                    if (c.MediaId is null)
                    {
                        clip["text"] = c.Text;
                    }
                    else
                    {
                        clip["media"] = c.Name;
                        clip["source_in"] = R(c.InPoint);
                    }
                    // Fields are written only when they differ from their defaults, with a 1e-6
                    // tolerance for speed and volume, keeping the output compact.
                    if (Math.Abs(c.Speed - 1) > 1e-6) clip["speed"] = c.Speed;
                    if (Math.Abs(c.Volume - 1) > 1e-6) clip["volume"] = R(c.Volume);
                    if (c.Muted) clip["muted"] = true;
                    if (c.FadeIn > 0) clip["fade_in"] = R(c.FadeIn);
                    if (c.FadeOut > 0) clip["fade_out"] = R(c.FadeOut);
                    if (c.Filter != "None") clip["filter"] = c.Filter;
                    if (c.Transition != TransitionKind.None) clip["transition"] = c.Transition.ToString();
                    // Only the number of keyframes is reported, not their times or gains.
                    if (c.VolumeKeyframes is { Count: > 0 }) clip["volume_keyframes"] = c.VolumeKeyframes.Count;
                    return (JsonNode)clip;
                }).ToArray()),
            }).ToArray()),
            ["media"] = new JsonArray(p.Media.Select(m => (JsonNode)new JsonObject
            {
                // Media ids use the same 8-digit short form that add_media_to_timeline matches by
                // prefix.
                ["id"] = ShortId(m.Id), ["name"] = m.Name, ["kind"] = m.Kind.ToString().ToLowerInvariant(),
                ["duration"] = R(m.Duration), ["has_audio"] = m.HasAudio,
            }).ToArray()),
            ["markers"] = new JsonArray(p.Markers.Select(m => (JsonNode)new JsonObject
            {
                // Markers are listed in project order with rounded times.
                ["time"] = R(m.Time), ["label"] = m.Label,
            }).ToArray()),
        };
    }
}
