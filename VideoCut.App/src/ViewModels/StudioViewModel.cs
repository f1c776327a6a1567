/*
 * Runs the studio page, where video, images and sound are generated. It switches between six
 * modes, builds price and limit labels from the current model's spec and cost estimates, and
 * gathers reference pictures and first and last frames from files, from the timeline playhead or
 * from a selected clip. Every picture passes through EncodeImage, which rescales it and turns it
 * into a JPEG data URL with a small preview. RefsChanged then relabels the lists and refreshes the
 * labels, counts and prices that depend on them. The commands that read files or frames run inside
 * GuardAsync, which shows any exception as an Error message instead of letting it escape.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.App.Services;
using VideoCut.Core.Ai;
using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Speech;

namespace VideoCut.App.ViewModels;

/// <summary>
/// The studio: generate pictures, video and sounds without leaving the editor.
/// </summary>
public partial class StudioViewModel : AiToolViewModel
{
    /// <summary>
    /// The editor this studio works against: timeline duration, playhead, selected clip, project
    /// frame rate, frame rendering and the last import folder all come from it.
    /// </summary>
    private readonly EditorViewModel _editor;

    [ObservableProperty] private bool _hasScenes;
    [ObservableProperty] private bool _sceneVoiceover;
    [ObservableProperty] private VoiceInfo? _speechVoice;

    private string _thumbnailPath = null!;

    private bool _restoringModels;

    /// <summary>
    /// Fired when the editor should show this tool's page. The editor fills the content area.
    /// </summary>
    public event Action? ShowStudioRequested;

    /// <summary>
    /// A change here raises ImageCostText, and the OnPropertyChanged override turns that into an
    /// ImageButtonText change as well.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ImageCostText))]
    private int _imageRatioIndex;

    /// <summary>
    /// The resolution the API is asked for: the requested one, or 480p when drawing a cheap draft first.
    /// </summary>
    private string EffectiveResolution => VideoDraft && SupportsDrafts ? "480p" : Resolution;

    /// <summary>
    /// The IsXxxMode flags below read this index as 0 video, 1 image, 2 audio, 3 b-roll, 4 script
    /// and 5 thumbnail. OpenStudio looks mode names up in Modes, so that array must keep the same
    /// order.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsVideoMode), nameof(IsImageMode), nameof(IsAudioMode), nameof(IsBrollMode), nameof(IsScriptMode), nameof(IsThumbnailMode))]
    private int _modeIndex;

    public bool IsVideoMode => ModeIndex == 0;
    public bool IsImageMode => ModeIndex == 1;
    public bool IsAudioMode => ModeIndex == 2;
    public bool IsBrollMode => ModeIndex == 3;
    public bool IsScriptMode => ModeIndex == 4;
    public bool IsThumbnailMode => ModeIndex == 5;

    [RelayCommand]
    private void OpenStudio(string? mode)
    {
        // A null or unknown mode name keeps the current mode, but the page is still shown.
        if (mode is not null)
        {
            var index = Array.IndexOf(Modes, mode);
            if (index >= 0)
            {
                ModeIndex = index;
            }
        }

        ShowStudioRequested?.Invoke();
    }

    /// <summary>
    /// When on, cost is quoted for MaxSeconds as an upper bound rather than for VideoSeconds.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VideoCostText))]
    private bool _videoAutoLength;

    [ObservableProperty] private int _videoRatioIndex;

    /// <summary>
    /// Which sort of creations the gallery is showing.
    /// </summary>
    [ObservableProperty] private int _galleryFilterIndex;

    public bool HasFirstFrame => FirstFrame is not null;

    public bool HasLastFrame => LastFrame is not null;

    public bool HasFramesSet => HasFirstFrame || HasLastFrame;

    public bool SupportsDrafts => VideoSpec.Drafts;

    /// <summary>
    /// The task type choice is shown only when the spec supports task types and at least one
    /// reference video has been added.
    /// </summary>
    public bool ShowTaskType => VideoSpec.TaskTypes && RefVideos.Count > 0;

    public string VideoTip => VideoSpec.PromptTip;

    public string VideoLimitsText =>
        $"{VideoSpec.Family}: {VideoSpec.MinSeconds}–{VideoSpec.MaxSeconds} s · {string.Join(", ", Resolutions)} · "
        + $"up to {VideoSpec.MaxRefImages} images, {VideoSpec.MaxRefVideos} videos, {VideoSpec.MaxRefAudios} sounds as references"
        + (VideoSpec.Drafts ? " · drafts" : "");

    /// <summary>
    /// With 2 reference images and a spec allowing 4, this starts "2/4 images".
    /// </summary>
    public string RefCountText =>
        $"{RefImages.Count}/{VideoSpec.MaxRefImages} images · {RefVideos.Count}/{VideoSpec.MaxRefVideos} videos · {RefAudios.Count}/{VideoSpec.MaxRefAudios} sounds";

    /// <summary>
    /// The chosen video shape, or the project's own when "Match project" is picked.
    /// </summary>
    public string VideoRatio => VideoRatioIndex > 0 && VideoRatioIndex < VideoRatios.Count ? VideoRatios[VideoRatioIndex] : Ratio;

    /// <summary>
    /// Priced at EffectiveResolution, so a draft is quoted at 480p rather than at the chosen
    /// resolution.
    /// </summary>
    public string VideoCostText
    {
        get
        {
            var seconds = VideoAutoLength ? MaxSeconds : VideoSeconds;
            // A model with no known price gives a null estimate, and the label is then left empty.
            if (QuataRelClient.EstimateVideoCost(VideoModel, EffectiveResolution, seconds) is not { } amount)
            {
                return "";
            }

            var price = "$" + amount.ToString("0.00", CultureInfo.InvariantCulture);
            var text = VideoAutoLength
                ? $"Up to {price} (the model picks the length, up to {seconds}s at {EffectiveResolution}; you pay for what it makes)"
                : $"About {price} for {seconds}s at {EffectiveResolution}";
            // Reference videos are not part of the estimate, so the text only says they add to it.
            if (RefVideos.Count > 0)
            {
                text += ", plus the length of the reference videos";
            }

            return text;
        }
    }

    public string VideoButtonText
    {
        get
        {
            // Repeats the estimate from VideoCostText. It is refreshed whenever VideoCostText is
            // raised, through the OnPropertyChanged override.
            var amount = QuataRelClient.EstimateVideoCost(VideoModel, EffectiveResolution, VideoAutoLength ? MaxSeconds : VideoSeconds);
            return amount is { } a
                ? "Generate video · " + (VideoAutoLength ? "up to " : "") + "$" + a.ToString("0.00", CultureInfo.InvariantCulture)
                : "Generate video";
        }
    }

    public string ImageButtonText
    {
        get
        {
            // Every input image counts toward the cost, plus one for the frame when ImageFromFrame
            // is set: 2 input images with ImageFromFrame on are estimated as 3.
            var cost = CurrentImageSpec.Estimate(ImageSize, ImageRatio, ImageCount, InputImages.Count + (ImageFromFrame ? 1 : 0));
            if (cost is not { } c)
            {
                return ImageCount <= 1 ? "Generate image" : $"Generate {ImageCount} images";
            }

            // Image prices show three decimals, while video prices show two.
            return "Generate " + (ImageCount > 1 ? $"{ImageCount} images" : "image") + " · $" + c.ToString("0.000", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Raising VideoCostText or ImageCostText also raises the matching button text, so other code
    /// only needs to raise the cost names.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(VideoCostText))
        {
            OnPropertyChanged(nameof(VideoButtonText));
        }
        else if (e.PropertyName == nameof(ImageCostText))
        {
            OnPropertyChanged(nameof(ImageButtonText));
        }
    }

    private void UpdateVideoOptions()
    {
        // This is read before Clear because VideoRatio indexes the list that is about to be
        // rebuilt, and a picker bound to the list resets the index when it is cleared.
        var previousRatio = VideoRatio;
        // Remembered separately because the index 0 entry is rebuilt with the project's current
        // ratio in its text, so its old string won't match.
        var matchProject = VideoRatioIndex == 0;
        VideoRatios.Clear();
        VideoRatios.Add("Match project (" + Ratio + ")");
        foreach (var ratio in VideoSpec.Ratios)
        {
            VideoRatios.Add(ratio);
        }

        // IndexOf gives -1 when the new spec doesn't offer the old ratio, and Math.Max turns that
        // into 0, which means "Match project".
        VideoRatioIndex = matchProject ? 0 : Math.Max(0, VideoRatios.IndexOf(previousRatio));
        // Turns the draft flag off so it doesn't stay set for a model that can't make drafts.
        if (!SupportsDrafts)
        {
            VideoDraft = false;
        }

        // Clamps the length to the new model's maximum: 15 s with a maximum of 10 becomes 10.
        if (VideoSeconds > MaxSeconds)
        {
            VideoSeconds = MaxSeconds;
        }

        // These values are computed from VideoSpec and have no automatic notifications, so they
        // are raised by hand here.
        OnPropertyChanged(nameof(SupportsDrafts));
        OnPropertyChanged(nameof(ShowTaskType));
        OnPropertyChanged(nameof(VideoTip));
        OnPropertyChanged(nameof(VideoLimitsText));
        OnPropertyChanged(nameof(RefCountText));
        OnPropertyChanged(nameof(VideoCostText));
    }

    /// <summary>
    /// Must run after any change to the four reference lists. RefImages and InputImages are both
    /// labelled "Image".
    /// </summary>
    private void RefsChanged()
    {
        Renumber(RefImages, "Image");
        Renumber(RefVideos, "Video");
        Renumber(RefAudios, "Audio");
        Renumber(InputImages, "Image");
        OnPropertyChanged(nameof(ShowTaskType));
        OnPropertyChanged(nameof(RefCountText));
        OnPropertyChanged(nameof(VideoCostText));
        OnPropertyChanged(nameof(InputCountText));
        OnPropertyChanged(nameof(ImageCostText));
    }

    /// <summary>
    /// Keeps the "Image 1", "Image 2"… tags right after any change to the lists.
    /// </summary>
    private static void Renumber(ObservableCollection<RefItem> list, string name)
    {
        for (var i = 0; i < list.Count; i++)
        {
            list[i].Label = $"{name} {i + 1}";
        }
    }

    /// <summary>
    /// The picture as a JPEG data URL plus a small preview.
    /// </summary>
    internal static (string Value, Bitmap Preview) EncodeImage(byte[] bytes)
    {
        // Decode gives null for data it can't read. The exception turns that into a message, which
        // GuardAsync shows to the user.
        using var decoded = SkiaSharp.SKBitmap.Decode(bytes) ?? throw new InvalidOperationException("That file isn't a picture this app can read.");
        // Shrinks so the longest side is at most 2048: a 4000×3000 picture gets 0.512 and becomes
        // 2048×1536.
        var target = Math.Min(1.0, 2048.0 / Math.Max(decoded.Width, decoded.Height));
        // The shortest side must still reach 300, and this rule wins: 200×100 gets target 3 and
        // becomes 600×300, even though that enlarges it.
        if (Math.Min(decoded.Width, decoded.Height) * target < 300)
        {
            target = 300.0 / Math.Min(decoded.Width, decoded.Height);
        }

        // Resizing is skipped when the scale is within 0.001 of 1, and the decoded bitmap is
        // encoded as it is.
        using var resized = Math.Abs(target - 1) > 0.001
            ? decoded.Resize(new SkiaSharp.SKImageInfo((int)Math.Round(decoded.Width * target), (int)Math.Round(decoded.Height * target)), SkiaSharp.SKFilterQuality.High)
            : null;
        using var data = (resized ?? decoded).Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90);
        var jpeg = data.ToArray();
        Bitmap? preview = null;
        // If the preview can't be decoded, the data URL is still returned and the preview is left
        // null.
        try
        {
            preview = Bitmap.DecodeToWidth(new MemoryStream(jpeg), 160, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch
        {
        }

        return (QuataRelClient.DataUrl(jpeg, "image/jpeg"), preview!);
    }

    /// <summary>
    /// One video's frame, picked from the timeline itself.
    /// </summary>
    private async Task<RefItem> FrameRefAsync(double time)
    {
        // Renders the timeline at the given time to a PNG file, which is read here and then
        // deleted.
        var png = await _editor.RenderFrameAsync(time);
        try
        {
            var (value, preview) = EncodeImage(await File.ReadAllBytesAsync(png));
            return new RefItem
            {
                Kind = "image",
                Source = "Frame at " + Format.Timecode(time, _editor.Project.Fps),
                Value = value,
                Preview = preview,
            };
        }
        finally
        {
            // Deleting in finally removes the rendered file even when encoding fails, and delete
            // errors are ignored so they don't replace the result or the first exception.
            try
            {
                File.Delete(png);
            }
            catch
            {
            }
        }
    }

    private static async Task<RefItem> FileRefAsync(string path)
    {
        var (value, preview) = EncodeImage(await File.ReadAllBytesAsync(path));
        return new RefItem { Kind = "image", Source = Path.GetFileName(path), Value = value, Preview = preview };
    }

    /// <summary>
    /// The frame a clip ends on: the picture itself if it's a picture, or the video file's last frame otherwise.
    /// </summary>
    private static async Task<RefItem> LastFrameRefAsync(string path, string kind)
    {
        if (kind == "image")
        {
            return await FileRefAsync(path);
        }

        var asset = await MediaProbe.ProbeAsync(path);
        // Takes the frame 0.05 s before the probed end, clamped at 0, so a clip shorter than that
        // uses its start.
        var (value, preview) = EncodeImage(await FrameDecoder.ThumbnailJpegAsync(path, Math.Max(0, asset.Duration - 0.05), 1280));
        return new RefItem { Kind = "image", Source = "Last frame of " + Path.GetFileName(path), Value = value, Preview = preview };
    }

    /// <summary>
    /// runs a command's work and cannot break the editor if it fails.
    /// </summary>
    private async Task GuardAsync(Func<Task> work)
    {
        // Adapts a task without a result to the bool overload, so finishing without an exception
        // counts as true.
        await GuardAsync(async () =>
        {
            await work();
            return true;
        });
    }

    /// <summary>
    /// Any exception becomes an Error message and a false result, so the command's task completes
    /// normally.
    /// </summary>
    private async Task<bool> GuardAsync(Func<Task<bool>> work)
    {
        try
        {
            return await work();
        }
        catch (Exception e)
        {
            Error(e.Message);
            return false;
        }
    }

    /// <summary>
    /// True when there's a timeline to take a frame from, with a message otherwise.
    /// </summary>
    private bool HasTimeline()
    {
        // An empty timeline has zero duration, so there is no frame to render.
        if (_editor.Duration > 0)
        {
            return true;
        }

        Error("The timeline is empty: there's no frame to use yet.");
        return false;
    }

    /// <summary>
    /// Uses the frame under the playhead as the video's first frame.
    /// </summary>
    [RelayCommand]
    private Task FirstFrameFromPlayhead()
    {
        return GuardAsync(async () =>
        {
            if (HasTimeline())
            {
                FirstFrame = await FrameRefAsync(_editor.Playhead);
            }
        });
    }

    /// <summary>
    /// Uses the frame under the playhead as the video's last frame.
    /// </summary>
    [RelayCommand]
    private Task LastFrameFromPlayhead()
    {
        return GuardAsync(async () =>
        {
            if (HasTimeline())
            {
                LastFrame = await FrameRefAsync(_editor.Playhead);
            }
        });
    }

    [RelayCommand]
    private Task FirstFrameFromClipEnd()
    {
        return GuardAsync(async () =>
        {
            var clip = _editor.SelectedClip;
            // Three checks: a clip is selected, its Id is still in the project, and its media is
            // visual. Item2 of the lookup is the clip itself.
            if (clip is null || _editor.Project.FindClip(clip.Id) is not { } found || _editor.Project.FindMedia(found.Item2.MediaId) is not { IsVisual: true })
            {
                Error("Select a video or image clip on the timeline first.");
                return;
            }

            // Goes back one frame from the clip's end: at 25 fps, a clip ending at 10 s uses 9.96
            // s. The frame is rendered from the timeline, not from the source file.
            FirstFrame = await FrameRefAsync(found.Item2.End - 1.0 / _editor.Project.Fps);
        });
    }

    [RelayCommand]
    private Task FirstFrameFromFile()
    {
        return GuardAsync(async () =>
        {
            // The false argument lets the user pick a single file, and only the first path is
            // used.
            var files = await Dialogs.PickFilesAsync("First frame", Dialogs.ImageFiles, false, _editor.Services.Settings.LastImportDir);
            if (files.Count > 0)
            {
                FirstFrame = await FileRefAsync(files[0]);
            }
        });
    }

    [RelayCommand]
    private Task LastFrameFromFile()
    {
        return GuardAsync(async () =>
        {
            var files = await Dialogs.PickFilesAsync("Last frame", Dialogs.ImageFiles, false, _editor.Services.Settings.LastImportDir);
            if (files.Count > 0)
            {
                LastFrame = await FileRefAsync(files[0]);
            }
        });
    }

    [RelayCommand]
    private void ClearFrames()
    {
        FirstFrame = null;
        LastFrame = null;
    }

    [RelayCommand]
    private void ClearLastFrame() => LastFrame = null;

    /// <summary>
    /// Adds pictures to the right reference list for the current mode, capped at what the model accepts.
    /// </summary>
    public async Task AddReferenceImagesAsync(IEnumerable<string> paths)
    {
        // Image mode fills InputImages under the image model's limit. Every other mode fills
        // RefImages under the video spec's limit.
        var refs = IsImageMode ? InputImages : RefImages;
        var limit = IsImageMode ? CurrentImageSpec.MaxInputImages : VideoSpec.MaxRefImages;
        try
        {
            foreach (var path in paths)
            {
                // Stops at the limit with one message and drops the rest: with a limit of 4, 3
                // already added and 3 paths given, one is added.
                if (refs.Count >= limit)
                {
                    Error($"This model takes up to {limit} picture(s).");
                    break;
                }

                refs.Add(await FileRefAsync(path));
            }
        }
        // Runs once after the whole batch, also when a picture can't be read, so labels, counts
        // and prices refresh together.
        finally { RefsChanged(); }
    }

    [RelayCommand]
    private Task AddRefImageFiles()
    {
        return GuardAsync(async () =>
        {
            // The true argument allows several files in one pick.
            var files = await Dialogs.PickFilesAsync("Reference pictures", Dialogs.ImageFiles, true, _editor.Services.Settings.LastImportDir);
            if (files.Count > 0)
            {
                await AddReferenceImagesAsync(files);
            }
        });
    }

    [RelayCommand]
    private Task AddRefImageFromPlayhead()
    {
        return GuardAsync(async () =>
        {
            if (!HasTimeline())
            {
                return;
            }

            // Picks the same list and limit as AddReferenceImagesAsync.
            var refs = IsImageMode ? InputImages : RefImages;
            var limit = IsImageMode ? CurrentImageSpec.MaxInputImages : VideoSpec.MaxRefImages;
            if (refs.Count >= limit)
            {
                Error($"This model takes up to {limit} picture(s).");
            }
            else
            {
                refs.Add(await FrameRefAsync(_editor.Playhead));
                // Runs only after a frame was added. If rendering throws, the list is unchanged
                // and GuardAsync shows the error.
                RefsChanged();
            }
        });
    }
}
