/*
 * Drives the editor page through EditorViewModel and ClipViewModel, and through real controls
 * shown in headless windows, over media made by TestMedia. Each test creates its own AppServices
 * and editor and disposes both. Work that finishes later, such as thumbnails, waveforms, preview
 * frames and autosave, is waited for with Until, which polls a condition until a deadline. Pointer
 * and keyboard tests show a Window and send input with the headless MouseDown, MouseMove, MouseUp
 * and KeyPress calls. Assertions look clips up again by id through Live, so they see each clip's
 * state after edits, undos and redos.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using VideoCut.App.Controls;
using VideoCut.App.Services;
using VideoCut.App.ViewModels;
using VideoCut.App.Views;
using VideoCut.Core.Editing;
using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;

namespace VideoCut.Tests.App;

/// <summary>The editor page's jobs, through EditorViewModel and ClipViewModel over made media.</summary>
public class EditorJobsTests
{
    /// <summary>
    /// The spoken text used to make the speech test file.
    /// </summary>
    private const string Words = "Hello there. This is a short test of the editor, spoken slowly.";

    /// <summary>
    /// Each editor works on a new project created in the services' store.
    /// </summary>
    private static EditorViewModel Editor(AppServices services) =>
        new(services, services.Store.Create("Editor test"), () => { });

    private static async Task<Clip> AddAsync(EditorViewModel editor, string path, double at, Guid? track = null)
    {
        // Single requires the import to return exactly one asset for the one path.
        var asset = (await editor.ImportFilesAsync([path])).Single();
        editor.AddToTimeline(asset, at, track);
        // The clip is found through SelectedClip because adding to the timeline selects the new
        // clip, as the first test checks.
        return editor.Project.FindClip(editor.SelectedClip!.Id)!.Value.Clip;
    }

    private static Clip Live(EditorViewModel editor, Guid id) => editor.Project.FindClip(id)!.Value.Clip;

    /// <summary>Lets posted UI work (thumbnails, preview frames, autosave) run until it is done.</summary>
    private static async Task Until(Func<bool> done, int seconds = 20)
    {
        // The deadline is computed once. The condition is checked before each 40 ms wait, and the
        // loop fails with "timed out" once the deadline has passed, which is about 500 polls at
        // the 20 s default.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(40))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    [AvaloniaFact]
    public async Task ImportedMediaGetsThumbnailsWaveformsAndGoesOnTheTimeline()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        var video = TestMedia.Video();
        var speech = TestMedia.Speech(Words);

        // The same video path imported twice yields a single media item, so two items remain.
        await editor.ImportFilesAsync([video, speech, video]);
        Assert.Equal(["clip.mp4", "speech.wav"], editor.MediaItems.Select(m => m.Name));
        Assert.StartsWith("Video · 0:03 · 320×240", editor.MediaItems[0].Info);
        await Until(() => editor.MediaItems[0].HasThumbnail);
        // TryGet returns non-null once the speech file's waveform has been computed.
        await Until(() => WaveformCache.TryGet(speech, () => { }) != null);

        // With the playhead at 0, the added clip starts at 0.
        editor.Seek(0);
        editor.AddMediaToTimelineCommand.Execute(editor.MediaItems[0]);
        var clip = Assert.Single(editor.Project.AllClips()).Clip;
        Assert.Equal((0, 3), (clip.Start, Math.Round(clip.Duration)));
        Assert.Equal(clip.Id, editor.SelectedClip?.Id);

        // Media no clip uses goes without asking; undo brings it back.
        await editor.RemoveMediaCommand.ExecuteAsync(editor.MediaItems[1]);
        // The speech file is used by no clip, so it is removed without asking, and one item
        // remains.
        Assert.Single(editor.MediaItems);
        editor.UndoCommand.Execute(null);
        Assert.Equal(2, editor.MediaItems.Count);
    }

    [AvaloniaFact]
    public async Task SplitDeleteRippleAndDuplicateWorkOnTheSelectionAndUndoOneByOne()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        // Two 3 s videos are placed at 0 and 3 on one track, and the speech goes at 0 on a track
        // of its own.
        var first = await AddAsync(editor, TestMedia.Video(), 0);
        var second = await AddAsync(editor, TestMedia.Video(), 3);
        var music = await AddAsync(editor, TestMedia.Speech(Words), 0);

        // Only the selected clip under the playhead is split, not the sound below it.
        editor.Select(first.Id);
        editor.Seek(1);
        editor.SplitCommand.Execute(null);
        // The split turns one clip into two, making four clips, while the speech clip under the
        // playhead stays whole at 0.
        Assert.Equal(4, editor.Project.AllClips().Count());
        Assert.Equal(1, Live(editor, first.Id).Duration, 6);
        Assert.Equal(0, Live(editor, music.Id).Start);

        // The tail of the split starts at 1 s.
        var tail = editor.Project.AllClips().Single(x => x.Clip.Start == 1).Clip.Id;
        editor.Select(tail);
        // A plain delete leaves a gap, so the second video stays at 3.
        editor.DeleteCommand.Execute(null);
        Assert.Equal(3, Live(editor, second.Id).Start, 6);
        editor.UndoCommand.Execute(null);
        editor.Select(tail);
        // A ripple delete closes the 2 s gap left by the tail, moving the second video from 3 to
        // 1.
        editor.RippleDeleteCommand.Execute(null);
        Assert.Equal(1, Live(editor, second.Id).Start, 6);
        Assert.Null(editor.SelectedClip);

        editor.Select(second.Id);
        // The duplicate is selected and starts at the original's end, 1 + 3 = 4.
        editor.DuplicateCommand.Execute(null);
        Assert.NotEqual(second.Id, editor.SelectedClip!.Id);
        Assert.Equal(Live(editor, second.Id).End, Live(editor, editor.SelectedClip.Id).Start, 6);

        // Two undos revert the duplicate and then the ripple delete, putting the video back at 3.
        // One redo moves it to 1 again.
        editor.UndoCommand.Execute(null);
        editor.UndoCommand.Execute(null);
        Assert.Equal(3, Live(editor, second.Id).Start, 6);
        editor.RedoCommand.Execute(null);
        Assert.Equal(1, Live(editor, second.Id).Start, 6);
    }

    [AvaloniaFact]
    public async Task DraggingAClipSnapsToItsNeighbourUnlessAltIsHeldAndUndoesAsOneStep()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        await AddAsync(editor, TestMedia.Video(), 0);
        var moved = await AddAsync(editor, TestMedia.Video(), 4);
        // The timeline is shown in a 1000×300 window so that real pointer input reaches it.
        var timeline = new TimelineControl { DataContext = editor };
        var window = new Window { Width = 1000, Height = 300, Content = timeline };
        window.Show();

        // 80 px a second after a 156 px header; the first track's clips sit around y = 55.
        void Drag(double fromTime, double toTime, RawInputModifiers keys = RawInputModifiers.None)
        {
            // Converts a time to a point: x = 156 + t × Zoom. For example, t = 5.5 at 80 px a
            // second gives x = 596.
            Point At(double t) => new(156 + t * editor.Zoom, 55);
            window.MouseDown(At(fromTime), MouseButton.Left, keys);
            // Four intermediate moves carry the drag there in steps, not in one jump.
            for (var i = 1; i <= 4; i++) window.MouseMove(At(fromTime + (toTime - fromTime) * i / 4), keys);
            window.MouseUp(At(toTime), MouseButton.Left, keys);
        }

        // Grabbing at 5.5 inside the clip that starts at 4 and moving by −0.95 would put its start
        // at 3.05, which snaps to the first clip's end at 3.
        Drag(5.5, 4.55);       // start would be 3.05, a hair from the first clip's end
        Assert.Equal(3, Live(editor, moved.Id).Start, 6);
        // One undo restores the start at 4, so the whole drag was one step.
        editor.UndoCommand.Execute(null);
        Assert.Equal(4, Live(editor, moved.Id).Start, 6);

        // With Alt held there is no snapping, and the start is only rounded to a frame.
        Drag(5.5, 4.55, RawInputModifiers.Alt);
        Assert.Equal(editor.Project.SnapToFrame(3.05), Live(editor, moved.Id).Start, 6);

        // Locking the track both clips are on makes the next drag do nothing.
        editor.ToggleTrack(editor.Project.Tracks[0].Id, "lock");
        Drag(4.5, 6);
        Assert.Equal(editor.Project.SnapToFrame(3.05), Live(editor, moved.Id).Start, 6);
        window.Close();
    }

    [AvaloniaFact]
    public async Task DraggingInThePreviewMovesTheVisibleLayerUnderThePointer()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        var video = await AddAsync(editor, TestMedia.Video(), 0);
        // A title is added at 0 on a text track above the video.
        editor.Edit("Title", p => TimelineOps.AddTextClip(p, 0, "Title"));
        var text = editor.Project.Tracks.First(t => t.Kind == TrackKind.Text);
        var window = new Window { Width = 640, Height = 360, Content = new PreviewControl { DataContext = editor } };
        window.Show();

        // The selected title's track is hidden, so a drag over it takes the picture beneath.
        editor.Select(text.Clips[0].Id);
        editor.ToggleTrack(text.Id, "hide");
        // The press is at the centre of the 640×360 preview, and the pointer then moves 40 px
        // right.
        window.MouseDown(new(320, 180), MouseButton.Left);
        window.MouseMove(new(360, 180));
        window.MouseUp(new(360, 180), MouseButton.Left);

        // The drag selected and moved the video beneath the hidden title, and the title's X stayed
        // at 0.
        Assert.Equal(video.Id, editor.SelectedClip!.Id);
        Assert.True(Live(editor, video.Id).X > 100);
        Assert.Equal(0, Live(editor, text.Clips[0].Id).X);
        window.Close();
    }

    [AvaloniaFact]
    public void EditsMadeByTheAssistantBetweenBeginAndEndUndoAsOne()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        // Edits through AgentHost go into the same undo history as the editor's.
        var host = editor.Copilot.AgentHost;

        host.BeginGroup("AI agent");
        host.Edit("Add text", p => TimelineOps.AddTextClip(p, 0, "One"));
        host.BeginGroup("Nested");     // joins the open group
        host.Edit("Add text", p => TimelineOps.AddTextClip(p, 3, "Two"));
        // After the nested group is ended, both text clips are in the project.
        host.EndGroup();
        Assert.Equal(2, editor.Project.AllClips().Count());

        // One undo removes both clips and leaves nothing to undo, so the whole group was a single
        // history entry.
        editor.UndoCommand.Execute(null);
        Assert.Empty(editor.Project.AllClips());
        Assert.False(editor.CanUndo);
    }

    [AvaloniaFact]
    public void ShortcutsReachTheEditorWhenNothingHasFocus()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        var window = new Window { Width = 1400, Height = 900, Content = new EditorView { DataContext = editor } };
        window.Show();
        // A button that disables itself while its job runs takes the focus with it.
        var button = window.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible);
        button.Focus();
        button.IsEnabled = false;
        // Nothing has focus now, which is the case where the shortcuts below must still reach the
        // editor.
        Assert.Null(window.FocusManager!.GetFocusedElement());

        void Key(Key key, RawInputModifiers mods = RawInputModifiers.None) =>
            window.KeyPress(key, mods, PhysicalKey.None, null);

        // T adds a text clip and M adds a marker.
        Key(Avalonia.Input.Key.T);
        Assert.Single(editor.Project.AllClips());
        Key(Avalonia.Input.Key.M);
        Assert.Single(editor.Markers);
        // Ctrl+Z undoes the marker and Ctrl+Y redoes it. Ctrl+Shift+Z then redoes after a further
        // undo, leaving one marker.
        Key(Avalonia.Input.Key.Z, RawInputModifiers.Control);
        Assert.Empty(editor.Markers);
        Key(Avalonia.Input.Key.Y, RawInputModifiers.Control);
        Assert.Single(editor.Markers);
        Key(Avalonia.Input.Key.Z, RawInputModifiers.Control);
        Key(Avalonia.Input.Key.Z, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Single(editor.Markers);
        // Escape clears the selection.
        Key(Avalonia.Input.Key.Escape);
        Assert.Null(editor.SelectedClip);
        window.Close();
    }

    [AvaloniaFact]
    public async Task EveryPictureFieldOfTheInspectorChangesThePreviewAndTheExportedFrame()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        // The canvas is set to 320×240 before anything is added.
        editor.Edit("Small canvas", p => { p.Width = 320; p.Height = 240; });
        var video = await AddAsync(editor, TestMedia.Video(), 0);
        editor.Seek(1);
        // The "lower" preset makes a text clip with the two-line text, X −80 and the background
        // checked here.
        editor.AddTextPreset("lower");
        var text = editor.SelectedClip!;
        Assert.Equal(("Name Surname\nTitle", -80, "#CC8B5CF6"), (text.Text, text.X, Live(editor, text.Id).Background));
        var shown = 0;
        // Each preview refresh bumps the counter, so Look can wait for a frame made after its
        // change.
        editor.PreviewUpdated += () => shown++;
        var seen = new List<(string Preview, string Export)>();

        async Task Look(string what, Action change)
        {
            // The count is taken before the change, so the wait only passes on a newer preview.
            var before = shown;
            change();
            await Until(() => shown > before);
            // The preview bitmap is locked and its raw pixels copied for hashing.
            using var fb = editor.PreviewBitmap!.Lock();
            var pixels = new byte[fb.RowBytes * fb.Size.Height];
            System.Runtime.InteropServices.Marshal.Copy(fb.Address, pixels, 0, pixels.Length);
            // The exported frame is always rendered at 1 s, so it changes only when the picture at
            // that time changes.
            var png = await editor.RenderFrameAsync(1, Path.Combine(TestMedia.Dir, "inspector.png"));
            // Each look is reduced to two SHA-1 hashes, one of the preview pixels and one of the
            // exported PNG.
            var frame = (Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(pixels)),
                Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(File.ReadAllBytes(png))));
            // Both hashes must be new, so a change that leaves either the preview or the export as
            // an earlier look fails, naming the field.
            Assert.False(seen.Any(f => f.Preview == frame.Item1), what + " left the preview as it was");
            Assert.False(seen.Any(f => f.Export == frame.Item2), what + " left the exported frame as it was");
            seen.Add(frame);
        }

        // Seeking to 1.5 gives the first look, the baseline every later change must differ from.
        await Look("nothing", () => editor.Seek(1.5));
        await Look("text", () => text.Text = "Ada Lovelace");
        await Look("font size", () => text.FontSize = 30);
        await Look("bold", () => text.Bold = false);
        await Look("text colour", () => text.TextColor = Colors.Yellow);
        await Look("text box", () => text.BackgroundColor = Colors.Black);
        // The video is selected so that the remaining picture fields apply to it, not to the text.
        editor.Select(video.Id);
        var c = editor.SelectedClip!;
        await Look("x", () => c.X = 40);
        await Look("y", () => c.Y = 30);
        await Look("scale", () => c.ScalePercent = 80);
        await Look("opacity", () => c.OpacityPercent = 60);
        await Look("look", () => c.FilterIndex = Array.IndexOf(ClipViewModel.FilterNames, "Sepia"));
        await Look("brightness", () => c.Brightness = 30);
        await Look("contrast", () => c.Contrast = 150);
        await Look("saturation", () => c.Saturation = 40);
        await Look("temperature", () => c.Temperature = 60);
        await Look("blur", () => c.Blur = 4);
        await Look("flip", () => c.FlipH = true);
        await Look("flip vertically", () => c.FlipV = true);
        await Look("exposure", () => c.Exposure = 50);
        await Look("tint", () => c.Tint = 40);
        await Look("shadows", () => c.Shadows = 20);
        await Look("midtones", () => c.Midtones = 50);
        await Look("highlights", () => c.Highlights = 70);
        await Look("red", () => c.BalanceR = 150);
        await Look("green", () => c.BalanceG = 60);
        await Look("blue", () => c.BalanceB = 200);
        await Look("fade in", () => c.FadeIn = 3);
    }

    [AvaloniaFact]
    public async Task VolumeAndMuteChangeTheExportedSound()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        await AddAsync(editor, TestMedia.Speech(Words), 0);
        var inspector = editor.SelectedClip!;
        var wav = Path.Combine(TestMedia.Dir, "inspector.wav");
        async Task<double?> Loudness()
        {
            // The project is exported as WAV and its loudness is measured from 0 s to 30 s.
            await Exporter.ExportAsync(editor.Project, new ExportOptions(wav, 320, 240) { Format = ExportFormat.Wav });
            return await Analysis.MeasureLoudnessAsync(wav, 0, 30);
        }

        var full = await Loudness();
        inspector.VolumePercent = 50;
        // Half volume is 20·log10(0.5) ≈ −6.02 dB. With precision 0 both sides are rounded to
        // whole numbers before comparing.
        Assert.Equal(full!.Value - 6, (await Loudness())!.Value, 0);
        inspector.Muted = true;
        // A muted clip exports silence, for which no loudness is returned.
        Assert.Null(await Loudness());
    }

    [AvaloniaFact]
    public async Task SpeedChangeKeepsTheSourceOutPointUntilTheNextClipStopsIt()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        var clip = await AddAsync(editor, TestMedia.Video(), 0);
        var next = await AddAsync(editor, TestMedia.Video(), 4);
        // The trim uses source 0.5 to 2.5: an in point of 0.5 and a 2 s duration.
        editor.Edit("Trim", p => { var c = p.FindClip(clip.Id)!.Value.Clip; c.InPoint = 0.5; c.Duration = 2; });
        var inspector = new ClipViewModel(editor, clip.Id);

        // At double speed the clip lasts 1 s and keeps its source out point, since 0.5 +
        // SourceDuration is still 2.5.
        inspector.SpeedIndex = Array.IndexOf(ClipViewModel.SpeedOptions, 2.0);
        Assert.Equal((0.5, 1.0, 2.5), (Live(editor, clip.Id).InPoint, Live(editor, clip.Id).Duration, 0.5 + Live(editor, clip.Id).SourceDuration));

        // At quarter speed the 2 s of source would need 8 s, but the next clip starts at 4.
        inspector.SpeedIndex = 0;
        // Quarter speed is cut off at 4, where the next clip starts, and the next clip does not
        // move.
        Assert.Equal(4, Live(editor, clip.Id).End, 6);
        Assert.Equal(4, Live(editor, next.Id).Start, 6);
    }

    [AvaloniaFact]
    public async Task PlaybackRunsThePlayheadAndSeeksLandOnFrames()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        await AddAsync(editor, TestMedia.Video(), 0);

        // Seeks land on frames: at 30 fps, 1.01 s falls on frame 30, which is 1.0 s.
        editor.Seek(1.01);
        Assert.Equal(1, editor.Playhead, 6);
        // One step forward adds a single frame, 31/30 s.
        editor.StepForwardCommand.Execute(null);
        Assert.Equal(31 / 30.0, editor.Playhead, 6);
        editor.GoToEndCommand.Execute(null);
        Assert.Equal(editor.Project.SnapToFrame(editor.Duration), editor.Playhead, 6);
        editor.GoToStartCommand.Execute(null);
        // Only the first 17 characters are compared: the playhead and the 3 s duration.
        Assert.Equal("0:00.00 / 0:03.00", editor.TimecodeText[..17]);

        editor.PlayPauseCommand.Execute(null);
        Assert.True(editor.IsPlaying);
        await Until(() => editor.Playhead > 1);
        editor.PlayPauseCommand.Execute(null);
        Assert.False(editor.IsPlaying);
        var stopped = editor.Playhead;
        // After pausing, the playhead stays still for 200 ms.
        await Task.Delay(200);
        Assert.Equal(stopped, editor.Playhead);
    }

    [AvaloniaFact]
    public void MarkersAreAddedRenamedVisitedAndCleared()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        editor.Edit("Title", p => TimelineOps.AddTextClip(p, 0, "Title", 10));

        editor.Seek(4);
        editor.AddMarkerCommand.Execute(null);
        editor.Seek(2);
        editor.AddMarkerCommand.Execute(null);
        // Markers are listed in time order: they were added at 4 and then 2, and they show as 2
        // then 4.
        Assert.Equal(["0:02.00", "0:04.00"], editor.Markers.Select(m => m.TimeText));

        // Markers[1] is the one at 4 s, so going to "Chorus" moves the playhead to 4.
        editor.RenameMarker(editor.Markers[1].Id, "Chorus");
        editor.GoToMarkerCommand.Execute(editor.Markers.Single(m => m.Label == "Chorus"));
        Assert.Equal(4, editor.Playhead);
        editor.DeleteMarkerCommand.Execute(editor.Markers[0]);
        Assert.Equal("Chorus", Assert.Single(editor.Markers).Label);
        editor.ClearMarkersCommand.Execute(null);
        // Clearing removes the remaining marker, so HasMarkers turns false.
        Assert.False(editor.HasMarkers);
    }

    [AvaloniaFact]
    public async Task VolumeKeyframesSitInSourceTimeWherePlayheadIsOverTheClip()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        var clip = await AddAsync(editor, TestMedia.Speech(Words), 2);
        editor.Edit("Trim", p => p.FindClip(clip.Id)!.Value.Clip.InPoint = 0.5);
        var inspector = editor.SelectedClip!;

        editor.Seek(1);
        // At 1 s the playhead is before the clip's start at 2, so no keyframe is added.
        inspector.AddKeyframe(0);
        Assert.Equal(0, inspector.KeyframeCount);
        editor.Seek(3);
        // At 3 s the playhead is 1 s into the clip, which is source time 0.5 + 1 = 1.5. The second
        // keyframe at that time replaces the first, leaving (1.5, 1.5), a gain of 150%.
        inspector.AddKeyframe(50);
        inspector.AddKeyframe(150);
        Assert.Equal(new VolumeKeyframe(1.5, 1.5), Assert.Single(Live(editor, clip.Id).VolumeKeyframes!));
        Assert.Equal(150, inspector.GainAtPlayhead);
        inspector.ClearKeyframes();
        Assert.Equal(0, inspector.KeyframeCount);
    }

    [AvaloniaFact]
    public void CanvasSettingsEditTheProjectAndTheMasterVolumeTheSettings()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);

        // These are four project edits: 1080×1920, 25 fps, the background and the trimmed name
        // "Holiday". Volume 40 goes to the settings and to audio as 0.4.
        editor.AspectIndex = 1;
        editor.FpsIndex = 1;
        editor.BackgroundColor = Color.FromRgb(0x12, 0x34, 0x56);
        editor.ProjectName = "  Holiday ";
        editor.Volume = 40;
        var p = editor.Project;
        Assert.Equal((1080, 1920, 25.0, "#123456", "Holiday"), (p.Width, p.Height, p.Fps, p.BackgroundColor, p.Name));
        Assert.Equal((0.4, 0.4f), (services.Settings.Volume, services.Audio.Volume));

        // Three undos revert the name, the background and the frame rate. The 1080×1920 size
        // stays, and the frame rate index goes back to 2, which is 30 fps.
        editor.UndoCommand.Execute(null);
        editor.UndoCommand.Execute(null);
        editor.UndoCommand.Execute(null);
        Assert.Equal((1080, 1920, 30.0), (editor.Project.Width, editor.Project.Height, editor.Project.Fps));
        Assert.Equal(2, editor.FpsIndex);
    }

    [AvaloniaFact]
    public async Task FillAndFitReframeEveryPictureOnUnlockedTracks()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        var picture = await AddAsync(editor, TestMedia.Picture(), 0);
        // The video is placed on a new top track, and that track is then locked.
        var locked = await AddAsync(editor, TestMedia.Video(), 0, AddVideoTrack(editor));
        editor.ToggleTrack(editor.Project.FindClip(locked.Id)!.Value.Track.Id, "lock");

        editor.ReframeAllCommand.Execute("fill");
        // Fill scales the 320×240 picture to cover 1920×1080: 6 / 4.5 ≈ 1.333. The clip on the
        // locked track keeps scale 1.
        Assert.Equal(1920 / 320.0 / (1080 / 240.0), Live(editor, picture.Id).Scale, 6);
        Assert.Equal(1, Live(editor, locked.Id).Scale);
        editor.ReframeAllCommand.Execute("fit");
        Assert.Equal(1, Live(editor, picture.Id).Scale);
    }

    private static Guid AddVideoTrack(EditorViewModel editor)
    {
        editor.AddTrack(TrackKind.Video);
        return editor.Project.Tracks[0].Id;     // new picture tracks go on top
    }

    [AvaloniaFact]
    public async Task LoudnessDuckingAndScenesWorkOnTheSelectedClips()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        var video = await AddAsync(editor, TestMedia.Video(), 0);
        var speech = await AddAsync(editor, TestMedia.Speech(Words), 0);
        editor.Edit("Mute the picture's tone", p => p.FindClip(video.Id)!.Value.Clip.Muted = true);

        editor.Select(speech.Id);
        await editor.NormalizeLoudnessCommand.ExecuteAsync(null);
        var lufs = await Analysis.MeasureLoudnessAsync(TestMedia.Speech(Words), 0, 30);
        // The expected volume is the gain that brings the measured loudness to −16: 10^((−16 −
        // lufs)/20), clamped to 0.05–2 and rounded to 3 places. For example, −22 LUFS gives 10^0.3
        // ≈ 1.995.
        Assert.Equal(Math.Round(Math.Clamp(Math.Pow(10, (-16 - lufs!.Value) / 20), 0.05, 2), 3), Live(editor, speech.Id).Volume);

        // The video's own tone is the "music": it ducks under the speech.
        editor.Edit("Unmute", p => p.FindClip(video.Id)!.Value.Clip.Muted = false);
        editor.Select(video.Id);
        await editor.AutoDuckCommand.ExecuteAsync(null);
        // Ducking adds volume keyframes that drop below half where the speech plays.
        Assert.Contains(Live(editor, video.Id).VolumeKeyframes!, k => k.Gain < 0.5);

        await editor.DetectScenesCommand.ExecuteAsync(null);
        // Scene detection splits the video into two clips on its own track.
        Assert.Equal("Split into 2 scenes.", editor.Status);
        Assert.Equal(2, editor.Project.FindClip(video.Id)!.Value.Track.Clips.Count);
    }

    [AvaloniaFact]
    public async Task ColourMatchAndAutoColourGradeTheSelectedShots()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        var reference = await AddAsync(editor, TestMedia.Video(), 0);
        var shot = await AddAsync(editor, TestMedia.Picture(), 3);

        editor.Select(reference.Id);
        // The selected clip becomes the colour reference, and the match then grades only the other
        // shot.
        editor.SetColorReferenceCommand.Execute(null);
        editor.Select(shot.Id);
        await editor.MatchColorCommand.ExecuteAsync(null);
        // The status is given as the failure text, so a refused match reports why.
        Assert.True(ColorMatch.HasCorrection(Live(editor, shot.Id)), editor.Status);
        Assert.False(ColorMatch.HasCorrection(Live(editor, reference.Id)));

        // The match is undone before auto colour is tried on the reference clip itself.
        editor.UndoCommand.Execute(null);
        editor.Select(reference.Id);
        await editor.AutoColorCommand.ExecuteAsync(null);
        Assert.True(ColorMatch.HasCorrection(Live(editor, reference.Id)), editor.Status);
    }

    [AvaloniaFact]
    public async Task StillFrameIsSavedAndEditsAreSavedOnTheirOwn()
    {
        using var services = AppServices.Create();
        using var editor = Editor(services);
        await AddAsync(editor, TestMedia.Video(), 0);

        var png = await editor.RenderFrameAsync(2.5, Path.Combine(TestMedia.Dir, "still.png"));
        var still = await MediaProbe.ProbeAsync(png);
        // The still is probed as an image at the project's 1920×1080 canvas.
        Assert.Equal((MediaKind.Image, 1920, 1080), (still.Kind, still.Width, still.Height));

        editor.ProjectName = "Saved by itself";
        // A rename alone is saved to the store within 5 s, without any other edit.
        await Until(() => services.Store.Load(editor.Project.Id).Name == "Saved by itself", 5);
    }
}
