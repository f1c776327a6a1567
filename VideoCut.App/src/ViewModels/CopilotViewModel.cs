using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.App.Services;
using VideoCut.Core.Ai;
using VideoCut.Core.Editing;
using VideoCut.Core.Model;

namespace VideoCut.App.ViewModels;

/// <summary>
/// The AI tab: a chat where the AI answers questions about the timeline and proposes (or, in agent
/// mode, makes) edits, plus one-click tools for chapters, short-clip ideas, caption translation and
/// titles. Proposed edits come back as AiActions that AiActionApplier validates before anything is touched.
/// </summary>
public partial class CopilotViewModel : AiToolViewModel
{
    public CopilotViewModel(EditorViewModel editor)
    {
        _editor = editor;
        AgentHost = new EditorAgentHost(editor);
        // HasMessages is computed from the collection, so it has to be re-raised on every add,
        // remove or clear for bindings to update.
        Messages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMessages));
        // A changed QuataRel means the agent is rebuilt with the new client.
        editor.Services.QuataRelChanged += DropAgent;

        // The quick-action cards, grouped by category.
        QuickGroups = QuickActions.All.Select(a => new QuickActionItem { Action = a })
            .GroupBy(i => i.Action.Category)
            .Select(g => new QuickGroup(g.Key, g.ToList()))
            .ToList();

        // Keep availability honest: re-check when the project changes.
        editor.ProjectChanged += RefreshQuickActions;
        // Run once here so the cards show their problems before the first ProjectChanged event.
        RefreshQuickActions();
    }

    private readonly EditorViewModel _editor;
    private VideoAgent? _agent;

    private void DropAgent() => _agent = null;

    /// <summary>The free-form chat, agent-first, with the toggle back to review-first.</summary>
    public string ModeDescription => AgentMode
        ? "Agent: the AI does the job itself, step by step, using the editor's tools. You see each step as it happens; one Ctrl+Z undoes the whole run."
        : "Review first: the AI answers and proposes a list of edits. Nothing changes until you press Apply.";

    /// <summary>The tools the AI works its way through.</summary>
    public EditorAgentHost AgentHost { get; }

    /// <summary>The languages the translate dropdown lists, in order.</summary>
    public static string[] TranslateLanguages { get; } =
    {
        "Spanish", "French", "German", "Italian", "Portuguese", "Vietnamese", "Japanese",
        "Korean", "Chinese (Simplified)", "Hindi", "Arabic", "Russian", "Indonesian", "Thai", "Turkish", "English",
    };

    /// <summary>Quick-action cards, grouped by where the task starts.</summary>
    public List<QuickGroup> QuickGroups { get; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedAction))]
    private QuickActionItem? _selectedAction;

    public bool HasSelectedAction => SelectedAction != null;

    /// <summary>Marks each quick action with why it cannot run yet, if anything.</summary>
    public void RefreshQuickActions()
    {
        var hasTranscript = _editor.TranscriptLines().Count > 0;
        var speechReady = _editor.Services.SpeechReady;
        foreach (var item in QuickGroups.SelectMany(g => g.Items))
            item.Problem = QuickActions.ProblemFor(item.Action.Need, _editor.Project, hasTranscript, speechReady);
    }

    [RelayCommand]
    private void SelectQuickAction(QuickActionItem item)
    {
        // Clicking the card that is already selected deselects it.
        if (item.IsSelected)
        {
            ClearQuickAction();
            return;
        }
        // Re-check first, so the chosen card's Problem matches the current project and speech
        // state.
        RefreshQuickActions();
        if (SelectedAction != null) SelectedAction.IsSelected = false;
        item.IsSelected = true;
        SelectedAction = item;
        // Quick actions always run through the agent, whatever mode was set before.
        AgentMode = true;
        Input = item.Action.Prompt;
        Message = "";
    }

    [RelayCommand]
    private void ClearQuickAction()
    {
        if (SelectedAction is { } current)
        {
            current.IsSelected = false;
            // The prompt is cleared only if it still holds the card's text unchanged, so a prompt
            // the user edited is kept.
            if (Input == current.Action.Prompt) Input = "";
        }
        SelectedAction = null;
    }

    [RelayCommand]
    private void ToggleQuickActions() => ShowQuickActions = !ShowQuickActions;

    // ── free-form chat ──

    public ObservableCollection<ChatItem> Messages { get; } = new();
    public ObservableCollection<ClipIdeaItem> ClipIdeas { get; } = new();
    public ObservableCollection<string> Titles { get; } = new();
    [ObservableProperty] private bool _showQuickActions = true;
    [ObservableProperty] private string _input = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModeDescription))]
    private bool _agentMode = true;

    public bool HasMessages => Messages.Count > 0;

    private QuataRelClient Client => _editor.Services.QuataRel;

    private AiStudio Studio => new AiStudio(Client, _editor.Studio.ChatModel);

    private bool RequireKey()
    {
        if (Client.HasKey) return true;
        Error("Connect QuataRel MCP at the top of the AI tab first.");
        return false;
    }

    private List<TimedLine>? Transcript()
    {
        var lines = _editor.TranscriptLines();
        return lines.Count > 0 ? lines : null;
    }

    private List<TimedLine>? RequireTranscript()
    {
        var lines = Transcript();
        if (lines == null)
            Error("This needs the speech: transcribe a clip in the Audio tab, or add caption text clips, first.");
        return lines;
    }

    [RelayCommand]
    private async Task Send()
    {
        // A blank send leaves the selected card alone. RunAgent and Suggest then return early on
        // the empty input.
        if (Input.Trim().Length > 0)
        {
            // Starting a typed request means it replaces a quick action that was still only loaded
            // into the prompt.
            if (SelectedAction is { } current) current.IsSelected = false;
            SelectedAction = null;
            ShowQuickActions = false;
        }
        await (AgentMode ? RunAgent() : Suggest());
    }

    /// <summary>The editor's own name for whatever tool a step used, so the chat speaks the app's language.</summary>
    private static string ToolTitle(string tool) => QuickActions.ToolName(tool);

    /// <summary>The agent mode: describe the outcome, the AI does the job itself and reports back.</summary>
    private Task RunAgent() => RunAsync("Agent working…", async ct =>
    {
        var request = Input.Trim();
        if (request.Length == 0 || !RequireKey()) return;
        Messages.Add(new ChatItem { Role = "user", Text = request });
        Input = "";

        var reply = new ChatItem { Role = "assistant", IsAgentRun = true, IsRunning = true };
        Messages.Add(reply);
        // The agent is created on first use and again after QuataRelChanged sets it to null. Its
        // model is reassigned on every run, so a model switch between runs takes effect.
        // The run keeps its own agent, since a QuataRelChanged during the run clears the field.
        var agent = _agent ??= new VideoAgent(Client, AgentHost, _editor.Studio.ChatModel);
        agent.Model = _editor.Studio.ChatModel;
        // The agent's counters add up across runs, so the footer shows the difference. For
        // example, 1,200+300 tokens before and 2,000+500 after gives 1,000 tokens.
        var tokensBefore = (agent.PromptTokens, agent.CompletionTokens);
        var costBefore = agent.CostUsd;
        var steps = 0;
        // Every tool edit between BeginGesture and EndGesture becomes one undo step. EndGesture
        // sits in finally so the gesture is closed on success, cancel and error.
        _editor.BeginGesture("AI agent");
        try
        {
            var summary = await agent.RunAsync(request, e =>
            {
                switch (e)
                {
                    case AgentThinking { Text: var note }:
                        // Notes are added already in state "ok", since no finish event follows
                        // them.
                        reply.Steps.Add(new AgentStepItem { CallId = "", Title = note, IsNote = true, State = "ok" });
                        break;
                    case AgentToolStarted { CallId: var id, Tool: var tool, Summary: var detail }:
                        steps++;
                        reply.Steps.Add(new AgentStepItem { CallId = id, Title = ToolTitle(tool), Detail = detail });
                        WorkingText = $"Agent: {ToolTitle(tool).ToLowerInvariant()}…";
                        break;
                    case AgentToolFinished { CallId: var id, Tool: var tool, Ok: var ok, Summary: var result }:
                        // A finish is matched to the latest started step with the same CallId. A
                        // finish with no match still gets its own row, so its result is shown.
                        var open = reply.Steps.LastOrDefault(s => s.CallId == id);
                        if (open != null)
                        {
                            open.State = ok ? "ok" : "failed";
                            open.Result = result;
                        }
                        else
                            reply.Steps.Add(new AgentStepItem { CallId = id, Title = ToolTitle(tool), State = ok ? "ok" : "failed", Result = result });
                        break;
                }
            }, ct);
            reply.Text = string.IsNullOrWhiteSpace(summary) ? "Done." : summary.Trim();
        }
        catch (OperationCanceledException)
        {
            reply.Text = "Stopped. Anything already changed can be undone in one step with Ctrl+Z.";
            // The chat reply is filled in before rethrowing, so the message is there whatever
            // RunAsync does with the exception.
            throw;
        }
        catch (Exception ex)
        {
            reply.Text = "The agent stopped: " + ex.Message;
            throw;
        }
        finally
        {
            _editor.EndGesture();
            reply.IsRunning = false;
            // Steps that never got a finish event, because of a cancel or error, are marked failed
            // so none stays running.
            foreach (var s in reply.Steps.Where(x => x.IsRunning)) s.State = "failed";
            // What this run cost.
            var used = (agent.PromptTokens - tokensBefore.Item1) + (agent.CompletionTokens - tokensBefore.Item2);
            var dollars = agent.CostUsd - costBefore;
            reply.Footer = $"{steps} tool call(s) · {used:N0} tokens · ≈${dollars:0.000} · undo with Ctrl+Z";
        }
    });

    /// <summary>The review mode: read the timeline, propose AiActions, apply on confirmation.</summary>
    private Task Suggest() => RunAsync("Thinking…", async ct =>
    {
        var q = Input.Trim();
        if (q.Length == 0 || !RequireKey()) return;

        Messages.Add(new ChatItem { Role = "user", Text = q });
        Input = "";
        // The whole visible chat, including the question just added, goes to the model on each
        // request.
        var history = Messages.Select(m => new ChatMessage(m.Role, m.Text)).ToList();
        // Playhead and selection are read at send time. ApplyPlan later uses their values at apply
        // time instead.
        var state = AiActionApplier.TimelineState(_editor.Project, _editor.Playhead, _editor.Selection);
        var reply = await Studio.CopilotAsync(history, state, Transcript(), ct);

        var plan = reply.Plan;
        // With no plan the list is empty. Unsupported action types are still listed but flagged,
        // so the user sees what AiActionApplier will skip.
        var actions = plan?.Actions.Select(a =>
        {
            var detail = string.Join(", ", a.Params.Select(kv => $"{kv.Key}={kv.Value}"));
            // Type plus params: a type with start=2 and end=5 reads "Type (start=2, end=5)".
            return new AiActionItem(a.Type + (detail.Length > 0 ? $" ({detail})" : ""),
                AiActionApplier.Supported.Contains(a.Type));
        }).ToList() ?? new List<AiActionItem>();
        Messages.Add(new ChatItem
        {
            Role = "assistant",
            Text = string.IsNullOrWhiteSpace(reply.Reply) ? (actions.Count > 0 ? "Here's the edit:" : "(no answer)") : reply.Reply.Trim(),
            Plan = reply.Plan,
            Actions = actions,
        });
    });

    /// <summary>Apply a chat answer’s edit as one undoable step (pressing Ctrl+Z afterwards undoes it as usual).</summary>
    [RelayCommand]
    private void ApplyPlan(ChatItem item)
    {
        // Applying is allowed only while CanApply holds.
        if (item.Plan == null || !item.CanApply) return;
        AiActionApplier.ApplyReport? report = null;
        var playhead = _editor.Playhead;
        // The selection is copied to a list, so Apply works on a fixed snapshot.
        var selection = _editor.Selection.ToList();
        _editor.Edit("AI edit", p =>
            report = AiActionApplier.Apply(p, item.Plan.Actions, playhead, selection));
        // report stays null if the edit callback did not run, and PlanState is then left
        // unchanged.
        if (report != null)
            item.PlanState = report.Skipped.Count == 0
                ? $"Applied {report.Applied} edit(s). Undo with Ctrl+Z."
                : $"Applied {report.Applied}, skipped {report.Skipped.Count}: {string.Join("; ", report.Skipped)}";
    }

    [RelayCommand] private void DiscardPlan(ChatItem item) { if (item.CanApply) item.PlanState = "Discarded."; }

    [RelayCommand]
    private void ClearChat()
    {
        Messages.Clear();
        // Resets the agent's own conversation too, so the next run does not carry the cleared
        // chat.
        _agent?.Reset();
        ShowQuickActions = true;
    }

    [ObservableProperty] private string _chaptersText = "";
    [ObservableProperty] private bool _hasChapters;
    [ObservableProperty] private int _clipCount = 3;
    [ObservableProperty] private int _clipMaxSeconds = 60;
    [ObservableProperty] private bool _hasClipIdeas;
    [ObservableProperty] private int _languageIndex;
    [ObservableProperty] private bool _hasTitles;
    private List<Chapter> _chapters = new();

    [RelayCommand]
    private Task MakeChapters() => RunAsync("Finding chapters…", async ct =>
    {
        // The key is checked first. Because of short-circuiting, only one error shows when both
        // the key and the transcript are missing.
        if (!RequireKey() || RequireTranscript() is not { } transcript) return;
        _chapters = await Studio.ChaptersAsync(transcript, _editor.Duration, ct);
        if (_chapters.Count == 0)
        {
            Error("No chapters came back. Try again.");
            return;
        }
        // Write them onto the timeline as markers and put the YouTube-ready text here for
        // copying into the video description.
        _editor.Edit("Add chapter markers", p =>
        {
            foreach (var c in _chapters) TimelineOps.AddMarker(p, c.Time, c.Title);
        });
        ChaptersText = AiStudio.YouTubeChapters(_chapters);
        HasChapters = true;
        Info($"Added {_chapters.Count} chapter markers. Copy the list into your video description.");
    });

    [RelayCommand]
    private Task CopyChapters() => Dialogs.CopyToClipboardAsync(ChaptersText);

    [RelayCommand]
    private Task FindClips() => RunAsync("Finding the best moments…", async ct =>
    {
        if (!RequireKey() || RequireTranscript() is not { } transcript) return;
        var ideas = await Studio.FindClipsAsync(transcript, ClipCount, 15, ClipMaxSeconds, ct);
        ClipIdeas.Clear();
        foreach (var idea in ideas)
            ClipIdeas.Add(new ClipIdeaItem(idea,
                $"{Format.Timecode(idea.Start, _editor.Project.Fps)} – {Format.Timecode(idea.End, _editor.Project.Fps)} ({idea.End - idea.Start:0}s)"));
        HasClipIdeas = ClipIdeas.Count > 0;
        Info(HasClipIdeas ? "Preview a moment, or turn it into its own vertical project." : "No good standalone moments found.");
    });

    [RelayCommand]
    private void PreviewClip(ClipIdeaItem item) => _editor.Seek(item.Idea.Start);

    [RelayCommand]
    private void MakeShort(ClipIdeaItem item)
    {
        try
        {
            // Failures from creating the project, such as a bad range, go to the status line
            // instead of escaping the command.
            var created = _editor.CreateShortProject(item.Idea.Start, item.Idea.End, item.Idea.Title);
            Info($"Created the vertical project \"{created.Name}\". Open it from Projects (‹ Projects, top left).");
        }
        catch (Exception ex)
        {
            Error(ex.Message);
        }
    }

    [RelayCommand]
    private Task TranslateCaptions() => RunAsync("Translating captions…", async ct =>
    {
        if (!RequireKey()) return;
        // The source: a caption track with real text (caption tracks hold one clip per line, so
        // translation keeps the timing too).
        var source = _editor.Project.Tracks
            .Where(t => t.Kind == TrackKind.Text && t.Clips.Any(c => c.Text.Length > 0))
            .OrderByDescending(t => t.Name == "Captions")   // prefer the transcript track
            .FirstOrDefault();
        if (source == null)
        {
            Error("Add captions first (Audio tab → Transcribe → Add as captions), then translate them.");
            return;
        }
        // An out-of-range index, for example -1, falls back to the nearest end of the list.
        var language = TranslateLanguages[Math.Clamp(LanguageIndex, 0, TranslateLanguages.Length - 1)];
        // Empty clips are dropped and the rest sorted by start, so translated[i] lines up with
        // clips[i]. TranslateAsync must return at least one line per input, in order.
        var clips = source.Clips.Where(c => c.Text.Length > 0).OrderBy(c => c.Start).ToList();
        var translated = await Studio.TranslateAsync(clips.Select(c => c.Text).ToList(), language, ct);
        // One undoable step: the new track, with the source track hidden behind it (the original
        // is one eye-click away, so switching languages back and forth stays cheap).
        var sourceId = source.Id;
        _editor.Edit($"Translate captions to {language}", p =>
        {
            var track = TimelineOps.AddTrack(p, TrackKind.Text);
            track.Name = $"Captions ({language})";
            for (var i = 0; i < clips.Count; i++)
            {
                // The clone keeps the source clip's timing but gets its own id, so the two tracks
                // share no clip ids.
                var copy = clips[i].CloneWithNewId();
                copy.Text = translated[i];
                track.Clips.Add(copy);
            }
            var original = p.FindTrack(sourceId);
            if (original != null) original.Hidden = true;
        });
        Info($"Added a {language} caption track and hid the original (show it again with H on its track).");
    });

    [RelayCommand]
    private Task SuggestTitles() => RunAsync("Writing titles…", async ct =>
    {
        if (!RequireKey() || RequireTranscript() is not { } transcript) return;
        var titles = await Studio.TitleIdeasAsync(transcript, ct);
        Titles.Clear();
        foreach (var t in titles) Titles.Add(t);
        HasTitles = Titles.Count > 0;
    });

    [RelayCommand]
    private Task CopyTitle(string title) => Dialogs.CopyToClipboardAsync(title);

    public override void Dispose()
    {
        // Unsubscribes so the editor and the services stop calling into this view model after it
        // is disposed.
        _editor.ProjectChanged -= RefreshQuickActions;
        _editor.Services.QuataRelChanged -= DropAgent;
        base.Dispose();
    }
}
