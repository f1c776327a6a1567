/*
 * Runs the core Exporter and Analysis routines directly on a Project, with no view model, and
 * checks the results by probing the files they write. Most tests share TwoClipsAndTextAsync: a
 * 640×360 project with two back-to-back copies of the test video, making a 6-second timeline, and
 * a title over them. The tests cover video and audio-only export, loudness normalising, chunked
 * rendering, still frames written to PNG, and silence, scene and loudness analysis.
 */
using SkiaSharp;
using VideoCut.Core.Editing;
using VideoCut.Core.Media;
using VideoCut.Core.Model;

namespace VideoCut.Tests.Core;

public class MediaTests
{
    private static async Task<Project> TwoClipsAndTextAsync()
    {
        var p = new Project { Width = 640, Height = 360 };
        var asset = await TestMedia.ProbeAsync(TestMedia.Video());
        p.Media.Add(asset);
        var first = TimelineOps.AddMediaClip(p, asset, 0);
        // The second copy starts at the first one's End, so the two play back to back; two
        // 3-second copies give the 6 s asserted below.
        TimelineOps.AddMediaClip(p, asset, first.End);
        // A 2-second title starting at 0.5 s, over the first clip.
        TimelineOps.AddTextClip(p, 0.5, "Hello", 2);
        return p;
    }

    [Fact]
    public async Task ProjectExportsToMp4WithSound()
    {
        var p = await TwoClipsAndTextAsync();
        var outPath = Path.Combine(TestMedia.Dir, "export.mp4");

        // Draft quality at the canvas size; the file must come out 640×360, with sound, and 6 s
        // long.
        await Exporter.ExportAsync(p, new ExportOptions(outPath, 640, 360, ExportQuality.Draft));

        var result = await MediaProbe.ProbeAsync(outPath);
        Assert.Equal(MediaKind.Video, result.Kind);
        Assert.Equal((640, 360), (result.Width, result.Height));
        Assert.True(result.HasAudio);
        Assert.Equal(6, result.Duration, 0);
    }

    [Theory]
    [InlineData(ExportFormat.Mp3, ".mp3")]
    [InlineData(ExportFormat.Wav, ".wav")]
    public async Task AudioOnlyExportHasNoPicture(ExportFormat format, string ext)
    {
        var p = await TwoClipsAndTextAsync();
        var outPath = Path.Combine(TestMedia.Dir, "export" + ext);

        // Only Format differs from the video export, and the result must be probed as audio that
        // still lasts 6 s.
        await Exporter.ExportAsync(p, new ExportOptions(outPath, 640, 360) { Format = format });

        var result = await MediaProbe.ProbeAsync(outPath);
        Assert.Equal(MediaKind.Audio, result.Kind);
        Assert.Equal(6, result.Duration, 0);
    }

    [Fact]
    public async Task LoudnessNormalisedExportKeepsAacSound()
    {
        var p = await TwoClipsAndTextAsync();
        var outPath = Path.Combine(TestMedia.Dir, "loud.mp4");

        // Normalising loudness must still leave a sound track in the MP4.
        await Exporter.ExportAsync(p, new ExportOptions(outPath, 320, 180, ExportQuality.Draft) { NormalizeLoudness = true });

        Assert.True((await MediaProbe.ProbeAsync(outPath)).HasAudio);
    }

    [Fact]
    public async Task ChunkedExportGivesOneFile()
    {
        var p = await TwoClipsAndTextAsync();
        var outPath = Path.Combine(TestMedia.Dir, "chunked.mp4");
        // Allowing one clip per pass makes the plan for this three-clip project split into several
        // chunks.
        Assert.True(Exporter.PlanChunks(p, 1).Count > 1);

        // The chunks are rendered separately, yet the export must end as one file with sound and
        // the full 6 s.
        await Exporter.ExportAsync(p, new ExportOptions(outPath, 320, 180, ExportQuality.Draft) { MaxClipsPerPass = 1 });

        var result = await MediaProbe.ProbeAsync(outPath);
        Assert.True(result.HasAudio);
        Assert.Equal(6, result.Duration, 0);
    }

    [Fact]
    public async Task AnalysisFindsSilenceScenesAndLoudness()
    {
        var path = TestMedia.Video();

        // In the first 3 s of the test video there is exactly one silence, starting near 2 s, and
        // exactly one scene change, near 2 s.
        var silence = Assert.Single(await Analysis.DetectSilencesAsync(path, 0, 3));
        Assert.Equal(2, silence.Start, 1);
        var scene = Assert.Single(await Analysis.DetectScenesAsync(path, 0, 3));
        Assert.Equal(2, scene, 1);
        // Loudness over the first 2 s, before the silence, must fall between −30 and −10.
        var lufs = await Analysis.MeasureLoudnessAsync(path, 0, 2);
        Assert.InRange(lufs!.Value, -30, -10);
    }

    [Fact]
    public async Task StillFrameIsRenderedToPng()
    {
        var p = await TwoClipsAndTextAsync();
        var png = Path.Combine(TestMedia.Dir, "frame.png");

        // Renders the timeline at 1 s, while the title is showing, into a 320×180 PNG.
        await Exporter.ExportFrameAsync(p, 1, png, 320, 180);

        var result = await MediaProbe.ProbeAsync(png);
        Assert.Equal((MediaKind.Image, 320, 180), (result.Kind, result.Width, result.Height));
    }

    [Fact]
    public async Task LastTimelineFrameOfA24FpsClipShowsTheClip()
    {
        // Makes a 5-second, 24 fps colour-bar clip with ffmpeg's lavfi source.
        var bars = await TestMedia.ProbeAsync(TestMedia.Make("bars24.mp4",
            ["-f", "lavfi", "-i", "smptebars=d=5:s=320x240:r=24", "-c:v", "libx264", "-pix_fmt", "yuv420p"]));
        // The timeline runs at 30 fps, so its frames do not line up with the clip's 24 fps frames.
        var p = new Project { Width = 320, Height = 240, Fps = 30 };
        p.Media.Add(bars);
        var clip = TimelineOps.AddMediaClip(p, bars, 0);
        var png = Path.Combine(TestMedia.Dir, "last-frame.png");

        // The still frame renders from a slice two seconds earlier, so the clip is cut off its 24 fps grid.
        await Exporter.ExportFrameAsync(p, clip.End - 1.0 / p.Fps, png, 320, 240);

        // clip.End − 1/30 is about 4.967 s for the 5-second clip, the last timeline frame; a red
        // value above 100 at pixel (20, 60) shows the bars are there and the frame is not black.
        using var frame = SKBitmap.Decode(png);
        Assert.True(frame.GetPixel(20, 60).Red > 100, "the frame is black");
    }
}
