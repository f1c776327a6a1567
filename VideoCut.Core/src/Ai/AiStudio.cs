/*
 * Builds prompts for a chat model and turns its JSON answers into editor data such as edit plans,
 * copilot replies, chapters, clip and B-roll ideas, translations and scenes. Each request method
 * assembles a system prompt and a user message, often embedding text from TranscriptText, and
 * sends them through the injected client's ChatJsonAsync. The returned JsonElement is read with
 * the Num, Str and Items helpers, which give fallbacks instead of throwing on missing or mistyped
 * fields. The model name is read from ChatModel at each call, so changing it affects only later
 * requests. Times, lengths and counts are clamped, filtered and sorted in code rather than taken
 * as the model returns them.
 */
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace VideoCut.Core.Ai;

/// <summary>One message in a chat.</summary>
public sealed record ChatMessage(string Role, string Content);

/// <summary>
/// Carries an optional HTTP status, error code and request id alongside the message; TranslateAsync
/// throws it with only a message, leaving all three null.
/// </summary>
public sealed class QuataRelException : Exception
{
    public HttpStatusCode? Status { get; }
    public string? Code { get; }
    public string? RequestId { get; }

    public QuataRelException(string message, HttpStatusCode? status = null, string? code = null,
        string? requestId = null, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
        Code = code;
        RequestId = requestId;
    }
}

/// <summary>
/// Holds one client and a model name that every request method shares, and keeps no other state
/// between calls.
/// </summary>
public sealed class AiStudio
{
    private readonly QuataRelClient _client;

    /// <summary>Chat model used by the editing copilot and analysis helpers.</summary>
    public string ChatModel { get; set; }

    public AiStudio(QuataRelClient client, string chatModel)
    {
        _client = client;
        ChatModel = chatModel;
    }

    /// <summary>
    /// Shared opening of the system prompt in PlanEditAsync and CopilotAsync; CopilotAsync appends
    /// a sentence right after it, so the text ends with a period and no newline.
    /// </summary>
    private const string EditorRole =
        "You are the editing assistant inside QuataRel Video Cut, a desktop video editor. " +
        "You change the user's timeline by returning actions that the editor applies after the user reviews them.";

    /// <summary>
    /// Action schema given to the model in both edit prompts; the answers are handed to
    /// AiBackendClient.ParseCommandResult, so a type name or key changed here changes what that
    /// parser receives.
    /// </summary>
    private const string ActionList =
        """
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
    /// Uses invariant culture so prompts always use a dot separator whatever the user's locale,
    /// e.g. 83.456 becomes "83.46".
    /// </summary>
    private static string T(double s) => s.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Timestamped transcript text, truncated to <paramref name="maxChars"/>.</summary>
    public static string TranscriptText(IReadOnlyList<TimedLine> lines, int maxChars = 60000)
    {
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            // Each line becomes, for example, "[12.50-15.00] hello" plus a newline, with
            // surrounding whitespace trimmed from the text.
            var part = $"[{T(line.Start)}-{T(line.End)}] {line.Text.Trim()}\n";
            // Lines are added whole; the first one that would pass maxChars is replaced by a
            // marker and the loop stops, so the marker can push the result slightly past the
            // limit. An empty list returns an empty string.
            if (sb.Length + part.Length > maxChars)
            {
                sb.Append("[transcript truncated]\n");
                break;
            }
            sb.Append(part);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Sends a two-message conversation, system then user, with the current ChatModel; the default
    /// budget of 4000 is passed on as maxTokens.
    /// </summary>
    private Task<JsonElement> AskJson(string system, string user, int maxTokens = 4000, CancellationToken ct = default) =>
        _client.ChatJsonAsync(ChatModel, new[] { new ChatMessage("system", system), new ChatMessage("user", user) }, maxTokens, ct);

    /// <summary>
    /// Accepts a number written either as a JSON number or as a numeric string such as "12.5"; a
    /// missing key, null, boolean or unparseable string yields the fallback.
    /// </summary>
    private static double Num(JsonElement e, string key, double fallback = 0.0) =>
        e.TryGetProperty(key, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.Number => v.GetDouble(),
                JsonValueKind.String when double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
                _ => fallback
            }
            : fallback;

    /// <summary>
    /// Gives an empty string for a missing key or a non-string value, which lets callers drop
    /// unusable items with a Length &gt; 0 check.
    /// </summary>
    private static string Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Yields nothing when the key is absent or not an array, so callers return an empty list
    /// instead of failing on a malformed answer.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement root, string key) =>
        root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Serializes the timeline state with default System.Text.Json options; the property pattern
    /// sends a null or empty transcript to the fixed notice.
    /// </summary>
    private static string Context(object timelineState, IReadOnlyList<TimedLine> transcript) =>
        "Timeline state:\n" + JsonSerializer.Serialize(timelineState) + "\n\n" +
        (transcript is { Count: > 0 } ? "Transcript (timeline seconds):\n" + TranscriptText(transcript) + "\n" : "No transcript available.\n");

    /// <summary>Plans editing actions for a natural-language command.</summary>
    public async Task<AiCommandResult> PlanEditAsync(string command, object timelineState, IReadOnlyList<TimedLine> transcript, CancellationToken ct = default)
    {
        // The whole answer is passed to ParseCommandResult, so the keys requested in this prompt
        // are the ones that parser sees.
        string system = EditorRole + "\n\n" + ActionList + "\n" +
            """Answer with JSON only: {"actions":[...],"explanation":"one or two sentences for the user","confidence":0..1}. Use exact clip ids from the timeline. Use the transcript times to find what was said when. If the request can't be done with these actions, return no actions and explain why.""";
        string user = Context(timelineState, transcript) + "\nRequest: " + command;
        return AiBackendClient.ParseCommandResult(await AskJson(system, user, ct: ct));
    }

    /// <summary>Replies to chat messages about the edit and applies edits when asked.</summary>
    public async Task<CopilotReply> CopilotAsync(IReadOnlyList<ChatMessage> history, object timelineState, IReadOnlyList<TimedLine> transcript, CancellationToken ct = default)
    {
        // The timeline context goes into the system message, rebuilt on every call, so the model
        // sees the current state rather than whatever state earlier turns described.
        string system = EditorRole + " You also give advice on pacing, structure, titles, hooks and captions.\n\n" + ActionList + "\n" +
            Context(timelineState, transcript) + "\n" +
            """Answer with JSON only: {"reply":"your answer in plain text (short paragraphs or bullet lines)","actions":[...]} — include actions only when the user asks you to change the timeline, otherwise an empty list.""";
        var messages = new List<ChatMessage> { new("system", system) };
        // Only the last 20 history messages are sent, which bounds the prompt for long chats, and
        // the system message always comes first.
        messages.AddRange(history.TakeLast(20));
        var root = await _client.ChatJsonAsync(ChatModel, messages, 4000, ct);
        // The same JSON root is read twice: once as a command plan for the actions and once for
        // the reply text.
        var plan = AiBackendClient.ParseCommandResult(root);
        string reply = Str(root, "reply");
        // If the model left reply out or blank, the plan's explanation is shown instead.
        if (string.IsNullOrWhiteSpace(reply)) reply = plan.Explanation;
        // A plan is attached only when it has at least one action, so callers can treat null as
        // nothing to apply.
        return new CopilotReply(reply, plan.Actions.Count > 0 ? plan : null);
    }

    /// <summary>Suggests chapter markers from the transcript.</summary>
    public async Task<List<Chapter>> ChaptersAsync(IReadOnlyList<TimedLine> transcript, double duration, CancellationToken ct = default)
    {
        string system =
            """You split videos into YouTube chapters. Answer with JSON only: {"chapters":[{"time":seconds,"title":"2-6 words"}]}. The first chapter starts at 0. Chapters are at least 20 seconds apart and start where a new topic begins.""";
        string user = "Video length: " + T(duration) + "s\nTranscript:\n" + TranscriptText(transcript);
        // Times are clamped into 0..duration, untitled entries are dropped, and the rest are
        // sorted by time.
        var chapters = Items(await AskJson(system, user, ct: ct), "chapters")
            .Select(c => new Chapter(Math.Clamp(Num(c, "time"), 0, duration), Str(c, "title").Trim()))
            .Where(c => c.Title.Length > 0)
            .OrderBy(c => c.Time)
            .ToList();
        // The earliest chapter is moved to 0 when it starts later than 0.01 s, so the list always
        // begins at the start of the video.
        if (chapters.Count > 0 && chapters[0].Time > 0.01)
            chapters[0] = chapters[0] with { Time = 0 };
        // Enforce a 10 s minimum gap.
        var filtered = new List<Chapter>();
        // Greedy pass: a chapter is kept only if it is at least 10 s after the last kept one, e.g.
        // times 0, 6, 14 and 30 keep 0, 14 and 30.
        foreach (var c in chapters)
            if (filtered.Count == 0 || c.Time - filtered[^1].Time >= 10)
                filtered.Add(c);
        return filtered;
    }

    /// <summary>Chapters formatted for a YouTube description.</summary>
    public static string YouTubeChapters(IEnumerable<Chapter> chapters) =>
        string.Join('\n', chapters.Select(c =>
        {
            // Fractional seconds are dropped, and hours appear only from 3600 s on, e.g. 75.9
            // gives "1:15" and 3725 gives "1:02:05".
            var span = TimeSpan.FromSeconds(Math.Floor(c.Time));
            string stamp = span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
            return stamp + " " + c.Title;
        }));

    /// <summary>Finds engaging short clips in the transcript.</summary>
    public async Task<List<ClipIdea>> FindClipsAsync(IReadOnlyList<TimedLine> transcript, int count, double minSeconds, double maxSeconds, CancellationToken ct = default)
    {
        string system =
            """You find the most engaging moments in long videos for short-form clips (Shorts, Reels, TikTok). Each clip must make sense on its own, start at the beginning of a sentence and end at the end of one. Answer with JSON only: {"clips":[{"start":seconds,"end":seconds,"title":"catchy title","reason":"why it works"}]}.""";
        string user = $"Find up to {count} clips between {T(minSeconds)} and {T(maxSeconds)} seconds long.\nTranscript:\n{TranscriptText(transcript)}";
        var root = await AskJson(system, user, ct: ct);
        // Clip ends are capped at the last transcript end; with no transcript there is no cap.
        double end = transcript.Count > 0 ? transcript.Max(l => l.End) : double.MaxValue;
        // Negative starts become 0. A clip is kept if its length is at least the smaller of
        // minSeconds and 3, and at most 1.5 times maxSeconds, e.g. 15..60 s limits pass lengths
        // from 3 to 90 s. The first count survivors are kept in the model's order.
        return Items(root, "clips")
            .Select(c => new ClipIdea(Math.Max(0, Num(c, "start")), Math.Min(end, Num(c, "end")), Str(c, "title"), Str(c, "reason")))
            .Where(c => c.End - c.Start >= Math.Min(minSeconds, 3) && c.End - c.Start <= maxSeconds * 1.5)
            .Take(count)
            .ToList();
    }

    /// <summary>Translates subtitle lines into another language, keeping the order.</summary>
    public async Task<List<string>> TranslateAsync(IReadOnlyList<string> lines, string language, CancellationToken ct = default)
    {
        var result = new List<string>();
        const int batch = 60;
        // Each batch of 60 lines is a separate request, and results are appended in input order,
        // e.g. 130 lines make requests of 60, 60 and 10.
        for (int i = 0; i < lines.Count; i += batch)
        {
            var chunk = lines.Skip(i).Take(batch).ToList();
            string system = $"You translate video subtitles into {language}. Keep each line short and natural for on-screen captions. " +
                            """Answer with JSON only: {"lines":["..."]} with exactly one output line per input line, in the same order.""";
            // The chunk is sent as a JSON object with a lines array, so line boundaries survive
            // even when a line contains newlines.
            var root = await AskJson(system, JsonSerializer.Serialize(new { lines = chunk }), ct: ct);
            // Non-string items are kept as their raw JSON text rather than dropped, so they still
            // count toward the line total.
            var translated = Items(root, "lines").Select(l => l.ValueKind == JsonValueKind.String ? l.GetString() ?? "" : l.ToString()).ToList();
            // A count mismatch throws and discards batches already translated, because the output
            // lines could not be matched back to their subtitles.
            if (translated.Count != chunk.Count)
                throw new QuataRelException($"The translation came back with {translated.Count} lines instead of {chunk.Count}. Try again.");
            result.AddRange(translated);
        }
        return result;
    }

    /// <summary>Suggests where to add B-roll (cutaway) shots and what to generate.</summary>
    public async Task<List<BrollIdea>> BrollIdeasAsync(IReadOnlyList<TimedLine> transcript, int count, CancellationToken ct = default)
    {
        string system =
            """You are a video editor choosing B-roll cutaways. For moments where a visual would help, write a text-to-video prompt (concrete subject, setting, camera movement, lighting; no text, logos or real people's names). Answer with JSON only: {"broll":[{"start":seconds,"duration":4-8,"prompt":"...","why":"short reason"}]}.""";
        var root = await AskJson(system, $"Suggest up to {count} B-roll shots.\nTranscript:\n{TranscriptText(transcript)}", ct: ct);
        // A missing duration defaults to 5 s and every duration is clamped to 4..10. Entries
        // without a prompt are dropped, and the rest are sorted by start and cut to count.
        return Items(root, "broll")
            .Select(b => new BrollIdea(Math.Max(0, Num(b, "start")), Math.Clamp(Num(b, "duration", 5), 4, 10), Str(b, "prompt"), Str(b, "why")))
            .Where(b => b.Prompt.Length > 0)
            .OrderBy(b => b.Start)
            .Take(count)
            .ToList();
    }

    /// <summary>Breaks a script into scenes, each with narration and a visual prompt.</summary>
    public async Task<List<Scene>> ScriptToScenesAsync(string script, int maxScenes, CancellationToken ct = default)
    {
        string system =
            """You turn a video script into shots for an AI video generator. Each scene has the narration spoken over it, a detailed text-to-video prompt for the visual (subject, setting, action, camera, lighting, style; no on-screen text), and a length of 4-10 seconds that fits the narration. Keep a consistent visual style across scenes. Answer with JSON only: {"scenes":[{"narration":"...","visual":"...","seconds":5}]}.""";
        var root = await AskJson(system, $"Make at most {maxScenes} scenes.\nScript:\n{script}", ct: ct);
        // Seconds are rounded to the nearest integer and clamped to 4..10, defaulting to 5, e.g.
        // 3.6 gives 4 and 12 gives 10; scenes without a visual prompt are dropped.
        return Items(root, "scenes")
            .Select(s => new Scene(Str(s, "narration"), Str(s, "visual"), (int)Math.Clamp(Math.Round(Num(s, "seconds", 5)), 4, 10)))
            .Where(s => s.Visual.Length > 0)
            .Take(maxScenes)
            .ToList();
    }

    /// <summary>YouTube title and thumbnail ideas.</summary>
    public async Task<List<string>> TitleIdeasAsync(IReadOnlyList<TimedLine> transcript, CancellationToken ct = default)
    {
        string system = """You write YouTube titles and thumbnail ideas. Answer with JSON only: {"titles":["..."]} with 5 short, click-worthy but honest titles.""";
        // Uses a 20,000-character transcript limit instead of the 60,000 default.
        var root = await AskJson(system, "Transcript:\n" + TranscriptText(transcript, 20_000), ct: ct);
        // Non-string items become empty and are filtered out, so the list can hold fewer or more
        // titles than the five the prompt asks for.
        return Items(root, "titles").Select(t => t.ValueKind == JsonValueKind.String ? t.GetString()! : "").Where(t => t.Length > 0).ToList();
    }
}
