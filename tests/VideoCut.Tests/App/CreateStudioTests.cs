/*
 * Exercises StudioViewModel's generation jobs using editors built by AiTabTests.Editor, with a
 * different key in each test. The local Editor() shortens the poll interval, approves every spend
 * and, when a key is given, waits until the account balance has been read. Tests then set the
 * studio's fields, run a command and check the creations gallery, the cost text, the confirmation
 * message, and the clips placed on named tracks. A new StudioViewModel over the same editor is
 * used to check what the gallery keeps. Every test disposes editor.Services when it ends.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using VideoCut.App.ViewModels;
using VideoCut.App.Views;
using VideoCut.Core.Ai;

namespace VideoCut.Tests.App;

/// <summary>The Create Studio's jobs through StudioViewModel, the real QuataRelClient and the stand-in.</summary>
[Collection(QuataRelStandIn.Collection)]
public class CreateStudioTests
{
    /// <summary>An editor whose studio polls fast, agrees to spend and has read the account.</summary>
    private static async Task<EditorViewModel> Editor(string key)
    {
        var editor = AiTabTests.Editor(key);
        // A 50 ms poll makes the job loops notice finished tasks quickly.
        editor.Studio.PollInterval = TimeSpan.FromMilliseconds(50);
        // The default answer approves every spend, so no dialog is needed. Some tests replace it
        // to capture the message, count how often it is asked, decline, or throw.
        editor.Studio.ConfirmSpend = (_, _) => Task.FromResult(true);
        // With an empty key there is no account to read, so the wait is skipped. Otherwise it
        // would only end at the timeout.
        if (key.Length > 0) await AiTabTests.Until(() => editor.Studio.AccountStatus.StartsWith("Balance"));
        return editor;
    }

    /// <summary>
    /// Models are picked by name through their position in VideoModels.
    /// </summary>
    private static void PickVideoModel(StudioViewModel studio, string model) => studio.VideoModelIndex = studio.VideoModels.IndexOf(model);

    [AvaloniaFact]
    public async Task AVideoIsPricedConfirmedAndLandsInTheGalleryAndOnTheTimeline()
    {
        var editor = await Editor("studio-video");
        // Disposing the services at the end of the test releases what this editor used.
        using var services = editor.Services;
        var studio = editor.Studio;
        var asked = "";
        // The confirmation text is captured so the price shown to the user can be checked.
        studio.ConfirmSpend = (_, message) => { asked = message; return Task.FromResult(true); };
        PickVideoModel(studio, "seedance-2.0-mini");
        (studio.VideoPrompt, studio.VideoSeconds, studio.VideoKeepLastFrame) = ("A red boat on a calm lake", 4, true);

        await studio.GenerateVideoCommand.ExecuteAsync(null);

        // The prompt states the total seconds, the model and the resolution, and gives the price
        // rounded to cents ($0.18). The finished card shows it to three decimals ($0.182).
        Assert.Contains("4s in total with seedance-2.0-mini at 720p.\n\nThis costs about $0.18", asked);
        var video = studio.Creations.Single(c => c.IsVideo);
        Assert.True(video.IsDone);
        Assert.Equal(4, video.Duration, 1);
        Assert.Equal("$0.182", video.CostText);
        // VideoKeepLastFrame adds a second creation: an image whose prompt is the video prompt
        // with "Last frame: " in front of it.
        Assert.Contains(studio.Creations, c => c.IsImage && c.Prompt == "Last frame: A red boat on a calm lake");
        // The generated video is placed at 0 on an "AI video" track.
        Assert.Equal(0, editor.Project.Tracks.Single(t => t.Name == "AI video").Clips.Single().Start);
    }

    [AvaloniaFact]
    public async Task ADraftIsMadeFinalAt1080p()
    {
        var editor = await Editor("studio-draft");
        using var services = editor.Services;
        var studio = editor.Studio;
        PickVideoModel(studio, "Seedance-2.5");
        (studio.VideoPrompt, studio.VideoSeconds, studio.VideoDraft) = ("A lighthouse at dusk", 4, true);

        await studio.GenerateVideoCommand.ExecuteAsync(null);
        // Creations[0] is the newest card. Here it is the 480p draft, and after MakeFinal it is
        // the final render.
        var draft = studio.Creations[0];
        Assert.Equal("VIDEO · DRAFT 480p", draft.KindText);
        await studio.MakeFinalCommand.ExecuteAsync(draft);

        var final = studio.Creations[0];
        Assert.False(final.IsDraft);
        Assert.StartsWith("Final 1080p of the draft", final.Details);
        // The final file's probed height shows that it really was rendered at 1080p.
        Assert.Equal(1080, (await TestMedia.ProbeAsync(final.Path)).Height);
    }

    [AvaloniaFact]
    public async Task ExtendingAClipPlacesTheNewShotAtItsEnd()
    {
        var editor = await Editor("studio-extend");
        using var services = editor.Services;
        // A 3 s test video is placed at 0 on Video 1 to be extended. The null-forgiving operator
        // assumes that placing it succeeds.
        var clip = (await editor.AddGeneratedAsync(TestMedia.Video(), 0, "Video 1"))!;

        await editor.Studio.ExtendClipCommand.ExecuteAsync(null);

        Assert.Contains("first frame", editor.Studio.Creations[0].Details);
        // The new shot starts exactly at the extended clip's end, on the same track.
        Assert.Equal([0.0, clip.End], editor.Project.Tracks.Single(t => t.Name == "Video 1").Clips.Select(c => c.Start));
    }

    [AvaloniaFact]
    public async Task ImagesAreMadeInOneRequestAndPlacedFiveSecondsApart()
    {
        var editor = await Editor("studio-images");
        using var services = editor.Services;
        var studio = editor.Studio;
        var asked = 0;
        // A counter replaces the approval, to show that two images cost one confirmation.
        studio.ConfirmSpend = (_, _) => { asked++; return Task.FromResult(true); };
        studio.ImageModelIndex = studio.ImageModels.IndexOf("seedream-5.5");
        (studio.ImagePrompt, studio.ImageCount) = ("A lighthouse, watercolour", 2);
        studio.ImageRatioIndex = studio.ImageRatios.IndexOf("1:1");

        await studio.GenerateImageCommand.ExecuteAsync(null);

        Assert.Equal(1, asked);
        var images = studio.Creations.Where(c => c.IsImage).ToList();
        Assert.Equal(2, images.Count(i => i.IsDone));
        var picture = await TestMedia.ProbeAsync(images[0].Path);
        // The 1:1 ratio gives square pictures, which is checked on the probed width and height.
        Assert.Equal(picture.Width, picture.Height);
        // The two images are placed one after the other, 5 seconds apart, starting at 0.
        Assert.Equal([0.0, 5.0], editor.Project.Tracks.Single(t => t.Name == "AI images").Clips.Select(c => c.Start));
        await studio.RefreshBalanceCommand.ExecuteAsync(null);
        // The balance matches $10.00 less two images at 0.016 each: 10 − 0.032 = 9.968, shown as
        // $9.97.
        Assert.Equal("Balance $9.97", studio.AccountStatus);
    }

    [AvaloniaFact]
    public async Task SpeechIsMadeOnThisComputerAndASoundCostsWhatItSaid()
    {
        var editor = await Editor("studio-audio");
        using var services = editor.Services;
        var studio = editor.Studio;
        var asked = "";
        studio.ConfirmSpend = (_, message) => { asked = message; return Task.FromResult(true); };
        studio.ModeIndex = 2;
        studio.SpeechText = "Welcome back to the channel.";

        await studio.GenerateSpeechCommand.ExecuteAsync(null);
        (studio.SoundPrompt, studio.SoundSeconds) = ("Rain on a tin roof", 3);
        // SoundCostText is read before generating. Its second word is the price that the
        // confirmation must repeat after "about".
        var shown = studio.SoundCostText;
        await studio.GenerateSoundCommand.ExecuteAsync(null);

        // Only two tracks end up with clips, the speech on "Voiceover" and the sound on "Sound
        // effects". Order() sorts the names so the comparison does not depend on track order.
        Assert.Equal(["Sound effects", "Voiceover"], editor.Project.Tracks.Where(t => t.Clips.Count > 0).Select(t => t.Name).Order());
        // The newest card is the sound, and its file lasts the 3 s that was asked for.
        Assert.Equal(3, (await TestMedia.ProbeAsync(studio.Creations[0].Path)).Duration, 1);
        Assert.Contains("about " + shown.Split(' ')[1], asked);
    }

    [AvaloniaFact]
    public async Task BrollIdeasComeFromTheSpeechAndTheTickedOnesGoMutedOnTheBrollTrack()
    {
        var editor = await Editor("studio-broll");
        using var services = editor.Services;
        var studio = editor.Studio;
        // Two caption lines give the suggestion some speech to read, and it returns two ideas.
        AiTabTests.Captions(editor, "The old fishing boats leave the harbor", "The lighthouse shines over the rocks");

        await studio.SuggestBrollCommand.ExecuteAsync(null);
        Assert.Equal(2, studio.Broll.Count);
        // The second idea is unticked, so only the first one is generated.
        studio.Broll[1].Selected = false;
        await studio.GenerateBrollCommand.ExecuteAsync(null);

        // The ticked idea is marked "Added" and the unticked one keeps an empty state.
        Assert.Equal(["Added", ""], studio.Broll.Select(b => b.State));
        var shot = editor.Project.Tracks.Single(t => t.Name == "B-roll").Clips.Single();
        Assert.True(shot.Muted);
        // The shot starts where its idea said and is muted on the B-roll track.
        Assert.Equal(studio.Broll[0].Start, shot.Start);
    }

    [AvaloniaFact]
    public async Task PlannedScenesAreGeneratedOneAfterAnotherAtTheEndOfTheTimeline()
    {
        var editor = await Editor("studio-scenes");
        using var services = editor.Services;
        var studio = editor.Studio;
        // A 3 s clip already fills Video 1 from 0, so the end of the timeline is at 3.
        await editor.AddGeneratedAsync(TestMedia.Video(), 0, "Video 1");
        (studio.ScriptText, studio.SceneCountIndex) = ("The harbor wakes up at dawn. Fishing boats leave one by one.", 0);

        await studio.PlanScenesCommand.ExecuteAsync(null);
        Assert.Equal(2, studio.Scenes.Count);
        // The second scene is set not to use an image. The first still produces an image creation
        // with details "scene 1".
        studio.Scenes[1].UseImage = false;
        await studio.GenerateScenesCommand.ExecuteAsync(null);

        Assert.All(studio.Scenes, s => Assert.Equal("Added", s.State));
        // The scenes are placed on "V1" one after another from the timeline's end: the first at
        // 3.0 and the next at 7.0, which means the first lasts 4 s.
        Assert.Equal([3.0, 7.0], editor.Project.Tracks.Single(t => t.Name == "V1").Clips.Select(c => c.Start));
        Assert.Contains(studio.Creations, c => c.IsImage && c.Details == "scene 1");
    }

    [AvaloniaFact]
    public async Task AThumbnailIsDesignedFromTheTitle()
    {
        var editor = await Editor("studio-thumb");
        using var services = editor.Services;
        var studio = editor.Studio;
        studio.ThumbTitle = "Harbor Secrets";

        await studio.GenerateThumbnailCommand.ExecuteAsync(null);

        Assert.NotNull(studio.Thumbnail);
        var made = studio.Creations.Single(c => c.Details == "thumbnail 16:9");
        // The title appears in quotes inside the image prompt.
        Assert.Contains("\"Harbor Secrets\"", made.Prompt);
        var picture = await TestMedia.ProbeAsync(made.Path);
        // The picture's aspect ratio matches 16:9 to two decimals, for example 1920/1080 ≈ 1.78.
        Assert.Equal(16.0 / 9, (double)picture.Width / picture.Height, 2);
    }

    [AvaloniaFact]
    public async Task TheGalleryIsKeptFilteredAndItsCardsAct()
    {
        var editor = await Editor("studio-gallery");
        using var services = editor.Services;
        var studio = editor.Studio;
        studio.ImagePrompt = "A lighthouse";
        await studio.GenerateImageCommand.ExecuteAsync(null);
        studio.SpeechText = "Hello there.";
        studio.ModeIndex = 2;
        await studio.GenerateSpeechCommand.ExecuteAsync(null);

        // A second view model over the same editor reloads the gallery in the same order, so
        // creations are stored, not just held in memory.
        var reopened = new StudioViewModel(editor);
        Assert.Equal(studio.Creations.Select(c => c.Path), reopened.Creations.Select(c => c.Path));
        // Filter index 2 leaves only the image of the two creations, the speech being the other.
        reopened.GalleryFilterIndex = 2;
        var image = Assert.Single(reopened.FilteredCreations);
        reopened.ReuseSettingsCommand.Execute(image);
        // Reuse restores the image mode (index 1) and the prompt from the card.
        Assert.Equal((1, "A lighthouse"), (reopened.ModeIndex, reopened.ImagePrompt));
        await reopened.UseAsReferenceCommand.ExecuteAsync(image);
        Assert.Single(reopened.InputImages);
        await reopened.AddCreationToTimelineCommand.ExecuteAsync(image);
        // The tracks named "AI images" are summed because the second placement could land on
        // another track with the same name. One clip comes from the generation and one from this
        // command.
        Assert.Equal(2, editor.Project.Tracks.Where(t => t.Name == "AI images").Sum(t => t.Clips.Count));
        reopened.RemoveCreationCommand.Execute(image);
        reopened.ClearFinishedCommand.Execute(null);
        // Removing the image and clearing finished cards empties the gallery. The fresh view model
        // below shows that the emptying was stored too.
        Assert.Empty(reopened.Creations);
        Assert.Empty(new StudioViewModel(editor).Creations);
    }

    [AvaloniaFact]
    public async Task ACardsMenuInTheWindowReachesTheStudioAndItsDateStays()
    {
        // No key is given, yet speech is still generated, since it does not go through the
        // account.
        var editor = await Editor("");
        using var services = editor.Services;
        var studio = editor.Studio;
        (studio.ModeIndex, studio.SpeechText) = (2, "Hello there.");
        await studio.GenerateSpeechCommand.ExecuteAsync(null);
        var card = studio.Creations[0];
        var created = card.Created;
        // A real CreateStudioWindow is bound to the studio, so the card's menu is reached the way
        // a user reaches it.
        var window = new CreateStudioWindow { DataContext = studio };
        window.Show();

        // Single requires exactly one "⋯" button, that is, the single card's menu.
        var more = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "⋯"));
        more.Flyout!.ShowAt(more);
        var reuse = ((MenuFlyout)more.Flyout).Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Reuse prompt and settings"));
        // SpeechText is cleared first, so the reuse command visibly puts it back.
        studio.SpeechText = "";
        reuse.Command!.Execute(reuse.CommandParameter);

        Assert.Equal("Hello there.", studio.SpeechText);
        // Reusing the settings leaves the card's Created time unchanged.
        Assert.Equal(created, card.Created);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheAccountFillsTheModelsAndPricesAndRemovingTheKeyStopsGeneration()
    {
        var editor = await Editor("studio-account");
        using var services = editor.Services;
        var studio = editor.Studio;

        // Reading the account fills ImageSpecs with prices, here 0.016 for this model.
        Assert.Equal(0.016, studio.ImageSpecs["seedream-5.5"].Price);
        Assert.Contains("seedance-2-0", QuataRelClient.LiveVideoPricing.Keys);
        Assert.True(studio.CanGenerateVideo);
        studio.RemoveKeyCommand.Execute(null);
        // Removing the key finishes asynchronously, so the test waits for HasKey to turn false
        // before checking what depends on it.
        await AiTabTests.Until(() => !studio.HasKey);
        Assert.False(studio.CanGenerateVideo || studio.CanGenerateImages);
        Assert.Equal("", studio.AccountStatus);
    }

    [AvaloniaFact]
    public async Task MoreReferencesThanTheModelTakesAreRefusedBeforeAsking()
    {
        var editor = await Editor("studio-limits");
        using var services = editor.Services;
        var studio = editor.Studio;
        // The spend question throws here, so the expected message together with an empty gallery
        // shows that the limit was enforced without asking.
        studio.ConfirmSpend = (_, _) => throw new InvalidOperationException("asked");
        PickVideoModel(studio, "Seedance-2.5");
        // Four reference video URLs are added while a model is selected that accepts them.
        for (var i = 1; i <= 4; i++)
        {
            studio.RefUrlInput = $"https://example.com/shot{i}.mp4";
            studio.AddRefUrlCommand.Execute(null);
        }
        // The switch is to a model that takes at most three reference videos, so four are now too
        // many.
        PickVideoModel(studio, "seedance-2.0-mini");
        studio.VideoPrompt = "A boat like [Video 1]";

        await studio.GenerateVideoCommand.ExecuteAsync(null);

        Assert.Equal("Seedance 2.0 takes up to 3 reference videos.", studio.Message);
        Assert.Empty(studio.Creations);
    }

    [AvaloniaFact]
    public async Task DecliningTheSpendSendsNothing()
    {
        var editor = await Editor("studio-decline");
        using var services = editor.Services;
        var studio = editor.Studio;
        // The spend is declined, so nothing is generated.
        studio.ConfirmSpend = (_, _) => Task.FromResult(false);
        studio.VideoPrompt = "A red boat";

        await studio.GenerateVideoCommand.ExecuteAsync(null);

        Assert.Empty(studio.Creations);
        await studio.RefreshBalanceCommand.ExecuteAsync(null);
        // The balance is still $10.00, so nothing was charged.
        Assert.Equal("Balance $10.00", studio.AccountStatus);
    }

    [AvaloniaFact]
    public async Task AFailedTaskMarksItsCardAndIsNotKept()
    {
        var editor = await Editor("studio-fail");
        using var services = editor.Services;
        var studio = editor.Studio;
        (studio.VideoPrompt, studio.VideoSeconds) = ("A shot that will fail", 4);

        await studio.GenerateVideoCommand.ExecuteAsync(null);

        var card = Assert.Single(studio.Creations);
        Assert.True(card.IsFailed);
        // The card shows the failure reason reported for the task.
        Assert.Equal("The model could not render this prompt (it asked to fail).", card.Status);
        Assert.True(studio.MessageIsError);
        // A fresh view model finds no creations, so the failed card was not stored.
        Assert.Empty(new StudioViewModel(editor).Creations);
    }

    [AvaloniaFact]
    public async Task CancellingACardStopsItsJob()
    {
        var editor = await Editor("studio-cancel");
        using var services = editor.Services;
        var studio = editor.Studio;
        (studio.VideoPrompt, studio.VideoSeconds) = ("A calm lake", 4);

        // The job is started without awaiting, so it can be cancelled while it runs.
        var job = studio.GenerateVideoCommand.ExecuteAsync(null);
        // The test waits for a running card, so the cancel reaches a live job.
        await AiTabTests.Until(() => studio.Creations.Any(c => c.IsRunning));
        studio.CancelCreationCommand.Execute(studio.Creations[0]);
        // Awaiting the job after the cancel shows that it ends instead of hanging.
        await job;

        Assert.Equal("Cancelled", studio.Creations[0].Status);
        // A cancelled video places nothing, so no "AI video" track is made.
        Assert.DoesNotContain(editor.Project.Tracks, t => t.Name == "AI video");
    }

    [AvaloniaFact]
    public async Task WithoutAKeyEveryGenerationSaysToConnect()
    {
        var editor = await Editor("");
        using var services = editor.Services;
        var studio = editor.Studio;
        AiTabTests.Captions(editor, "Hello world");
        (studio.VideoPrompt, studio.ImagePrompt, studio.SoundPrompt, studio.ThumbTitle) = ("A boat", "A boat", "Rain", "Boats");
        studio.ScriptText = "A long enough script about the harbor and its boats.";
        // Every paid command is listed, each with enough input filled in to get past its own field
        // checks.
        Func<Task>[] commands =
        [
            () => studio.GenerateVideoCommand.ExecuteAsync(null), () => studio.ExtendClipCommand.ExecuteAsync(null),
            () => studio.GenerateImageCommand.ExecuteAsync(null), () => studio.GenerateSoundCommand.ExecuteAsync(null),
            () => studio.SuggestBrollCommand.ExecuteAsync(null), () => studio.PlanScenesCommand.ExecuteAsync(null),
            () => studio.GenerateThumbnailCommand.ExecuteAsync(null),
        ];
        foreach (var command in commands)
        {
            // The message is cleared before each command, so each one has to set the connect
            // message itself.
            studio.Message = "";
            await command();
            Assert.Equal("Connect QuataRel MCP at the top of the AI tab first.", studio.Message);
        }
        Assert.Empty(studio.Creations);
        // Without a key, video generation is disabled and nothing was created.
        Assert.False(studio.CanGenerateVideo);
    }
}
