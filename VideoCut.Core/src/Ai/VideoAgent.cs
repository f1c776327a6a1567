using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VideoCut.Core.Ai;

/// <summary>
/// The editing agent: the model is given the <see cref="AgentTools"/> as functions and works through
/// the request by calling them, one model turn after another, until it answers without a tool call.
/// The conversation is kept between runs, so a follow-up request can refer to the last one, until
/// <see cref="Reset"/>.
/// </summary>
/// <remarks>
/// The awaits here keep the caller's context on purpose: tools edit the host's project and the
/// events update the chat, both of which belong to the thread that started the run.
/// </remarks>
public sealed class VideoAgent
{
    /// <summary>
    /// Model turns per run. A run that needs more stops with a note, and the user can ask it to
    /// go on; this keeps a model that loops on a failing tool from spending without end.
    /// </summary>
    private const int MaxTurns = 30;

    private const string SystemPrompt =
        """
        You are the editing agent inside QuataRel Video Cut, a desktop video editor. You edit the user's open timeline yourself by calling the tools you are given; every change you make goes straight onto the timeline, and the user can undo your whole run with one Ctrl+Z.
        - Start with get_timeline to learn the tracks, clips, ids, playhead and selection; call it again after edits when you need fresh ids or times.
        - Times are seconds on the timeline. Clip, track and media ids are the short ids the tools return.
        - Do what the user asked and nothing else. When the request is unclear or can't be done with the tools, say so instead of guessing.
        - Tools marked COSTS MONEY or that export a file ask the user first. Use them only when the request calls for them; when the user declines, don't ask again in this run.
        - When a tool returns an error, read it and fix the call, or explain the problem; don't repeat the same failing call.
        - When you are done, answer with a short plain-text summary of what you changed, in the user's language.
        """;

    /// <summary>Tool results go to the model unescaped, so non-Latin text costs no extra tokens.</summary>
    private static readonly JsonSerializerOptions ResultJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly QuataRelClient _client;
    private readonly IAgentHost _host;
    private readonly JsonArray _messages = new();

    public VideoAgent(QuataRelClient client, IAgentHost host, string model)
    {
        _client = client;
        _host = host;
        Model = model;
    }

    /// <summary>The chat model; read at every model turn, so a change applies from the next turn.</summary>
    public string Model { get; set; }

    /// <summary>Prompt tokens of all runs so far.</summary>
    public int PromptTokens { get; private set; }

    /// <summary>Completion tokens of all runs so far.</summary>
    public int CompletionTokens { get; private set; }

    /// <summary>What all runs so far cost, as the server reported it per call (calls with no report add nothing).</summary>
    public double CostUsd { get; private set; }

    /// <summary>Forgets the conversation, so the next run starts fresh. The counters keep adding up.</summary>
    public void Reset() => _messages.Clear();

    /// <summary>
    /// Runs one request to the end and returns the model's closing answer. Each tool call is reported
    /// through <paramref name="onEvent"/> as it starts and finishes; text the model writes beside its
    /// tool calls comes as <see cref="AgentThinking"/>.
    /// </summary>
    public async Task<string> RunAsync(string request, Action<AgentEvent> onEvent, CancellationToken ct)
    {
        // The tools are made per run, because which ones exist depends on what the host can do now
        // (paid generation only with a key that allows it).
        var tools = AgentTools.Create(_host);
        var byName = tools.ToDictionary(t => t.Name);
        var schema = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
        {
            ["type"] = "function",
            ["function"] = new JsonObject
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["parameters"] = t.Parameters.DeepClone(),
            },
        }).ToArray());

        if (_messages.Count == 0)
            _messages.Add(new JsonObject { ["role"] = "system", ["content"] = SystemPrompt });
        _messages.Add(new JsonObject { ["role"] = "user", ["content"] = request });

        int prompt = 0, completion = 0, steps = 0;
        // Calls of the last assistant message that have no tool result yet. If the run stops
        // between them, they are answered as not run, since the API refuses a transcript where a
        // tool call has no result.
        var unanswered = new List<ToolCall>();
        try
        {
            for (var turn = 0; turn < MaxTurns; turn++)
            {
                ct.ThrowIfCancellationRequested();
                var result = await _client.ChatToolsAsync(Model, _messages, schema, ct: ct);
                prompt += result.PromptTokens;
                completion += result.CompletionTokens;
                PromptTokens += result.PromptTokens;
                CompletionTokens += result.CompletionTokens;
                CostUsd += result.CostUsd ?? 0;
                _messages.Add(result.AssistantMessage);

                var text = result.AssistantMessage["content"]?.GetValue<string>() ?? "";
                if (result.Calls.Count == 0)
                {
                    onEvent(new AgentFinished(text, steps, prompt, completion));
                    return text;
                }
                if (!string.IsNullOrWhiteSpace(text)) onEvent(new AgentThinking(text.Trim()));

                unanswered.AddRange(result.Calls);
                foreach (var call in result.Calls)
                {
                    ct.ThrowIfCancellationRequested();
                    steps++;
                    var content = await RunToolAsync(call, byName, onEvent, ct);
                    unanswered.Remove(call);
                    _messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = call.Id, ["content"] = content });
                }
            }
        }
        finally
        {
            foreach (var call in unanswered)
                _messages.Add(new JsonObject
                {
                    ["role"] = "tool", ["tool_call_id"] = call.Id,
                    ["content"] = Error("Not run: the run was stopped."),
                });
        }

        var stopped = $"I stopped after {MaxTurns} rounds of tool calls without finishing. Ask me to continue, or undo with Ctrl+Z.";
        onEvent(new AgentFinished(stopped, steps, prompt, completion));
        return stopped;
    }

    /// <summary>
    /// Runs one tool call and returns the result text for the model. What goes wrong inside the
    /// call (an unknown tool, arguments that aren't a JSON object or have the wrong types, a tool
    /// that refuses, a declined confirmation) becomes an error result the model can act on; only a
    /// cancel ends the run.
    /// </summary>
    private async Task<string> RunToolAsync(ToolCall call, Dictionary<string, AgentTool> byName,
        Action<AgentEvent> onEvent, CancellationToken ct)
    {
        if (!byName.TryGetValue(call.Name, out var tool))
        {
            var unknown = $"There is no tool named '{call.Name}'.";
            onEvent(new AgentToolFinished(call.Id, call.Name, false, unknown));
            return Error(unknown);
        }

        JsonElement args = default;
        string? argError = null;
        try
        {
            // Some models send an empty string for a call without arguments.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(call.Arguments) ? "{}" : call.Arguments);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) args = doc.RootElement.Clone();
            else argError = "The arguments must be a JSON object.";
        }
        catch (JsonException ex)
        {
            argError = "The arguments are not valid JSON: " + ex.Message;
        }

        onEvent(new AgentToolStarted(call.Id, tool.Name, argError == null ? Describe(args) : Shorten(call.Arguments, 120), tool.Kind));
        if (argError != null)
        {
            onEvent(new AgentToolFinished(call.Id, tool.Name, false, argError));
            return Error(argError);
        }

        try
        {
            // Costly tools ask the user themselves, with the price or the file (the host's
            // generate and export), and a refusal comes back as an error below.
            var node = await tool.Run(args, ct);
            var summary = node is JsonObject o && o["summary"] is JsonValue s && s.TryGetValue<string>(out var text) ? text : "done";
            onEvent(new AgentToolFinished(call.Id, tool.Name, true, summary));
            return node.ToJsonString(ResultJson);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Not only AgentToolException: a wrong argument type throws from JsonElement
            // (InvalidOperationException, FormatException), and a failed generation or ffmpeg run
            // is still something the model should hear about and explain.
            onEvent(new AgentToolFinished(call.Id, tool.Name, false, ex.Message));
            return Error(ex.Message);
        }
    }

    private static string Error(string message) =>
        new JsonObject { ["ok"] = false, ["error"] = message }.ToJsonString(ResultJson);

    /// <summary>A one-line view of the arguments for the chat and the confirmation, e.g. <c>time=3.5, clip_id=1a2b3c4d</c>.</summary>
    private static string Describe(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object) return "";
        var parts = args.EnumerateObject().Select(p => p.Name + "=" + p.Value.ValueKind switch
        {
            JsonValueKind.String => "\"" + Shorten(p.Value.GetString() ?? "", 60) + "\"",
            JsonValueKind.Array => $"[{p.Value.GetArrayLength()} item(s)]",
            JsonValueKind.Object => "{…}",
            _ => p.Value.GetRawText(),
        });
        return Shorten(string.Join(", ", parts), 160);
    }

    private static string Shorten(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
