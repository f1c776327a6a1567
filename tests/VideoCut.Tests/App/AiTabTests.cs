/*
 * Drives the AI tab's assistant in a headless Avalonia app through real editor view models, with
 * QuataRel requests answered by the shared QuataRelStandIn collection fixture. Each test builds an
 * editor with Editor, which saves the given key before the view model exists. The test can seed a
 * transcript with Captions and sends chat requests with Run, which goes through the same
 * SendCommand the UI uses. Assertions then read the chat messages, status text and project, and
 * undo through the editor to show that a run or plan forms a single step. Until polls for state
 * that a fire-and-forget refresh sets later.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using VideoCut.App.Services;
using VideoCut.App.ViewModels;
using VideoCut.Core.Ai;
using VideoCut.Core.Editing;
using VideoCut.Core.Model;

namespace VideoCut.Tests.App;

/// <summary>The AI tab's assistant over the real QuataRelClient and the QuataRel stand-in.</summary>
[Collection(QuataRelStandIn.Collection)]
public class AiTabTests
{
    /// <summary>
    /// The exact text every AI command must show while no QuataRel key is saved.
    /// </summary>
    private const string Connect = "Connect QuataRel MCP at the top of the AI tab first.";

    /// <summary>An editor on a new project, with <paramref name="key"/> saved as the QuataRel key.</summary>
    internal static EditorViewModel Editor(string key)
    {
        // The key is saved on the services before the editor is built, so the editor and its
        // assistant start with it; an empty key means no key.
        var services = AppServices.Create();
        services.SetQuataRelKey(key);
        return new EditorViewModel(services, services.Store.Create("AI tab"), () => { });
    }

    /// <summary>A Captions track, one 10 s line each: the transcript the one-click tools read.</summary>
    internal static void Captions(EditorViewModel editor, params string[] lines) => editor.Edit("Captions", p =>
    {
        // Clip i starts at i * 10 and lasts 10 s, so four lines cover 0–40 s with no gaps, which
        // gives the chapter and clip-idea timings asserted below.
        var track = TimelineOps.AddTrack(p, TrackKind.Text);
        track.Name = "Captions";
        for (var i = 0; i < lines.Length; i++) track.Clips.Add(new Clip { Name = "Caption", Text = lines[i], Start = i * 10, Duration = 10 });
    });

    private static async Task Run(CopilotViewModel ai, string request)
    {
        // SendCommand reads its request from Input, so Input is set first, exactly as typing into
        // the box would do.
        ai.Input = request;
        await ai.SendCommand.ExecuteAsync(null);
    }

    [AvaloniaFact]
    public async Task WithoutAKeyEveryCommandSaysToConnectAndASavedKeyIsKept()
    {
        // An empty key leaves the assistant unconnected, so every command below must stop before
        // any request is made.
        var editor = Editor("");
        using var services = editor.Services;
        var ai = editor.Copilot;
        Captions(editor, "Hello world");
        // Covers agent mode, review mode (AgentMode false) and the four one-click tools; the
        // review-mode entry leaves AgentMode false for the rest of the test.
        Func<Task>[] commands =
        [
            () => Run(ai, "Split at 2s"),
            () => { ai.AgentMode = false; return Run(ai, "Split at 2s"); },
            () => ai.MakeChaptersCommand.ExecuteAsync(null), () => ai.FindClipsCommand.ExecuteAsync(null),
            () => ai.TranslateCaptionsCommand.ExecuteAsync(null), () => ai.SuggestTitlesCommand.ExecuteAsync(null),
        ];
        foreach (var command in commands)
        {
            // Cleared before each command so the assertion proves that this command set the
            // message itself.
            ai.Message = "";
            await command();
            Assert.Equal(Connect, ai.Message);
        }
        // No command may add to the chat while unconnected.
        Assert.Empty(ai.Messages);

        editor.Studio.ApiKeyInput = "tab-key";
        editor.Studio.SaveKeyCommand.Execute(null);
        // A new AppServices reads settings again, so this shows that the key from the Studio panel
        // was persisted, not only held in memory.
        Assert.Equal("tab-key", AppServices.Create().Settings.QuataRelKey);
        // Saving the key starts an account refresh that is not awaited, so the test polls until
        // the balance is shown.
        await Until(() => editor.Studio.AccountStatus == "Balance $10.00");
        // The review-mode command above switched agent mode off; it is switched back on so the
        // request is carried out directly.
        ai.AgentMode = true;
        await Run(ai, "Add a marker called Intro at 1s");
        Assert.Equal("Intro", Assert.Single(editor.Project.Markers).Label);

        editor.Studio.RemoveKeyCommand.Execute(null);
        // Removing the key clears both the live services and the persisted setting.
        Assert.False(services.HasQuataRelKey);
        Assert.Equal("", AppServices.Create().Settings.QuataRelKey);
    }

    [AvaloniaFact]
    public async Task TheAgentEditsTheTimelineStepByStepAsOneUndoStep()
    {
        var editor = Editor("agent-key");
        using var services = editor.Services;
        var ai = editor.Copilot;

        await Run(ai, "Add a title saying Hello at 2s and add a marker called Intro at 1s");

        var reply = ai.Messages.Last();
        // Note steps are left out, so only real tool calls are compared, in the order they ran.
        Assert.Equal(["Read the timeline", "Add text", "Add markers"], reply.Steps.Where(s => !s.IsNote).Select(s => s.Title));
        Assert.All(reply.Steps, s => Assert.True(s.IsOk));
        Assert.StartsWith("Done.", reply.Text);
        // The footer gives the tool-call count, tokens, an estimated cost and the undo hint.
        Assert.Matches(@"^3 tool call\(s\) · [\d,]+ tokens · ≈\$0\.0\d\d · undo with Ctrl\+Z$", reply.Footer);
        // One "Hello" text clip plus one marker gives 2; this sum does not depend on which track
        // holds the clip.
        Assert.Equal(2, editor.Project.Tracks.SelectMany(t => t.Clips).Count(c => c.Text == "Hello") + editor.Project.Markers.Count);

        // A single undo removes both edits, so the whole run was recorded as one step.
        editor.UndoCommand.Execute(null);
        Assert.DoesNotContain(editor.Project.Tracks.SelectMany(t => t.Clips), c => c.Text == "Hello");
        Assert.Empty(editor.Project.Markers);
    }

    [AvaloniaFact]
    public async Task AQuickActionCardLoadsItsRequestAndShowsWhatIsMissing()
    {
        var editor = Editor("");
        using var services = editor.Services;
        var ai = editor.Copilot;
        // The card reports a problem while the timeline has no video or picture; adding a video
        // clears it.
        var card = ai.QuickGroups.SelectMany(g => g.Items).Single(i => i.Title == "Auto colour");
        Assert.Equal("Needs a video or picture on the timeline.", card.Problem);
        await editor.AddGeneratedAsync(TestMedia.Video(), 0, "Video 1");
        Assert.False(card.HasProblem);

        ai.AgentMode = false;
        // Selecting a card while in review mode switches to agent mode and loads the card's prompt
        // into the input.
        ai.SelectQuickActionCommand.Execute(card);
        Assert.Same(card, ai.SelectedAction);
        Assert.True(ai.AgentMode);
        Assert.Equal(card.Action.Prompt, ai.Input);

        // Selecting the same card again deselects it and empties the input.
        ai.SelectQuickActionCommand.Execute(card);
        Assert.False(card.IsSelected);
        Assert.Equal("", ai.Input);
        ai.ToggleQuickActionsCommand.Execute(null);
        Assert.False(ai.ShowQuickActions);
    }

    [AvaloniaFact]
    public async Task ReviewModeShowsAPlanThatIsAppliedAsOneUndoStepOrDiscarded()
    {
        var editor = Editor("review-key");
        using var services = editor.Services;
        var ai = editor.Copilot;
        await editor.AddGeneratedAsync(TestMedia.Video(), 0, "Video 1");
        ai.AgentMode = false;

        // With AgentMode false, the reply is a plan of actions and nothing changes until it is
        // applied.
        await Run(ai, "Split the first clip at 1.5s and add a marker called Intro at 1s");
        var plan = ai.Messages.Last();
        Assert.Equal(2, plan.Actions.Count(a => a.Supported));
        ai.ApplyPlanCommand.Execute(plan);
        Assert.Equal("Applied 2 edit(s). Undo with Ctrl+Z.", plan.PlanState);
        // The split turns the single video clip into two; one undo brings back one clip and also
        // removes the marker.
        Assert.Equal(2, editor.Project.Tracks.Sum(t => t.Clips.Count));
        editor.UndoCommand.Execute(null);
        Assert.Equal(1, editor.Project.Tracks.Sum(t => t.Clips.Count));
        Assert.Empty(editor.Project.Markers);

        await Run(ai, "Add a marker called End at 2s");
        // After a discard the plan can no longer be applied, and the project is unchanged.
        ai.DiscardPlanCommand.Execute(ai.Messages.Last());
        Assert.False(ai.Messages.Last().CanApply);
        Assert.Empty(editor.Project.Markers);

        ai.ClearChatCommand.Execute(null);
        Assert.Empty(ai.Messages);

        // A reply whose confidence is not a number still gives its plan.
        var lax = AiBackendClient.ParseCommandResult(System.Text.Json.JsonDocument.Parse(
            """{"actions":[{"type":"add_marker"}],"confidence":"high"}""").RootElement);
        Assert.Equal((1, 0d), (lax.Actions.Count, lax.Confidence));
    }

    [AvaloniaFact]
    public async Task ChaptersBecomeMarkersAndTitleIdeasComeFromTheTranscript()
    {
        var editor = Editor("chapters-key");
        using var services = editor.Services;
        var ai = editor.Copilot;
        Captions(editor, "Welcome to the harbor tour", "The old boats come first", "Then the lighthouse at sunset", "Thanks for watching");

        await ai.MakeChaptersCommand.ExecuteAsync(null);
        // The chapters start at 0 s and 20 s, the first and third caption lines, and each becomes
        // a marker.
        Assert.Equal([0.0, 20.0], editor.Project.Markers.Select(m => m.Time));
        // The chapter list starts with the first chapter's time, formatted as minutes and seconds.
        Assert.StartsWith("0:00 ", ai.ChaptersText);

        await ai.SuggestTitlesCommand.ExecuteAsync(null);
        // The title suggestions come back as five entries, without an error message.
        Assert.Equal(5, ai.Titles.Count);
        Assert.False(ai.MessageIsError);
    }

    [AvaloniaFact]
    public async Task AClipIdeaIsPreviewedAndMadeIntoAVerticalProject()
    {
        var editor = Editor("clips-key");
        using var services = editor.Services;
        var ai = editor.Copilot;
        Captions(editor, "Welcome to the harbor tour", "The old boats come first", "Then the lighthouse at sunset", "Thanks for watching");

        await ai.FindClipsCommand.ExecuteAsync(null);
        var idea = ai.ClipIdeas[1];
        // The second idea spans 20–40 s, the last two 10 s caption lines.
        Assert.Equal((20.0, 40.0), (idea.Idea.Start, idea.Idea.End));
        ai.PreviewClipCommand.Execute(idea);
        // Previewing moves the playhead to the idea's start (to 2 decimal places).
        Assert.Equal(20.0, editor.Playhead, 2);
        ai.MakeShortCommand.Execute(idea);
        // Making a short stores a new project named after the idea, in a 1080×1920 portrait frame.
        var made = services.Store.List().Single(s => s.Name == idea.Idea.Title);
        Assert.Equal((1080, 1920), (made.Width, made.Height));
    }

    [AvaloniaFact]
    public async Task TranslatedCaptionsGoOnANewTrackAndHideTheOriginal()
    {
        var editor = Editor("translate-key");
        using var services = editor.Services;
        var ai = editor.Copilot;
        Captions(editor, "Hello world", "Good morning");

        await ai.TranslateCaptionsCommand.ExecuteAsync(null);

        // The translation goes on its own track named after the language, and the source track is
        // hidden rather than removed.
        var spanish = editor.Project.Tracks.Single(t => t.Name == "Captions (Spanish)");
        Assert.Equal(["Hola mundo", "Bueno mañana"], spanish.Clips.Select(c => c.Text));
        Assert.True(editor.Project.Tracks.Single(t => t.Name == "Captions").Hidden);
    }

    [AvaloniaFact]
    public async Task ADeclinedGenerationIsAskedOnceAndReportedToTheModel()
    {
        var editor = Editor("decline-key");
        using var services = editor.Services;
        var ai = editor.Copilot;
        var asked = 0;
        // Both confirm hooks count their calls; the spend prompt declines while the agent host
        // would accept.
        editor.Studio.ConfirmSpend = (_, _) => { asked++; return Task.FromResult(false); };
        ai.AgentHost.Confirm = (_, _) => { asked++; return Task.FromResult(true); };

        await Run(ai, "Generate a 4 second video of a red boat at 1s");

        // One prompt in total shows that the paid generation asks only once.
        Assert.Equal(1, asked);
        var step = ai.Messages.Last().Steps.Single(s => s.Title == "Generate video ($)");
        Assert.True(step.IsFailed);
        // The declined tool call is reported back as a failure, and the model's final text repeats
        // that failure; no B-roll track is created.
        Assert.Contains("generate_video failed: The user declined", ai.Messages.Last().Text);
        Assert.DoesNotContain(editor.Project.Tracks, t => t.Name == "B-roll");
    }

    [AvaloniaFact]
    public async Task CancelStopsTheRunAndClosesItsUndoStep()
    {
        var editor = Editor("cancel-key");
        using var services = editor.Services;
        var ai = editor.Copilot;
        // The run is cancelled from inside the spend prompt, so the cancel arrives while a tool
        // call is still waiting.
        editor.Studio.ConfirmSpend = (_, _) => { ai.CancelCommand.Execute(null); return Task.FromResult(true); };

        await Run(ai, "Generate a 4 second video of a red boat at 1s");

        Assert.Equal("Cancelled.", ai.Message);
        Assert.StartsWith("Stopped.", ai.Messages.Last().Text);
        // No step is left in its running state after the stop.
        Assert.DoesNotContain(ai.Messages.Last().Steps, s => s.IsRunning);
        // InGesture false means that the undo step opened for the run was closed, even though the
        // run was cut short.
        Assert.False(editor.InGesture);
    }

    [AvaloniaTheory]
    [InlineData("test-401", "QuataRel rejected the key.")]
    [InlineData("test-402", "Your quatarel.cloud balance is too low.")]
    [InlineData("test-429", "quatarel.cloud rate limit reached.")]
    public async Task AnErrorAnswerIsShownToTheUser(string key, string shown)
    {
        // Each key is paired with the message that the rejected request must show, both in the
        // status line and in the agent's reply.
        var editor = Editor(key);
        using var services = editor.Services;

        await Run(editor.Copilot, "Split at 2s");

        Assert.True(editor.Copilot.MessageIsError);
        Assert.StartsWith(shown, editor.Copilot.Message);
        Assert.StartsWith("The agent stopped: " + shown, editor.Copilot.Messages.Last().Text);
    }

    [AvaloniaFact]
    public async Task BadToolArgumentsGoBackToTheModelAsAnError()
    {
        // No saved key is needed here, because the agent is given its own client instead of the
        // editor's assistant.
        var editor = Editor("");
        using var services = editor.Services;
        var sent = new List<JsonNode>();
        // The first scripted answer calls add_marker with truncated JSON arguments; the second is
        // the model's final text.
        var model = new ScriptedModel(sent,
            """{"choices":[{"message":{"content":"","tool_calls":[{"id":"c1","type":"function","function":{"name":"add_marker","arguments":"{\"time\": "}}]}}]}""",
            """{"choices":[{"message":{"content":"The marker call was malformed."}}]}""");
        // The ScriptedModel handler answers every request, so nothing goes to the host in the URL.
        var agent = new VideoAgent(new QuataRelClient("key", "http://stand-in.invalid/v1", model), editor.Copilot.AgentHost, "deepseek-v4-1-flash");
        var events = new List<AgentEvent>();

        var answer = await agent.RunAsync("Add a marker", events.Add, CancellationToken.None);

        Assert.Equal("The marker call was malformed.", answer);
        // sent[1] is the second request; its last message must be the tool result for call c1,
        // carrying the parse error.
        var result = sent[1]["messages"]!.AsArray().Last()!;
        Assert.Equal("c1", (string?)result["tool_call_id"]);
        Assert.Contains("not valid JSON", (string?)result["content"]);
        // The single tool call is reported as failed, and no marker is added.
        Assert.False(events.OfType<AgentToolFinished>().Single().Ok);
        Assert.Empty(editor.Project.Markers);
    }

    /// <summary>Answers each chat request with the next scripted body and keeps what was sent.</summary>
    private sealed class ScriptedModel(List<JsonNode> sent, params string[] answers) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The request body is kept so the test can inspect it; the count of bodies so far
            // picks the answer, so the nth request gets the nth answer, and any request past the
            // last answer throws.
            sent.Add(JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!);
            return new HttpResponseMessage(HttpStatusCode.OK)
                { Content = new StringContent(answers[sent.Count - 1], Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>Waits for what a fire-and-forget refresh sets.</summary>
    internal static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times, 25 ms apart (about 5 s), and then asserts, so a wait that times
        // out fails with the condition still false.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }
}
