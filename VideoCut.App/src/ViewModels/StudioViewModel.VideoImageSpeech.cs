/*
 * Adds reference links, builds and checks video requests (new video, extending a clip, or
 * re-rendering a draft at 1080p), keeps a video's last frame, generates images with size, format
 * and cost options, and makes speech with local voices. Each command first checks its input and
 * the bound properties, then confirms any spend. It then either passes a request to
 * RunVideoJobAsync or calls the client or TTS service directly. New CreationItems go to the front
 * of Creations, call Start() for a cancellation token, end with Finish(), and SaveCreations stores
 * them afterwards. The commands share the reference lists, the prompt strings and the editor's
 * playhead and project.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.App.Services;
using VideoCut.Core;
using VideoCut.Core.Ai;
using VideoCut.Core.Model;
using VideoCut.Core.Speech;

namespace VideoCut.App.ViewModels;

/// <summary>
/// The AI studio: make video, images and speech without leaving the editor. Creations
/// land in <see cref="Creations"/>; place them on the timeline from the same panel.
/// </summary>
public partial class StudioViewModel : AiToolViewModel
{
    // ===================================================== reference URLs

    [RelayCommand]
    private void AddRefUrl()
    {
        // Only absolute http or https links pass; a relative path or any other scheme shows the
        // error and adds nothing.
        var url = RefUrlInput.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
        {
            Error("Paste a public link (https://…) to an MP4/MOV video or a WAV/MP3 sound.");
            return;
        }
        var ext = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        bool isAudio = ext is ".wav" or ".mp3", isVideo = ext is ".mp4" or ".mov";
        if (!isAudio && !isVideo)
        {
            Error("The link must end in .mp4 or .mov (video) or .wav or .mp3 (sound).");
            return;
        }
        // Sounds and videos go into separate lists, each with its own limit from VideoSpec. A link
        // over the limit is refused rather than replacing an existing one.
        var list = isAudio ? RefAudios : RefVideos;
        int max = isAudio ? VideoSpec.MaxRefAudios : VideoSpec.MaxRefVideos;
        if (list.Count >= max)
        {
            Error($"{VideoSpec.Family} takes up to {max} reference {(isAudio ? "sounds" : "videos")}.");
            return;
        }
        // Source shows host plus path, while Value keeps the whole trimmed link, query included,
        // for the request.
        list.Add(new RefItem { Kind = isAudio ? "audio" : "video", Source = uri.Host + uri.AbsolutePath, Value = url });
        RefUrlInput = "";
        RefsChanged();
        Info(isAudio ? "Sound added. Name it in the prompt with its tag." : "Video added. Choose below whether to use it as a reference, edit it or extend it.");
    }

    /// <summary>
    /// Removing from every list is harmless because Remove on a collection that lacks the item just
    /// returns false, so one command serves all four lists.
    /// </summary>
    [RelayCommand]
    private void RemoveRef(RefItem item)
    {
        RefImages.Remove(item);
        RefVideos.Remove(item);
        RefAudios.Remove(item);
        InputImages.Remove(item);
        RefsChanged();
    }

    /// <summary>Puts a reference's tag at the end of the prompt so the model knows what to do with it.</summary>
    [RelayCommand]
    private void InsertTag(RefItem item)
    {
        // In image mode the tag is "image " plus the label's last word, so a label "Picture 2"
        // gives "image 2". Otherwise the item's own Tag is used.
        if (IsImageMode)
            ImagePrompt = Append(ImagePrompt, "image " + item.Label.Split(' ')[^1]);
        else
            VideoPrompt = Append(VideoPrompt, item.Tag);
    }

    private static string Append(string text, string add) =>
        text.Length == 0 ? add + " " : (!text.EndsWith(' ') && !text.EndsWith('\n') ? text + " " : text) + add + " ";

    /// <summary>
    /// Replaces the whole prompt with a skeleton: timed segments for the Seedance 2.5 family,
    /// numbered shots for any other family.
    /// </summary>
    [RelayCommand]
    private void UseVideoTemplate() => VideoPrompt = VideoSpec.Family == "Seedance 2.5"
        ? "One sentence: who, where, what happens, style and camera.\n0-4 s: wide shot, …\n4-8 s: medium shot, …\nAmbient sound only. No subtitles."
        : "Subject, place, light and style in one line.\nShot 1: wide shot, … Slow push in.\nShot 2: close-up, … Fixed camera.\nKeep it subtitle-free. Do not generate a logo or watermark.";

    /// <summary>
    /// Collects every bound setting into one request. The seed is kept only if it parses as a
    /// positive integer, so "0", "-5" or text send none. The task type index is clamped into the
    /// array, and a draft is asked for only when the model supports drafts.
    /// </summary>
    private VideoRequest BuildVideoRequest(string prompt)
    {
        long? seed = long.TryParse(VideoSeedText.Trim(), out var s) && s > 0 ? s : null;
        // A last frame is dropped when there is no first frame; ValidateVideo then sees the
        // mismatch and reports it.
        var first = FirstFrame?.Value;
        return new VideoRequest
        {
            Model = VideoModel,
            Prompt = prompt,
            Seconds = VideoSeconds,
            AutoLength = VideoAutoLength,
            Resolution = EffectiveResolution,
            Ratio = VideoRatio,
            Image = first,
            LastFrame = first is null ? null : LastFrame?.Value,
            Audio = VideoAudio,
            CameraFixed = VideoCameraFixed,
            Seed = seed,
            HighBitrate = VideoHighBitrate,
            ReturnLastFrame = VideoKeepLastFrame,
            ReferenceImages = RefImages.Select(r => r.Value).ToList(),
            ReferenceVideos = RefVideos.Select(r => r.Value).ToList(),
            ReferenceAudios = RefAudios.Select(r => r.Value).ToList(),
            TaskType = ShowTaskType ? TaskTypeIds[Math.Clamp(TaskTypeIndex, 0, TaskTypeIds.Length - 1)] : null,
            Draft = VideoDraft && SupportsDrafts,
        };
    }

    /// <summary>
    /// Returns the first problem as a message for the user, or null when the request may be sent.
    /// The checks run in the order listed, so only one message shows at a time.
    /// </summary>
    private string? ValidateVideo(VideoRequest r)
    {
        var spec = VideoSpec;
        if (r.Prompt.Length < 3) return "Describe the video first (at least a few words).";
        // The request lacking a last frame while the property holds one means BuildVideoRequest
        // dropped it because no first frame was set.
        if (r.LastFrame is null && LastFrame is not null) return "A last frame needs a first frame too.";
        if (r.ReferenceImages.Count > spec.MaxRefImages) return $"{spec.Family} takes up to {spec.MaxRefImages} reference pictures.";
        if (r.ReferenceVideos.Count > spec.MaxRefVideos) return $"{spec.Family} takes up to {spec.MaxRefVideos} reference videos.";
        if (r.ReferenceAudios.Count > spec.MaxRefAudios) return $"{spec.Family} takes up to {spec.MaxRefAudios} reference sounds.";
        // Unless the model family accepts sound-only references, a reference sound needs a
        // reference picture, a reference video or a first frame alongside it.
        if (!spec.AudioOnlyRefs && r.ReferenceAudios.Count > 0 && r.ReferenceImages.Count == 0 && r.ReferenceVideos.Count == 0 && r.Image is null)
            return spec.Family + " needs a picture or video with a reference sound. Add one, or pick a Seedance 2.5 model.";
        return null;
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task GenerateVideo()
    {
        // Without a key nothing else runs, not even the frame grab.
        if (!RequireKey()) return;
        Message = "";

        // "From frame" grabs the first frame at the playhead, like the still-image tool does.
        if (FirstFrame is null && VideoFromFrame && _editor.Duration > 0 &&
            !await GuardAsync(async () => { FirstFrame = await FrameRefAsync(_editor.Playhead); return true; }))
            return;

        // Validation runs after the optional frame grab, so a first frame taken at the playhead
        // counts toward the sound-reference rule.
        var request = BuildVideoRequest(VideoPrompt.Trim());
        if (ValidateVideo(request) is { } why) { Error(why); return; }

        // With auto length the real duration isn't known yet, so the cost is confirmed at
        // MaxSeconds, the worst case.
        var seconds = request.AutoLength ? MaxSeconds : request.Seconds;
        if (!await ConfirmCost(request.Draft ? "Draft video" : "Video", seconds, 1, request.Resolution)) return;
        await RunVideoJobAsync(request, _editor.Playhead, "AI video", "video");
    }

    /// <summary>Continue the selected clip from its last frame as a new shot.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ExtendClip()
    {
        if (!RequireKey()) return;
        // All three patterns must match for the empty branch to run; that branch also binds track
        // and clip for the code below. A missing clip, missing media or non-visual media all lead
        // to the same error.
        if (_editor.SelectedClip is { } selected
            && _editor.Project.FindClip(selected.Id) is (var track, var clip)
            && _editor.Project.FindMedia(clip.MediaId) is { IsVisual: true })
        { }
        else { Error("Select a video or image clip to extend."); return; }

        RefItem last;
        // Samples one frame before the clip's end so the grab falls inside the clip. At 30 fps and
        // an end of 10 s, it reads at about 9.967 s.
        try { last = await FrameRefAsync(clip.End - 1.0 / _editor.Project.Fps); }
        catch (Exception ex) { Error(ex.Message); return; }

        // An empty prompt gets a generic continuation request, so extending works without any
        // typing.
        var prompt = string.IsNullOrWhiteSpace(VideoPrompt)
            ? "Continue this shot naturally with the same subject, style and camera movement."
            : VideoPrompt.Trim();
        // The copy starts from the last frame, never sends a last frame or a draft, and uses
        // Resolution rather than EffectiveResolution.
        var request = BuildVideoRequest(prompt) with { Image = last.Value, LastFrame = null, Draft = false, Resolution = Resolution };
        if (!await ConfirmCost("Extend clip", request.AutoLength ? MaxSeconds : request.Seconds, 1, null)) return;
        // The new shot is meant to follow the source clip, so it goes at the clip's end on that
        // clip's track.
        await RunVideoJobAsync(request, clip.End, track.Name, "extend");
    }

    /// <summary>Re-renders a draft (or any generated video) at final quality.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task MakeFinal(CreationItem item)
    {
        // Items that can't be made final are ignored without any message.
        if (!RequireKey() || !item.CanMakeFinal) return;
        // The price uses the draft's duration rounded, with a minimum of 4 s: 3.4 s is priced as
        // 4, 6.6 s as 7.
        int seconds = (int)Math.Max(4, Math.Round(item.Duration));
        if (!await ConfirmCost("Final 1080p version of the draft", seconds, 1, "1080p", item.Model)) return;
        // Only model, prompt and the draft's task id are sent; the service re-renders that task at
        // 1080p.
        var request = new VideoRequest { Model = item.Model, Prompt = item.Prompt, DraftId = item.TaskId, Resolution = "1080p" };
        await RunVideoJobAsync(request, _editor.Playhead, "AI video", "final", "Final 1080p of the draft · " + item.SeedText);
    }

    /// <summary>
    /// Downloads the last frame of a finished video and keeps it as an image creation in the media bin.
    /// </summary>
    private async Task SaveLastFrameAsync(CreationItem video, string taskId, CancellationToken ct)
    {
        try
        {
            var bytes = await Client.DownloadLastFrameAsync(taskId, ct);
            // Bytes starting with the JPEG marker FF D8 are saved as .jpg; anything else is saved
            // as .png.
            var ext = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? ".jpg" : ".png";
            var path = GeneratedPath("last-frame", ext);
            await File.WriteAllBytesAsync(path, bytes, ct);
            var frame = new CreationItem
            {
                Kind = "image",
                Prompt = "Last frame: " + video.Prompt,
                Model = video.Model,
                Details = "last frame of a video",
            };
            frame.Path = path;
            frame.Finish("done", "Ready");
            // Newest creations sit at index 0, so the frame appears above the video it came from.
            Creations.Insert(0, frame);
            await LoadThumbnailAsync(frame);
            // Only the file is imported; nothing is placed on the timeline here.
            await _editor.ImportFilesAsync(new[] { path });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The video is still placed; only keeping the frame failed.
            Error("The video is ready, but its last frame couldn't be saved: " + ex.Message);
        }
    }

    // ===================================================== images

    /// <summary>The selected model's rules. Unknown models get their default size and listed price.</summary>
    public ImageSpec CurrentImageSpec => ImageSpecs.TryGetValue(ImageModel, out var spec)
        ? spec : new ImageSpec { Sizes = new[] { QuataRelClient.DefaultImageSize(ImageModel) }, Price = QuataRelClient.ImagePrices.TryGetValue(ImageModel, out var price) ? price : null };

    /// <summary>
    /// Bound as the upper limit of the image count control; UpdateImageOptions raises its change
    /// notice.
    /// </summary>
    public int MaxImageCount => CurrentImageSpec.MaxPerRequest;

    /// <summary>How many input pictures are set, out of how many the model takes.</summary>
    public string InputCountText => $"{InputImages.Count}/{CurrentImageSpec.MaxInputImages} pictures";

    /// <summary>
    /// An out-of-range index makes ElementAtOrDefault return null, which falls back to the model's
    /// default size.
    /// </summary>
    private string ImageSize => ImageSizes.ElementAtOrDefault(ImageSizeIndex) ?? QuataRelClient.DefaultImageSize(ImageModel);
    /// <summary>
    /// Index 0 is the "Match project" entry, so it and any out-of-range index use the project's
    /// Ratio.
    /// </summary>
    private string ImageRatio => ImageRatioIndex > 0 && ImageRatioIndex < ImageRatios.Count ? ImageRatios[ImageRatioIndex] : Ratio;
    private string ImageFormat => ImageFormats.ElementAtOrDefault(ImageFormatIndex) ?? "png";

    /// <summary>The selected model's limits and cost, so nothing can exceed what it supports.</summary>
    public string ImageLimitsText
    {
        get
        {
            var spec = CurrentImageSpec;
            // Prices use the invariant culture so the decimal point is a dot in every locale.
            // Price 0.04 with LargePrice 0.08 above 4,000,000 pixels reads "$0.040 per image
            // ($0.080 above 4 MP)".
            var cost = spec.Price is { } p ? "$" + p.ToString("0.000", CultureInfo.InvariantCulture) + " per image" : "";
            if (spec.LargePrice is { } large && spec.LargeAbovePixels is { } above)
                cost += $" (${large.ToString("0.000", CultureInfo.InvariantCulture)} above {above / 1_000_000.0:0.#} MP)";
            if (spec.InputPrice is { } each && each > 0)
                cost += " · input pictures $" + each.ToString("0.000", CultureInfo.InvariantCulture) + " each"
                      + (spec.FreeInputImages > 0 ? $" after {spec.FreeInputImages} free" : "");
            return $"Sizes {string.Join(", ", spec.Sizes)} · up to {spec.MaxInputImages} input pictures · up to {spec.MaxPerRequest} per request · {cost}";
        }
    }

    internal string ImageCostFor(int count, int inputs)
    {
        // Returns an empty string when the spec can't estimate this size, ratio and count.
        if (CurrentImageSpec.Estimate(ImageSize, ImageRatio, count, inputs) is not { } cost) return "";
        return "About $" + cost.ToString("0.000", CultureInfo.InvariantCulture) + (count > 1 ? $" for {count} images" : " per image");
    }

    /// <summary>The estimated cost of the next request.</summary>
    public string ImageCostText => ImageCostFor(ImageCount, InputImages.Count + (ImageFromFrame ? 1 : 0));

    /// <summary>
    /// Rebuilds the size and format lists for the current model while keeping the user's choices
    /// where the new model offers them.
    /// </summary>
    private void UpdateImageOptions()
    {
        var spec = CurrentImageSpec;
        var oldSize = ImageSizes.ElementAtOrDefault(ImageSizeIndex);
        ImageSizes.Clear();
        foreach (var size in spec.Sizes) ImageSizes.Add(size);
        var fallbackSize = QuataRelClient.DefaultImageSize(ImageModel);
        // An old size the new model lacks gives way to the default. Math.Max turns a missing
        // default's -1 into the first size.
        ImageSizeIndex = Math.Max(0, oldSize is not null && ImageSizes.Contains(oldSize) ? ImageSizes.IndexOf(oldSize) : ImageSizes.IndexOf(fallbackSize));

        // Ratios are filled only once, so the "Match project" label keeps the ratio current at
        // that first fill.
        if (ImageRatios.Count == 0)
        {
            ImageRatios.Add("Match project (" + Ratio + ")");
            foreach (var ratio in new[] { "16:9", "9:16", "1:1", "4:3", "3:4", "3:2", "2:3", "21:9" }) ImageRatios.Add(ratio);
        }

        var oldFormat = ImageFormats.ElementAtOrDefault(ImageFormatIndex) ?? "png";
        ImageFormats.Clear();
        foreach (var format in spec.Formats) ImageFormats.Add(format);
        // The previous format is kept if offered; otherwise index 0, the model's first format.
        ImageFormatIndex = Math.Max(0, ImageFormats.IndexOf(oldFormat));
        // Clamps the count into 1..MaxPerRequest, so a smaller limit on the new model lowers it.
        ImageCount = Math.Clamp(ImageCount, 1, spec.MaxPerRequest);
        // These computed properties depend on the spec, so the view is told to re-read them.
        OnPropertyChanged(nameof(MaxImageCount));
        OnPropertyChanged(nameof(ImageLimitsText));
        OnPropertyChanged(nameof(InputCountText));
        OnPropertyChanged(nameof(ImageCostText));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task GenerateImage()
    {
        if (!RequireKey()) return;
        Message = "";
        if (!HasImageModels) { Error("Your quatarel.cloud key has no image models."); return; }
        if (string.IsNullOrWhiteSpace(ImagePrompt)) { Error("Describe the image first."); return; }

        var inputs = InputImages.Select(i => i.Value).ToList();
        // The playhead frame is put first among the inputs and counts toward the model's input
        // limit.
        if (ImageFromFrame && _editor.Duration > 0)
        {
            try { inputs.Insert(0, (await FrameRefAsync(_editor.Playhead)).Value); }
            catch (Exception ex) { Error(ex.Message); return; }
        }
        if (inputs.Count > CurrentImageSpec.MaxInputImages)
        { Error($"{ImageModel} takes up to {CurrentImageSpec.MaxInputImages} input picture(s)."); return; }

        var request = new ImageRequest
        {
            Model = ImageModel, Prompt = ImagePrompt.Trim(),
            Size = ImageSize, AspectRatio = ImageRatio, Format = ImageFormat,
            Count = Math.Clamp(ImageCount, 1, CurrentImageSpec.MaxPerRequest),
            InputImages = inputs,
        };
        // Only requests for more than one image ask for confirmation; a single image goes straight
        // through.
        if (request.Count > 1 && !await ConfirmSpend("Generate with AI",
            $"{request.Count} images with {ImageModel}.\n\n{ImageCostFor(request.Count, inputs.Count)} on quatarel.cloud.")) return;

        // Empty parts are left out, so no stray " · " separators appear.
        var details = string.Join(" · ", new[] { request.Size ?? "", request.AspectRatio, request.Format,
            inputs.Count > 0 ? $"{inputs.Count} input picture(s)" : "" }.Where(x => x.Length > 0));
        var settings = new CreationSettings
        {
            Prompt = request.Prompt, Model = request.Model, ImageSize = request.Size,
            Ratio = request.AspectRatio, ImageFormat = request.Format, Count = request.Count,
        };
        // One placeholder per requested image; each is inserted at index 0, so the list ends up in
        // reverse order.
        var items = Enumerable.Range(0, request.Count).Select(_ => new CreationItem
        {
            Kind = "image", Prompt = request.Prompt, Model = request.Model, Details = details, Settings = settings,
        }).ToList();
        foreach (var item in items) Creations.Insert(0, item);
        // The linked source ends the whole request when any one placeholder is cancelled.
        var tokens = items.Select(i => i.Start()).ToList();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(tokens.ToArray());
        foreach (var item in items) item.Status = "Generating…";

        // Each placed image moves the next one's position 5 s later.
        double at = _editor.Playhead;
        try
        {
            var images = await Client.GenerateImagesAsync(request, cts.Token);
            for (int i = 0; i < items.Count; i++)
            {
                // If the service returns fewer images than asked for, the extra placeholders are
                // marked "Not returned".
                if (i < images.Count)
                {
                    var path = GeneratedPath("image", images[i].Extension, items[i].Prompt);
                    await File.WriteAllBytesAsync(path, images[i].Bytes);
                    items[i].Path = path;
                    items[i].Cost = images[i].CostUsd;
                    items[i].Finish("done", "Ready");
                    await FinishMediaAsync(items[i], at, "AI images", false);
                    at += 5;
                }
                else items[i].Finish("failed", "Not returned");
            }
            // Images without a cost add 0. A total of 0 passes null, so no cost is shown.
            double total = images.Sum(x => x.CostUsd ?? 0);
            Info(AddToTimeline
                ? $"{images.Count} image(s) added at the playhead{CostSuffix(total > 0 ? total : null)}."
                : $"{images.Count} image(s) added to the media bin{CostSuffix(total > 0 ? total : null)}.");
        }
        catch (OperationCanceledException)
        {
            // Only placeholders still running are marked; finished ones keep their result.
            foreach (var item in items.Where(i => i.IsRunning)) item.Finish("failed", "Cancelled");
        }
        catch (Exception ex)
        {
            foreach (var item in items.Where(i => i.IsRunning)) item.Finish("failed", ex.Message);
            Error(ex.Message);
        }
        // Runs after success and after either failure, so failed items are stored too.
        SaveCreations();
    }

    // ===================================================== speech

    public bool HasSpeechVoices => SpeechVoices.Count > 0;

    /// <summary>The model used to price sound: the video model that is cheapest for 5 s at 480p,
    /// otherwise the current model.</summary>
    private string SoundModel => VideoModels
        .OrderBy(m => QuataRelClient.EstimateVideoCost(m, "480p", 5) ?? double.MaxValue)
        .FirstOrDefault() ?? VideoModel;

    /// <summary>
    /// The length is clamped into the sound model's own range before pricing at 480p. Empty text
    /// means no estimate exists.
    /// </summary>
    public string SoundCostText => QuataRelClient.EstimateVideoCost(SoundModel, "480p",
            Math.Clamp(SoundSeconds, VideoModelSpec.For(SoundModel).MinSeconds, VideoModelSpec.For(SoundModel).MaxSeconds)) is { } cost
        ? $"About ${cost.ToString("0.00", CultureInfo.InvariantCulture)} with {SoundModel} at 480p (the picture is thrown away)" : "";

    [RelayCommand]
    private void RefreshSpeechVoices()
    {
        // Keeps the chosen voice by id across the refresh. If it has gone, the first voice is
        // picked, or null when none are ready.
        var keep = SpeechVoice?.Id;
        SpeechVoices.Clear();
        foreach (var v in _editor.Services.Tts.ReadyVoices) SpeechVoices.Add(v);
        SpeechVoice = SpeechVoices.FirstOrDefault(v => v.Id == keep) ?? SpeechVoices.FirstOrDefault();
        // These properties depend on the voice list, so the view is told to re-read them.
        OnPropertyChanged(nameof(HasSpeechVoices));
        OnPropertyChanged(nameof(SoundCostText));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task GenerateSpeech()
    {
        Message = "";
        if (string.IsNullOrWhiteSpace(SpeechText)) { Error("Type what the voice should say."); return; }
        // Speech runs locally and needs no key, only an installed voice.
        if (SpeechVoice is null) { Error("No voice is installed yet. Install one in the Audio tab (Piper voices are free)."); return; }

        var item = new CreationItem
        {
            Kind = "audio", Prompt = SpeechText.Trim(), Model = SpeechVoice.Name,
            Details = $"speech · {SpeechVoice.LanguageName} · {SpeechSpeed:0.00}×",
        };
        Creations.Insert(0, item);
        // The item's token reaches SynthesizeAsync, so cancelling the item stops synthesis.
        var ct = item.Start();
        item.Status = "Speaking…";
        try
        {
            // The file is always written as .wav, named after the spoken text.
            var path = GeneratedPath("speech", ".wav", "Speech " + item.Prompt);
            await _editor.Services.Tts.SynthesizeAsync(item.Prompt, SpeechVoice.Id, SpeechSpeed, path, ct);
            item.Path = path;
            item.Finish("done", "Ready");
            await FinishMediaAsync(item, _editor.Playhead, "Voiceover", false);
            Info(AddToTimeline ? "Speech added at the playhead (free, made on this computer)." : "Speech added to the media bin.");
        }
        catch (OperationCanceledException) { item.Finish("failed", "Cancelled"); }
        catch (Exception ex) { item.Finish("failed", ex.Message); Error(ex.Message); }
        // Runs after success, cancellation or error, so every attempt is stored.
        SaveCreations();
    }
}
