/*
 * Runs a full dub from the Audio tab in a headless editor: the speech file is imported to the
 * timeline at 1 s, the backend check lists its voices, and DubCommand produces a Spanish voice
 * track and a Spanish captions track and mutes the original. The backend URL and the QuataRel URL
 * come from the two class fixtures. The saved key is cleared in finally, so the persisted setting
 * does not reach other tests.
 */
using Avalonia.Headless.XUnit;
using VideoCut.App.Services;
using VideoCut.App.ViewModels;

namespace VideoCut.Tests.App;

/// <summary>
/// Dubbing from the Audio tab: words from the AI backend stand-in, the translation from the
/// QuataRel stand-in, the Spanish lines spoken by the backend's voice (espeak-ng).
/// </summary>
[Collection("Speech recognition")]
public class AudioTabDubTests(AiBackendStandIn backend, QuataRelStandIn quataRel)
    : IClassFixture<AiBackendStandIn>, IClassFixture<QuataRelStandIn>
{
    [AvaloniaFact]
    public async Task DubSpeaksTheTranslatedLinesAtTheOriginalTimesMutesTheOriginalAndAddsCaptions()
    {
        var services = AppServices.Create();
        services.SetAiBackendUrl(backend.Url);
        // The QuataRel URL is set only around saving the key and cleared right after, so it has to
        // be in place while the key is saved.
        Environment.SetEnvironmentVariable("VIDEOCUT_QUATAREL_URL", quataRel.Url + "/v1");
        services.SetQuataRelKey("test-key");
        Environment.SetEnvironmentVariable("VIDEOCUT_QUATAREL_URL", null);
        try
        {
            var editor = new EditorViewModel(services, services.Store.Create("Dub"), () => { });
            editor.AddToTimeline((await editor.ImportFilesAsync(
                [TestMedia.Speech("So this is it. Uh, we cut the words we do not want.", "so-this-is-it")])).Single(), 1);
            await editor.Ai.CheckBackendCommand.ExecuteAsync(null);
            var voice = editor.Voice;
            voice.RefreshVoices();
            voice.DubLanguageIndex = Array.IndexOf(VoiceViewModel.Languages, "Spanish");
            // Original mode 1 is the choice under test here, and the asserts below show that it
            // mutes the original audio clip.
            voice.OriginalModeIndex = 1;

            await voice.DubCommand.ExecuteAsync(null);

            Assert.False(voice.MessageIsError, voice.Message);
            Assert.StartsWith("Dubbed 1 line(s) with backend:female:es", voice.Message);
            var tracks = editor.Project.Tracks;
            var dub = tracks.Single(t => t.Name == "Dub (Spanish)").Clips.Single();
            // The speech clip sits at 1 s, so the dubbed line starts about 1.033 s, at the
            // original line's time.
            Assert.Equal(1.033, dub.Start, 2);
            Assert.True(tracks.Single(t => t.Name == "Audio 1").Clips.Single().Muted);
            Assert.Contains("nosotros", tracks.Single(t => t.Name == "Captions (Spanish)").Clips.Single().Text);
            // A single undo removes the dub track and unmutes the original, so the dub was one
            // undo step.
            editor.UndoCommand.Execute(null);
            Assert.DoesNotContain(editor.Project.Tracks, t => t.Name == "Dub (Spanish)");
            Assert.False(editor.Project.AllClips().Single().Clip.Muted);
        }
        finally { services.SetQuataRelKey(""); }
    }
}
