/*
 * Runs the Audio tab's voice jobs end to end through EditorViewModel.Voice and checks their effect
 * on the project's tracks and on the view model's message. Each test first calls Editor(), which
 * points new services at the fixture's backend URL, imports and places media, checks the backend
 * and refreshes the voice lists. The test then runs one command and asserts on clips, track names,
 * undo and the error flag. The tests cover generating a voiceover, installing the engine and
 * downloading a voice from a DownloadHostStandIn, syncing speech to markers, matching a corrected
 * take to an original's timing, and the checks dubbing makes before it starts. The class belongs
 * to the "Speech recognition" collection, so xUnit does not run it in parallel with the other
 * classes in that collection.
 */
using Avalonia.Headless.XUnit;
using VideoCut.App.Services;
using VideoCut.App.ViewModels;
using VideoCut.Core.Model;
using VideoCut.Core.Speech;

namespace VideoCut.Tests.App;

/// <summary>
/// The Audio tab's voice jobs (VoiceViewModel) over the real TtsService, Dubbing, VoiceSync and
/// VoiceMatch with ffmpeg; words come from the AI backend stand-in, downloads from the download
/// host stand-in.
/// </summary>
[Collection("Speech recognition")]
public class AudioTabVoiceTests(AiBackendStandIn backend) : IClassFixture<AiBackendStandIn>
{
    // pocketsphinx hears one run of words whose widest pause falls after its second word.
    private static string Speech => TestMedia.Speech("So this is it. Uh, we cut the words we do not want.", "so-this-is-it");

    /// <summary>An editor with the backend checked and the given files imported, the first on the timeline at 0.</summary>
    private async Task<EditorViewModel> Editor(params string[] media)
    {
        var services = AppServices.Create();
        // The URL has to be set before the backend check below, or that check would not reach the
        // fixture's server.
        services.SetAiBackendUrl(backend.Url);
        var editor = new EditorViewModel(services, services.Store.Create("Voices"), () => { });
        var assets = await editor.ImportFilesAsync(media);
        // Only the first imported asset is placed, at time 0, and later files stay in the media
        // list. With no media, the timeline keeps only its default empty tracks.
        if (assets.Count > 0) editor.AddToTimeline(assets[0], 0);
        await editor.Ai.CheckBackendCommand.ExecuteAsync(null);
        // Refreshing after the check fills ReadyVoices, and the tests pick their voice from that
        // list by id.
        editor.Voice.RefreshVoices();
        return editor;
    }

    /// <summary>
    /// Single fails the test unless exactly one track has the name, so each lookup also asserts
    /// that there are no duplicates.
    /// </summary>
    private static Track Track(EditorViewModel editor, string name) => editor.Project.Tracks.Single(t => t.Name == name);

    [AvaloniaFact]
    public async Task VoiceoverGoesOnANarrationTrackAtThePlayheadAsOneUndoStep()
    {
        // No media is given, so the Narration track can only come from the voiceover job.
        var editor = await Editor();
        var voice = editor.Voice;
        voice.VoiceoverText = "Welcome back to the channel.";
        voice.SelectedVoice = voice.ReadyVoices.Single(v => v.Id == "flite:slt");
        // The playhead sets where the generated clip starts, which is checked below as 1.5.
        editor.Playhead = 1.5;

        await voice.GenerateVoiceoverCommand.ExecuteAsync(null);

        var clip = Track(editor, "Narration").Clips.Single();
        Assert.Equal(1.5, clip.Start);
        Assert.InRange(clip.Duration, 1, 4);
        // One undo removes both the clip and the Narration track that was made for it, so the two
        // were recorded as a single step.
        editor.UndoCommand.Execute(null);
        Assert.DoesNotContain(editor.Project.Tracks, t => t.Name == "Narration");
    }

    [AvaloniaFact]
    public async Task InstallsPiperBrowsesByLanguageDownloadsAVoiceAndSpeaksWithIt()
    {
        using var host = new DownloadHostStandIn();
        // The variable is set before the editor exists so that the install reads the local host's
        // URL. The finally block clears it, so later tests do not see it.
        Environment.SetEnvironmentVariable("VIDEOCUT_PIPER_URL", host.Url);
        try
        {
            var editor = await Editor();
            var voice = editor.Voice;
            await voice.InstallEngineCommand.ExecuteAsync(null);
            Assert.True(voice.EngineInstalled);
            // Right after the install, the catalog lists a single voice for the default browse
            // language.
            Assert.Equal("lessac · medium", Assert.Single(voice.CatalogVoices).Label);

            // Changing the browse language refilters CatalogVoices, leaving one Spanish row.
            voice.BrowseLanguageIndex = Array.IndexOf(VoiceViewModel.Languages, "Spanish");
            var row = Assert.Single(voice.CatalogVoices);
            Assert.Equal(("Spanish (Spain)", "3 MB", true), (row.Voice.LanguageName, row.Size, row.CanDownload));
            await voice.DownloadVoiceCommand.ExecuteAsync(row);

            Assert.True(row.Installed);
            Assert.False(row.CanDownload);
            Assert.Contains("1 voice(s) downloaded", voice.EngineStatus);
            voice.SelectedVoice = voice.ReadyVoices.Single(v => v.Id == "piper:es_ES-davefx-medium");
            voice.VoiceoverText = "Hola. Buenos días.";
            await voice.GenerateVoiceoverCommand.ExecuteAsync(null);
            // The message is given as the failure text, so a failed generation reports why.
            Assert.False(voice.MessageIsError, voice.Message);
            Assert.InRange(Track(editor, "Narration").Clips.Single().Duration, 1, 4);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VIDEOCUT_PIPER_URL", null);
            // The engine root is deleted recursively, so the installed engine and its downloaded
            // voices do not carry over into other tests.
            Directory.Delete(PiperTts.Root, true);
        }
    }

    [AvaloniaFact]
    public async Task SyncMovesTheSentencesToTheMarkers()
    {
        var editor = await Editor(Speech);
        // Both markers are added in one named edit, at 2 s and 5 s.
        editor.Edit("Markers", p => p.Markers.AddRange([new Marker { Time = 2 }, new Marker { Time = 5 }]));
        editor.Select(editor.Project.AllClips().Single().Clip.Id);
        // Index 1 is the sync target that the error message in the next test ties to markers.
        editor.Voice.SyncTargetIndex = 1;

        await editor.Voice.SyncVoiceoverCommand.ExecuteAsync(null);

        Assert.Equal("Voiceover synced: 2 piece(s) on 'Audio 1', all on target.", editor.Voice.Message);
        // The speech is cut into two pieces at its widest pause, and the pieces start exactly on
        // the markers at 2.0 and 5.0.
        Assert.Equal([2.0, 5.0], Track(editor, "Audio 1").Clips.Select(c => c.Start));
    }

    [AvaloniaFact]
    public async Task SyncWithNoTargetsLeavesTheVoiceoverAsItWas()
    {
        var editor = await Editor(Speech);
        var clip = editor.Project.AllClips().Single().Clip;
        editor.Select(clip.Id);
        editor.Voice.SyncTargetIndex = 1;

        await editor.Voice.SyncVoiceoverCommand.ExecuteAsync(null);

        Assert.True(editor.Voice.MessageIsError);
        Assert.Equal("No markers found on the timeline to sync to.", editor.Voice.Message);
        // The same single clip id is still present, so the failed sync neither split nor replaced
        // the voiceover.
        Assert.Equal(clip.Id, editor.Project.AllClips().Single().Clip.Id);
    }

    [AvaloniaFact]
    public async Task MatchRendersTheCorrectedTakeToTheOriginalsTimingAndMutesTheOriginal()
    {
        var corrected = TestMedia.Speech("So this is it. We cut all the words we do not want.", "corrected-take");
        var editor = await Editor(Speech, corrected);
        var voice = editor.Voice;
        (voice.MatchOriginal, voice.MatchCorrected) = (voice.AudioFiles[1], voice.AudioFiles[0]);
        // The two files were assigned the wrong way round just before this, with AudioFiles[0]
        // being Speech because it was imported first. The swap puts the original back as Speech,
        // which the next assert confirms.
        voice.SwapMatchFilesCommand.Execute(null);
        Assert.Equal(Speech, voice.MatchOriginal!.Asset.Path);

        await voice.MatchVoiceoverCommand.ExecuteAsync(null);

        Assert.False(voice.MessageIsError, voice.Message);
        var original = Track(editor, "Audio 1").Clips.Single();
        var matched = Track(editor, VoiceMatch.MatchedTrack).Clips.Single();
        Assert.True(original.Muted);
        // The matched clip copies the original's start and duration exactly, on the
        // VoiceMatch.MatchedTrack track.
        Assert.Equal((original.Start, original.Duration), (matched.Start, matched.Duration));
        var rendered = await TestMedia.ProbeAsync(editor.Project.FindMedia(matched.MediaId)!.Path);
        // The rendered file's length is compared to one decimal place, so the audio itself was
        // fitted to the original's timing, not just the clip's length.
        Assert.Equal(original.Duration, rendered.Duration, 1);
    }

    [AvaloniaFact]
    public async Task MatchOfAFileWithItselfIsRefused()
    {
        var editor = await Editor(Speech);
        var voice = editor.Voice;
        // Only one file is imported, so setting MatchCorrected to MatchOriginal makes the job
        // compare the recording with itself.
        voice.MatchCorrected = voice.MatchOriginal;

        await voice.MatchVoiceoverCommand.ExecuteAsync(null);

        Assert.True(voice.MessageIsError);
        Assert.StartsWith("Import both recordings first", voice.Message);
        Assert.DoesNotContain(editor.Project.Tracks, t => t.Name == VoiceMatch.MatchedTrack);
    }

    [AvaloniaFact]
    public async Task DubNeedsTheKeyAndThenAVoiceForTheLanguage()
    {
        var editor = await Editor(Speech);
        var voice = editor.Voice;
        var tracks = editor.Project.Tracks.Count;
        // With an empty key, dubbing stops at the key check before any language or voice is looked
        // at.
        editor.Services.SetQuataRelKey("");
        await voice.DubCommand.ExecuteAsync(null);
        Assert.StartsWith("Dubbing translates with the AI chat model: add your quatarel.cloud key", voice.Message);

        // A key gets past that check. The finally block resets it to empty, so the setting does
        // not leak into other tests.
        editor.Services.SetQuataRelKey("test-key");
        try
        {
            voice.DubLanguageIndex = Array.IndexOf(VoiceViewModel.Languages, "Vietnamese");
            // No Vietnamese voice is installed, so DubVoice stays null and the hint points to the
            // Voices list.
            Assert.Null(voice.DubVoice);
            Assert.Equal("No Vietnamese voice yet: download one under Voices.", voice.DubVoiceHint);
            await voice.DubCommand.ExecuteAsync(null);
            Assert.Equal("No Vietnamese voice is ready. Download one under Voices.", voice.Message);
            // The track count is unchanged, so the refused dub added nothing to the project.
            Assert.Equal(tracks, editor.Project.Tracks.Count);
        }
        finally { editor.Services.SetQuataRelKey(""); }
    }
}
