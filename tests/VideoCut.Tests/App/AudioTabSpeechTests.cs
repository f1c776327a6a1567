/*
 * Runs the Audio tab's speech jobs through AiPanelViewModel: the backend check, transcription with
 * its disk cache, filler and silence removal, cutting selected words, captions, and falling back
 * to local Whisper. Editor imports the media, adds it to the timeline and runs the backend check
 * before returning. A reopened editor is built from a deep clone of a project, so it finds the
 * first editor's cached transcript on disk. Nobody gives a URL on a free port so that the backend
 * cannot be reached.
 */
using Avalonia.Headless.XUnit;
using VideoCut.App.Services;
using VideoCut.App.ViewModels;
using VideoCut.Core.Editing;
using VideoCut.Core.Model;
using VideoCut.Core.Speech;
using VideoCut.Core.Storage;

namespace VideoCut.Tests.App;

/// <summary>
/// The Audio tab's speech jobs (AiPanelViewModel) over the real AiBackendClient against the
/// AI backend stand-in (pocketsphinx, ffmpeg), and local Whisper through its stand-in program.
/// </summary>
[Collection("Speech recognition")]
public class AudioTabSpeechTests(AiBackendStandIn backend) : IClassFixture<AiBackendStandIn>
{
    // pocketsphinx hears "so the ah we got on wood the walk", two filler words among them.
    private const string Said = "So this is it. Uh, we cut the words we do not want.";
    /// <summary>
    /// A generated speech file of Said, identified by the second argument.
    /// </summary>
    private static string Speech => TestMedia.Speech(Said, "so-this-is-it");
    /// <summary>
    /// A local URL on a port found free, so nothing answers there.
    /// </summary>
    private static string Nobody => $"http://127.0.0.1:{StandIn.FreePort()}";

    /// <summary>An editor whose Audio tab uses the backend at <paramref name="url"/>, with the file on the timeline.</summary>
    private static async Task<EditorViewModel> Editor(string url, string media, Project? project = null)
    {
        var services = AppServices.Create();
        services.SetAiBackendUrl(url);
        var editor = new EditorViewModel(services, project ?? services.Store.Create("Speech"), () => { });
        // A project that is passed in already holds its clips, so media is imported only for a new
        // project.
        if (project == null) editor.AddToTimeline((await editor.ImportFilesAsync([media])).Single(), 0);
        // The check runs before the editor is returned, so every test starts with a known backend
        // status.
        await editor.Ai.CheckBackendCommand.ExecuteAsync(null);
        return editor;
    }

    [AvaloniaFact]
    public async Task CheckUsesAndKeepsTheUrlTypedAndSaysWhenNothingAnswers()
    {
        var editor = await Editor(backend.Url, Speech);
        var ai = editor.Ai;
        Assert.StartsWith("Online · transcribe", ai.BackendStatus);

        var nobody = Nobody;
        ai.BackendUrl = nobody;
        await ai.CheckBackendCommand.ExecuteAsync(null);
        Assert.False(ai.BackendOnline);
        // The URL is saved exactly as typed, while the client's base address gets a trailing
        // slash.
        Assert.Equal(nobody, editor.Services.Settings.AiBackendUrl);
        Assert.Equal(nobody + "/", editor.Services.Ai.BaseUrl.ToString());

        await ai.RemoveFillersCommand.ExecuteAsync(null);
        // Later jobs use the URL from the failed check and report it in their error.
        Assert.StartsWith($"Can't reach the AI backend at {nobody}/", ai.Message);
    }

    [AvaloniaFact]
    public async Task ANewEditorListsTheBackendsVoicesOnceItsCheckFindsTheBackend()
    {
        var services = AppServices.Create();
        services.SetAiBackendUrl(backend.Url);
        var editor = new EditorViewModel(services, services.Store.Create("Voices"), () => { });
        for (var i = 0; i < 100 && !editor.Ai.BackendOnline; i++) await Task.Delay(50);
        Assert.Contains(editor.Voice.ReadyVoices, v => v.Id.StartsWith("backend:"));

        editor.Ai.BackendUrl = Nobody;
        await editor.Ai.CheckBackendCommand.ExecuteAsync(null);
        Assert.DoesNotContain(editor.Voice.ReadyVoices, v => v.Engine == "backend");
    }

    [AvaloniaFact]
    public async Task TranscribesThroughTheBackendAndReusesTheDiskCacheOnceItIsGone()
    {
        var editor = await Editor(backend.Url, Speech);

        await editor.Ai.TranscribeCommand.ExecuteAsync(null);
        var words = editor.Ai.Words.Select(w => w.Text).ToList();
        Assert.Contains("so", words);
        Assert.Contains(editor.Ai.Words, w => w.Text == "ah" && w.IsFiller);

        // The clone keeps the same project id, so with the backend unreachable the words can only
        // come from the first run's cached transcript.
        var reopened = await Editor(Nobody, Speech, ProjectSerializer.DeepClone(editor.Project));
        Assert.False(reopened.Ai.SpeechReady);
        await reopened.Ai.TranscribeCommand.ExecuteAsync(null);
        Assert.Equal(words, reopened.Ai.Words.Select(w => w.Text));
    }

    [AvaloniaFact]
    public async Task SelectsFillersClearsAndCutsTheSelectedWordsFromTheTimeline()
    {
        var editor = await Editor(backend.Url, Speech);
        var ai = editor.Ai;
        await ai.TranscribeCommand.ExecuteAsync(null);

        ai.SelectFillersCommand.Execute(null);
        var picked = ai.Words.Where(w => w.IsSelected).ToList();
        // Selecting fillers picks exactly these two words, in timeline order.
        Assert.Equal(["so", "ah"], picked.Select(w => w.Text));
        ai.ClearWordSelectionCommand.Execute(null);
        Assert.DoesNotContain(ai.Words, w => w.IsSelected);

        ai.SelectFillersCommand.Execute(null);
        var before = editor.Project.Duration;
        ai.CutSelectedWordsCommand.Execute(null);

        // Each word goes with 20 ms either side; the rest of the speech stays on the timeline.
        Assert.Equal(before - picked.Sum(w => w.Word.End - w.Word.Start + 0.04), editor.Project.Duration, 2);
        Assert.DoesNotContain(ai.TimelineWords(), w => w.Text is "so" or "ah");
        Assert.Contains(ai.TimelineWords(), w => w.Text == "walk");
    }

    [AvaloniaFact]
    public async Task RemovesTheFillerWordsTheBackendFinds()
    {
        var editor = await Editor(backend.Url, Speech);
        var before = editor.Project.Duration;

        await editor.Ai.RemoveFillersCommand.ExecuteAsync(null);

        Assert.Equal("Removed 1 filler word(s) — 0.3s cut.", editor.Ai.Message);
        // The 0.25 s threshold allows for the padding, since the message reports about 0.3 s cut.
        Assert.True(editor.Project.Duration < before - 0.25);
    }

    [AvaloniaFact]
    public async Task RemovesTheSilenceLongerThanTheMinimum()
    {
        // Tone for two seconds, then a silent second: all but 0.12 s at each end of it goes.
        var editor = await Editor(backend.Url, TestMedia.Video());
        editor.Ai.SilenceMinDuration = 0.6;

        await editor.Ai.RemoveSilencesCommand.ExecuteAsync(null);

        // The 2 s of tone plus 0.12 s kept at each end of the silent second gives 2 + 0.24 = 2.24
        // s.
        Assert.Equal(2.24, editor.Project.Duration, 1);
    }

    [AvaloniaFact]
    public async Task CaptionsCoverEveryPieceLeftAfterAWordCut()
    {
        var editor = await Editor(backend.Url, Speech);
        var ai = editor.Ai;
        await ai.TranscribeCommand.ExecuteAsync(null);
        ai.Words.Single(w => w.Text == "ah").IsSelected = true;
        ai.CutSelectedWordsCommand.Execute(null);
        // A title on another track covers the start of the speech.
        editor.Edit("Title", p => TimelineOps.AddTextClip(p, 0, "Title"));

        ai.AddCaptionsCommand.Execute(null);

        var captions = editor.Project.Tracks.Single(t => t.Name == "Captions");
        Assert.Equal(TrackKind.Text, captions.Kind);
        // Every word still on the timeline must start inside some caption, with 0.01 s tolerance.
        Assert.All(ai.TimelineWords(), w => Assert.Contains(captions.Clips, c => c.Start <= w.Start + 0.01 && w.Start < c.End));
        var wood = ai.TimelineWords().Single(w => w.Text == "wood").Start;
        // A caption has to begin at "wood", where a piece starts after the cut, rather than
        // running across the gap.
        Assert.Contains(captions.Clips, c => c.Text == "wood the walk" && Math.Abs(c.Start - wood) < 0.01);
    }

    [AvaloniaFact]
    public async Task BackendGoneAfterTheCheckFallsBackToLocalWhisper()
    {
        EditorViewModel editor;
        // The backend is disposed as soon as the check passes, so BackendOnline is still true when
        // transcription finds the backend gone.
        using (var passing = new AiBackendStandIn())
            editor = await Editor(passing.Url, Speech);
        Assert.True(editor.Ai.BackendOnline);
        // The Whisper program is placed only for this test and removed in finally.
        StandIn.PlaceWhisper();
        try
        {
            await editor.Ai.TranscribeCommand.ExecuteAsync(null);

            Assert.False(editor.Ai.MessageIsError);
            Assert.Contains(editor.Ai.Words, w => w.Text == "walk");
            Assert.False(editor.Ai.BackendOnline);
            Assert.Contains("Whisper (base model)", editor.Ai.SpeechStatus);
        }
        finally { WhisperLocal.Uninstall(); }
    }

    [AvaloniaFact]
    public async Task ACorruptTranscriptCacheIsTranscribedAgain()
    {
        var editor = await Editor(backend.Url, Speech);
        await editor.Ai.TranscribeCommand.ExecuteAsync(null);
        var cache = Directory.GetFiles(Path.Combine(editor.Store.GeneratedDir(editor.Project.Id), "transcripts")).Single();
        // Writes JSON cut off partway through, so reading the cache fails.
        File.WriteAllText(cache, "{\"segments\": [trunc");

        var reopened = await Editor(backend.Url, Speech, ProjectSerializer.DeepClone(editor.Project));
        await reopened.Ai.TranscribeCommand.ExecuteAsync(null);

        Assert.False(reopened.Ai.MessageIsError);
        Assert.Equal(editor.Ai.Words.Count, reopened.Ai.Words.Count);
        // The bad cache is transcribed again and rewritten with the real words.
        Assert.Contains("\"walk\"", File.ReadAllText(cache));
    }

    [AvaloniaFact]
    public async Task AClipWhoseRangeHoldsNoWordsShowsNone()
    {
        var editor = await Editor(backend.Url, Speech);
        // Only the silence after the last word (which ends before 3.0 s).
        editor.Edit("Trim", p => { var c = p.AllClips().Single().Clip; c.InPoint = 3.0; c.Duration = 0.4; });

        await editor.Ai.TranscribeCommand.ExecuteAsync(null);

        Assert.Empty(editor.Ai.Words);
        Assert.False(editor.Ai.HasTranscript);
        Assert.Equal("No speech found in this clip.", editor.Ai.Message);
    }
}
