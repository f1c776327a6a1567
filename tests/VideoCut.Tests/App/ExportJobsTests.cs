/*
 * Drives the export window's view model end to end against real ffmpeg output. Each test builds an
 * editor from generated media through EditorAsync, sets view-model properties, runs ExportCommand,
 * then checks the written files with MediaProbe, FrameDecoder or Analysis. The shared editor has a
 * 640×360 canvas and an 11-second timeline, and the size, duration and pixel assertions depend on
 * that. Each test creates and disposes its own AppServices and editor, and writes into a fresh
 * temporary folder from NewDir, so no two exports share a path. One test reaches the same export
 * through the assistant's export_video tool instead of the window.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using VideoCut.App.Services;
using VideoCut.App.ViewModels;
using VideoCut.App.Views;
using VideoCut.Core.Ai;
using VideoCut.Core.Editing;
using VideoCut.Core.Media;
using VideoCut.Core.Model;

namespace VideoCut.Tests.App;

/// <summary>The export window's jobs, through ExportViewModel and the Exporter over made media.</summary>
public class ExportJobsTests
{
    /// <summary>Two video clips with sound, then a picture coming in with a wipe, and a title.</summary>
    private static async Task<EditorViewModel> EditorAsync(AppServices services)
    {
        var editor = new EditorViewModel(services, services.Store.Create("Export test"), () => { });
        // A 640×360 canvas keeps renders small, and its 16:9 shape is what the 852×480 and 640×360
        // outputs below are scaled from.
        editor.Edit("Small canvas", p => { p.Width = 640; p.Height = 360; });
        var media = await editor.ImportFilesAsync([TestMedia.Video(), TestMedia.Picture()]);
        // The video goes in twice, at 0 s and 3 s, and the picture at 6 s; the tests below rely on
        // this giving an 11-second timeline.
        editor.AddToTimeline(media[0], 0);
        editor.AddToTimeline(media[0], 3);
        editor.AddToTimeline(media[1], 6);
        // SelectedClip is read right after the picture is added, so TransitionIndex 1 lands on the
        // picture clip, which is the wipe the summary describes.
        editor.SelectedClip!.TransitionIndex = 1;
        // Adds a text clip that starts at 1 s and lasts 2 s, over the first video clip.
        editor.Edit("Title", p => TimelineOps.AddTextClip(p, 1, "Title", 2));
        return editor;
    }

    /// <summary>
    /// Each call makes its own temporary folder, so folder listings and existence checks see only
    /// that test's files.
    /// </summary>
    private static string NewDir() => Directory.CreateTempSubdirectory("videocut-export-").FullName;

    [AvaloniaFact]
    public async Task TimelineExportsToMp4AtTheChosenSizeAndTheFolderIsRemembered()
    {
        using var services = AppServices.Create();
        using var editor = await EditorAsync(services);
        // ResolutionIndex 4 is expected to give 852×480; SizeText already reports the size, the 30
        // fps rate and the 0:11 length before anything is rendered.
        var export = new ExportViewModel(editor) { ResolutionIndex = 4, QualityIndex = 0 };
        Assert.StartsWith("852×480 · 30 fps · 0:11", export.SizeText);
        export.OutputPath = Path.Combine(NewDir(), "movie.mp4");

        await export.ExportCommand.ExecuteAsync(null);

        Assert.True(export.IsDone, export.Status);
        var movie = await MediaProbe.ProbeAsync(export.OutputPath);
        // The probe checks the real file: 852×480 video with a sound track, and 11 s long to the
        // nearest second.
        Assert.Equal((MediaKind.Video, 852, 480, true), (movie.Kind, movie.Width, movie.Height, movie.HasAudio));
        Assert.Equal(11, movie.Duration, 0);
        // Decodes a small frame at 8 s, inside the picture clip that starts at 6 s; bytes 20 and
        // 22 of its pixels are tested against the blue picture's colour.
        var picture = (await FrameDecoder.DecodeFrameAsync(export.OutputPath, 8, 4, 4))!.Pixels;
        Assert.True(picture[20] > 150 && picture[22] < 80, "the blue picture is in the frame at 8 s");
        // A successful export stores its folder in settings, and a new ExportViewModel proposes
        // its output path inside that folder.
        Assert.Equal(Path.GetDirectoryName(export.OutputPath), services.Settings.LastExportDir);
        Assert.StartsWith(services.Settings.LastExportDir!, new ExportViewModel(editor).OutputPath);
    }

    [AvaloniaFact]
    public async Task BatchWritesEveryTickedTargetWithLoudnessNormalisedAac()
    {
        using var services = AppServices.Create();
        using var editor = await EditorAsync(services);
        var folder = NewDir();
        // In batch mode files go into BatchFolder, not OutputPath, and NormalizeLoudness applies
        // to every ticked target.
        var export = new ExportViewModel(editor) { IsBatch = true, BatchFolder = folder, NormalizeLoudness = true, QualityIndex = 0 };
        // Kept so the test can show afterwards that a batch run leaves the single-file path
        // unchanged.
        var single = export.OutputPath;
        // Ticks only the 480p video target and every non-video target; the folder listing below
        // shows that these are the MP3 and WAV ones.
        foreach (var t in export.BatchTargets) t.Include = t.ShortSide == 480 || t.Format != ExportFormat.Video;

        await export.ExportCommand.ExecuteAsync(null);

        Assert.True(export.IsDone, export.Status);
        // Only the ticked targets are checked, and each must report Done.
        Assert.All(export.BatchTargets.Where(t => t.Include), t => Assert.Equal("Done", t.State));
        // Names come from the project name, with the short side added for video; Order makes the
        // comparison independent of write order.
        Assert.Equal(["Export test 480p.mp4", "Export test.mp3", "Export test.wav"],
            Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        var mp4 = Path.Combine(folder, "Export test 480p.mp4");
        Assert.True((await MediaProbe.ProbeAsync(mp4)).HasAudio);
        // Loudness over the whole 11 s must fall between −15.5 and −12.5.
        Assert.InRange((await Analysis.MeasureLoudnessAsync(mp4, 0, 11))!.Value, -15.5, -12.5);
        Assert.Equal(MediaKind.Audio, (await MediaProbe.ProbeAsync(Path.Combine(folder, "Export test.wav"))).Kind);
        // The single file's path stays put, so the next single export can't land on a batch file.
        Assert.Equal((single, folder), (export.OutputPath, services.Settings.LastExportDir));
    }

    [AvaloniaFact]
    public async Task AudioFormatsWriteSoundOnlyUnderTheirOwnExtension()
    {
        using var services = AppServices.Create();
        using var editor = await EditorAsync(services);
        // A size combo box with no selection reports -1.
        var export = new ExportViewModel(editor) { OutputPath = Path.Combine(NewDir(), "movie.mp4"), ResolutionIndex = -1 };

        // Format 1 makes the export audio-only and swaps the output's extension to .mp3 while
        // keeping the file name.
        export.FormatIndex = 1;
        Assert.False(export.IsVideo);
        Assert.EndsWith("movie.mp3", export.OutputPath);
        // SizeText describes the sound format instead of a picture size, and ResolutionIndex −1
        // does not get in the way.
        Assert.Contains("MP3 audio · 48 kHz stereo", export.SizeText);
        await export.ExportCommand.ExecuteAsync(null);

        var sound = await MediaProbe.ProbeAsync(export.OutputPath);
        // The MP3 is probed as audio and keeps the timeline's 11-second length.
        Assert.Equal((MediaKind.Audio, 11.0), (sound.Kind, Math.Round(sound.Duration)));
        // Switching back to format 0 restores the .mp4 extension.
        export.FormatIndex = 0;
        Assert.EndsWith("movie.mp4", export.OutputPath);
    }

    [AvaloniaFact]
    public async Task MoreThanFortyClipsOffTheFrameGridExportInChunksToOneFile()
    {
        using var services = AppServices.Create();
        using var editor = await EditorAsync(services);
        // 41 short titles, and an end that falls between two frames.
        editor.Edit("Titles", p =>
        {
            // Titles start at 11.0, 11.1, … 15.0 s and each lasts 0.1 s, so the last one ends at
            // 15.1 s, after the editor's own 11 s.
            for (var i = 0; i < 41; i++) TimelineOps.AddTextClip(p, 11 + i * 0.1, $"{i}", 0.1);
            // Ends at 15.113 s, between the 30 fps frames at 15.1 s and about 15.133 s.
            TimelineOps.AddTextClip(p, 15.1, "end", 0.013);
        });
        var export = new ExportViewModel(editor) { QualityIndex = 0, OutputPath = Path.Combine(NewDir(), "long.mp4") };
        // With at most 40 clips per pass the plan needs more than one chunk, so the export below
        // goes through chunked rendering and must still give one file.
        Assert.True(Exporter.PlanChunks(editor.Project, 40).Count > 1);

        await export.ExportCommand.ExecuteAsync(null);

        Assert.True(export.IsDone, export.Status);
        var movie = await MediaProbe.ProbeAsync(export.OutputPath);
        Assert.True(movie.HasAudio);
        // Checked to one decimal place, so the 0.013 s tail past 15.1 s does not have to survive
        // exactly.
        Assert.Equal(15.1, movie.Duration, 1);
    }

    [AvaloniaFact]
    public async Task CancelStopsTheRenderAndRemovesTheUnfinishedFileThenClosesTheWindow()
    {
        using var services = AppServices.Create();
        using var editor = await EditorAsync(services);
        var export = new ExportViewModel(editor) { ResolutionIndex = 1, QualityIndex = 2, OutputPath = Path.Combine(NewDir(), "big.mp4") };
        // The window is shown so that the test can see it being hidden later.
        var window = new ExportWindow { DataContext = export };
        window.Show();

        // Not awaited: the render keeps running while the test polls for progress.
        var running = export.ExportCommand.ExecuteAsync(null);
        while (export.Progress <= 0 && !running.IsCompleted) await Task.Delay(20);
        // The polling loop above waits for the first progress, so the cancel reaches a render that
        // is running, or one that has already finished if it ended first.
        export.CancelCommand.Execute(null);
        await running;

        // A cancelled export is neither done nor an error, and its unfinished output file has been
        // deleted.
        Assert.Equal(("Export cancelled.", false, false), (export.Status, export.IsDone, export.IsError));
        Assert.False(File.Exists(export.OutputPath));
        // A second cancel, when nothing is running, closes the window.
        export.CancelCommand.Execute(null);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task ProblemsAreShownNotSwallowed()
    {
        using var services = AppServices.Create();
        // A project with no clips stops the export with a plain message before any rendering.
        using var editor = new EditorViewModel(services, services.Store.Create("Empty"), () => { });
        var export = new ExportViewModel(editor) { OutputPath = Path.Combine(NewDir(), "none.mp4") };
        await export.ExportCommand.ExecuteAsync(null);
        Assert.Equal((true, "The timeline is empty — add some clips first."), (export.IsError, export.Status));

        using var full = await EditorAsync(services);
        // A video written under a sound file's name: ffmpeg refuses, and says why.
        export = new ExportViewModel(full) { QualityIndex = 0, OutputPath = Path.Combine(NewDir(), "wrong.wav") };
        await export.ExportCommand.ExecuteAsync(null);
        // The error text passes on ffmpeg's own complaint, which names both ffmpeg and the wav
        // format.
        Assert.True(export.IsError);
        Assert.Contains("ffmpeg", export.Status);
        Assert.Contains("wav", export.Status);
    }

    [AvaloniaFact]
    public async Task TheAssistantsExportToolWritesAVideoOnceTheUserAllowsIt()
    {
        using var services = AppServices.Create();
        using var editor = await EditorAsync(services);
        // The tool writes into the remembered export folder, so the test sets that folder first.
        services.Settings.LastExportDir = NewDir();
        var host = editor.Copilot.AgentHost;
        // Picks the export_video tool out of the tools built for this editor's agent host.
        var tool = AgentTools.Create(host).Single(t => t.Name == "export_video");
        // A .mov name with short side 360; the probe below shows the file comes out under the same
        // name with an .mp4 extension, 640×360 on the 16:9 canvas.
        var args = JsonDocument.Parse("""{"file_name":"From the assistant.mov","short_side":360}""").RootElement;

        // When the user refuses the confirmation, the tool throws AgentToolException.
        host.Confirm = (_, _) => Task.FromResult(false);
        await Assert.ThrowsAsync<AgentToolException>(() => tool.Run(args, default));

        // Once the user allows it, the same arguments write the video.
        host.Confirm = (_, _) => Task.FromResult(true);
        await tool.Run(args, default);
        var movie = await MediaProbe.ProbeAsync(Path.Combine(services.Settings.LastExportDir, "From the assistant.mp4"));
        Assert.Equal((640, 360, true), (movie.Width, movie.Height, movie.HasAudio));
    }
}
