/*
 * Adds the generation flows to the studio view model: model and pricing refresh, agent-requested
 * video and image clips, B-roll suggestions and batch generation, script-to-scene planning and
 * generation, and thumbnail design. Each spending path checks the key or a capability flag and
 * asks ConfirmSpend first; video paths do this through ConfirmCost. It then generates through
 * Client, writes the file to a unique GeneratedPath in the project's generated folder, calls
 * Record, and places the result with _editor.AddGeneratedAsync. The batch commands run inside
 * RunAsync and keep a per-item State string. Items already marked "Added" are skipped on a rerun,
 * one failure does not stop the rest, and cancellation ends the batch.
 */
using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.App.Services;
using VideoCut.Core.Ai;
using VideoCut.Core.Editing;
using VideoCut.Core.Model;

namespace VideoCut.App.ViewModels;

/// <summary>
/// AI studio: video, images and thumbnails are generated with <see cref="QuataRelClient"/>
/// (quatarel.cloud's API). Every creation is recorded and saved into the project's media folder.
/// </summary>
public partial class StudioViewModel : AiToolViewModel
{
    /// <summary>Re-populate the pickers with whatever the account exposes (Account tab refresh).</summary>
    public void ApplyAvailableModels(IReadOnlyCollection<ModelInfo> available)
    {
        // An empty catalog leaves the previous models, live pricing and image specs in place, so a
        // refresh that returns nothing does not empty the pickers.
        if (available.Count == 0) return;
        _availableModels = available;

        // Live video pricing from the model catalog is preferred over the shipped estimates.
        foreach (var m in available.Where(m => m.VideoPricePerMillion.Count > 0))
            QuataRelClient.LiveVideoPricing[m.Id] = m.VideoPricePerMillion;
        // Both tables are written by model id, so entries are added or overwritten but never
        // removed; a model missing from this list keeps its earlier pricing and spec.
        foreach (var m in available.Where(m => m.Image is not null))
            ImageSpecs[m.Id] = m.Image!;

        // The model lists are refilled with the saved picks, which also recomputes the
        // availability flags and the dependent option lists.
        LoadModels();
        // Runs after the ImageSpecs writes and LoadModels, so the option lists are built from the
        // refreshed specs and picks.
        UpdateImageOptions();
        // Raised explicitly so bound controls re-read the capability flags after the model lists
        // change.
        OnPropertyChanged(nameof(CanGenerateImages));
        OnPropertyChanged(nameof(CanGenerateVideo));
    }

    // ----- agent generation API (see EditorAgentHost) -----------------------------------

    /// <summary>Generate a video on the agent's behalf (must already be confirmed): a project
    /// video clip at <paramref name="start"/> on <paramref name="track"/>. With
    /// <paramref name="fromFrame"/> the current frame is the clip's first frame (image-to-video).</summary>
    public async Task<Clip?> GenerateVideoForAgentAsync(string prompt, int seconds, double start,
        string track, bool fromFrame, bool audio, CancellationToken ct)
    {
        // An incapable key throws, while a declined confirmation returns null, so the agent caller
        // can tell the two outcomes apart.
        if (!CanGenerateVideo)
            throw new QuataRelException("This QuataRel key can't generate video.");
        // Clamped before costing so the confirmed estimate matches the request; for example, 2
        // becomes 4, and anything above MaxSeconds becomes MaxSeconds.
        seconds = Math.Clamp(seconds, 4, MaxSeconds);
        if (!await ConfirmCost($"The AI agent wants to generate \"{Shorten(prompt)}\"", seconds))
            return null;
        // The frame time is kept inside the last frame: with a 10 s timeline at 30 fps, a start of
        // 12 reads 10 − 1/30 ≈ 9.967 s. An empty timeline gives text-to-video even when fromFrame
        // is set.
        string? firstFrame = fromFrame && _editor.Duration > 0
            ? await FrameDataUrlAsync(Math.Min(start, _editor.Duration - 1.0 / _editor.Project.Fps))
            : null;
        string path = await GenerateVideoFileAsync(prompt, seconds, firstFrame, audio, "agent", null, ct);
        Record("video", path, prompt, VideoModel, $"{seconds}s · {Resolution} · by the AI agent");
        // The audio flag is used twice: it is sent in the request, and the clip is muted when no
        // audio was asked for.
        return await _editor.AddGeneratedAsync(path, start, track, seconds, mute: !audio);
    }

    /// <summary>Generate an image on the agent's behalf: an image clip at <paramref name="start"/>
    /// on <paramref name="track"/>.</summary>
    public async Task<Clip?> GenerateImageForAgentAsync(string prompt, double start, double duration,
        string track, CancellationToken ct)
    {
        if (!CanGenerateImages)
            throw new QuataRelException("This QuataRel key can't generate images.");
        // Images are confirmed directly with ImageCostFor, because ConfirmCost only estimates
        // video pricing.
        if (!await ConfirmSpend.Invoke("Generate with AI",
                $"The AI agent wants to generate an image: \"{Shorten(prompt)}\".\n\n{ImageCostFor(1, 0)} on quatarel.cloud."))
            return null;
        var img = await Client.GenerateImageAsync(ImageModel, prompt, Ratio, null, null, ct);
        string path = GeneratedPath("agent-image", img.Extension, prompt);
        await File.WriteAllBytesAsync(path, img.Bytes, ct);
        Record("image", path, prompt, ImageModel, "by the AI agent", img.CostUsd);
        return await _editor.AddGeneratedAsync(path, start, track, duration);
    }

    /// <summary>
    /// A 200-character prompt becomes its first 120 characters plus "…", 121 characters in all.
    /// </summary>
    private static string Shorten(string s) => s.Length <= 120 ? s : s[..120] + "…";

    [RelayCommand]
    private static void OpenSite() => Dialogs.OpenUrl("https://quatarel.cloud");

    /// <summary>
    /// Reports the error itself and returns false, so every command can return before any paid
    /// request.
    /// </summary>
    private bool RequireKey()
    {
        if (Client.HasKey) return true;
        Error("Connect QuataRel MCP at the top of the AI tab first.");
        return false;
    }

    /// <summary>The supported aspect ratio closest to the project's, for the QuataRel `ratio`.</summary>
    public string Ratio
    {
        get
        {
            var p = _editor.Project;
            // Width over height; 1920×1080 gives 1.778.
            double target = (double)p.Width / p.Height;
            // The distance is the absolute log of the ratio quotient, so being twice too wide
            // counts the same as twice too tall. For 1080×1350 (0.8), 3:4 scores |ln 0.9375| ≈
            // 0.065, 1:1 scores ≈ 0.223 and 9:16 ≈ 0.352, so "3:4" wins. Ties keep the first entry
            // in the list.
            var best = new[] { ("16:9", 16.0 / 9), ("9:16", 9.0 / 16), ("1:1", 1.0), ("4:3", 4.0 / 3), ("3:4", 3.0 / 4), ("21:9", 21.0 / 9) }
                .OrderBy(o => Math.Abs(Math.Log(o.Item2 / target))).First();
            return best.Item1;
        }
    }

    /// <summary>A unique file to save a generation into the project's media folder, named from
    /// its prompt so the Files panel reads well (the imported clip keeps this name).</summary>
    internal string GeneratedPath(string prefix, string ext, string? title = null)
    {
        // Files go into the store's per-project generated directory, not next to the source media.
        string dir = _editor.Store.GeneratedDir(_editor.Project.Id);
        string stem = ShortTitle(title);
        // A titled file gets a clock time to the second, such as "Sunset over hills 14.03.27".
        // Without a title it gets the prefix plus a full date to the millisecond.
        string baseName = stem.Length > 0 ? $"{stem} {DateTime.Now:HH.mm.ss}" : $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss-fff}";
        string path = Path.Combine(dir, baseName + ext);
        // If "X.mp4" exists the name becomes "X (2).mp4", then "X (3).mp4", and so on until a free
        // name is found.
        for (int i = 2; File.Exists(path); i++)
            path = Path.Combine(dir, $"{baseName} ({i}){ext}");
        return path;
    }

    /// <summary>The first words of a generation prompt as a file/clip name. Prompt flourishes are
    /// never part of a name: "[Image 1]" references, <c>{aspect:16:9}</c> presets and the
    /// storyboard's "Shot 3:" labels are removed before the words are cut at
    /// <paramref name="maxChars"/> characters.</summary>
    public static string ShortTitle(string? prompt, int maxChars = 42)
    {
        // Blank input yields "", which makes GeneratedPath fall back to the prefix-and-date name.
        if (string.IsNullOrWhiteSpace(prompt)) return "";
        // Names cover letters and digits too — "5B", "GPT-5", "iPhone 15" belongs in them.
        string clean = new(System.Text.RegularExpressions.Regex
            .Replace(prompt, @"\[(Image|Video|Audio) \d+\]|\bShot \d+:|\{[^}]*\}", " ")
            .Select(c => char.IsLetterOrDigit(c) || c is ' ' or '\'' or '-' ? c : ' ').ToArray());
        // Example: "[Image 1] Shot 3: A cat's {aspect:16:9} jump!" loses the reference, the label
        // and the preset to the regex. The "!" becomes a space, which leaves the words "A",
        // "cat's" and "jump".
        var words = clean.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new System.Text.StringBuilder();
        foreach (string w in words)
        {
            // The +1 separator is counted even for the first word, so a first word of exactly
            // maxChars characters does not fit here. The loop stops at the first word that
            // overflows; shorter words after it are not tried.
            if (sb.Length + w.Length + 1 > maxChars) break;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(w);
        }
        // A single overlong first word is cut to maxChars characters instead of giving an empty
        // name.
        if (sb.Length == 0 && words.Length > 0) sb.Append(words[0][..Math.Min(words[0].Length, maxChars)]);
        // Only the first character is upper-cased; the rest keeps the prompt's casing.
        return sb.Length == 0 ? "" : char.ToUpperInvariant(sb[0]) + sb.ToString(1, sb.Length - 1);
    }

    /// <summary>JPEG data-URL of the composited frame at <paramref name="time"/> (image-to-video).</summary>
    internal async Task<string> FrameDataUrlAsync(double time)
    {
        // The rendered frame is a temporary file, removed in finally whether decoding and encoding
        // succeed or throw; errors from the deletion are swallowed.
        string path = await _editor.RenderFrameAsync(time);
        try
        {
            // A 4K first frame only burns upload bandwidth — downscale so the long edge is 1920.
            using var src = SkiaSharp.SKBitmap.Decode(path);
            // 3840×2160 gives scale 0.5 and becomes 1920×1080; 1280×720 gives scale 1, so no
            // resize happens and the original bitmap is encoded.
            double scale = Math.Min(1, 1920.0 / Math.Max(src.Width, src.Height));
            using var small = scale < 1
                ? src.Resize(new SkiaSharp.SKImageInfo((int)(src.Width * scale), (int)(src.Height * scale)), SkiaSharp.SKFilterQuality.High)
                : null;
            // The resized copy is encoded when it exists; otherwise the source bitmap is encoded,
            // as JPEG at quality 90.
            using var data = (small ?? src).Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90)!;
            return QuataRelClient.DataUrl(data.ToArray(), "image/jpeg");
        }
        finally { try { File.Delete(path); } catch { /* ignore */ } }
    }

    /// <summary>Poll an QuataRel video until done and download a project copy. Returns the mp4.</summary>
    private async Task<string> GenerateVideoFileAsync(string prompt, int seconds, string? firstFrame,
        bool audio, string prefix, Action<string>? status, CancellationToken ct)
    {
        // The output path is chosen before the request because the client downloads the finished
        // video straight into it.
        string path = GeneratedPath(prefix, ".mp4", prompt);
        var req = new VideoRequest
        {
            Model = VideoModel, Prompt = prompt, Seconds = seconds, Resolution = Resolution,
            Ratio = Ratio, Image = firstFrame, Audio = audio,
        };
        // Progress<T> invokes its handler through the synchronization context captured here, so
        // the status callbacks that set view-model properties run there; a null status simply
        // drops messages.
        await Client.GenerateVideoAsync(req, path, new Progress<string>(s => status?.Invoke(s)),
            PollInterval, ct);
        return path;
    }

    /// <summary>Ask before committing to any generation — spends real QuataRel balance. The
    /// model/resolution default to the current picks.</summary>
    private async Task<bool> ConfirmCost(string what, int totalSeconds, int count = 1, string? resolution = null, string? model = null)
    {
        // Callers pass a resolution or model only to override the current picks.
        resolution ??= Resolution;
        model ??= VideoModel;
        double? cost = QuataRelClient.EstimateVideoCost(model, resolution, totalSeconds);
        // A model with no known pricing gets generic wording; the invariant culture keeps the
        // decimal point, as in "about $12.50".
        string estimate = cost is double c ? "about $" + c.ToString("0.00", CultureInfo.InvariantCulture) : "a charge to your balance";
        // The dialog's answer is returned as is; false makes every caller stop before sending a
        // request.
        return await ConfirmSpend.Invoke("Generate with AI",
            $"{what}: {count} video(s), {totalSeconds}s in total with {model} at {resolution}.\n\nThis costs {estimate} on quatarel.cloud. Generation usually takes 1–5 minutes per video.");
    }

    // ---------- B-roll -----------------------------------------------------

    [RelayCommand]
    private Task SuggestBroll() => RunAsync("Finding B-roll moments…", async ct =>
    {
        if (!RequireKey()) return;
        // Ideas are derived only from transcript or caption lines, so without them nothing is
        // requested.
        var lines = _editor.TranscriptLines();
        if (lines.Count == 0)
        {
            Error("B-roll ideas come from the speech: transcribe a clip in the Audio tab (or add captions) first.");
            return;
        }
        var ideas = await new AiStudio(Client, ChatModel).BrollIdeasAsync(lines, BrollCount, ct);
        // The previous suggestion list is replaced entirely, including items already added to the
        // timeline.
        Broll.Clear();
        foreach (var idea in ideas)
            Broll.Add(new BrollItem
            {
                Start = idea.Start, Duration = idea.Duration, Why = idea.Why, Prompt = idea.Prompt,
                TimeText = $"{Format.Timecode(idea.Start, _editor.Project.Fps)} · {idea.Duration:0}s",
            });
        HasBroll = Broll.Count > 0;
        Info(HasBroll ? "Edit the prompts, untick any you don't want, then generate." : "The AI didn't find good B-roll moments.");
    });

    [RelayCommand]
    private Task GenerateBroll() => RunAsync("Generating B-roll…", async ct =>
    {
        if (!RequireKey()) return;
        // Only ticked items not yet "Added" are generated, so a rerun retries failed or untouched
        // ideas.
        var todo = Broll.Where(b => b.Selected && b.State != "Added").ToList();
        if (todo.Count == 0) { Error("Tick at least one B-roll idea."); return; }
        // Lengths are rounded, then clamped: 2.4 becomes 2 and then 4, and 7.6 becomes 8. The clip
        // is still placed with the idea's own Duration.
        var seconds = todo.Select(b => Math.Clamp((int)Math.Round(b.Duration), 4, MaxSeconds)).ToList();
        // One confirmation covers the summed seconds of the whole batch.
        if (!await ConfirmCost("B-roll", seconds.Sum(), todo.Count)) return;

        int done = 0;
        for (int i = 0; i < todo.Count; i++)
        {
            var item = todo[i];
            item.State = "Generating…";
            // A failure marks only this item "Failed: …" and the loop moves on;
            // OperationCanceledException is not caught, so cancelling ends the batch.
            try
            {
                string path = await GenerateVideoFileAsync(item.Prompt, seconds[i], null, false, "broll",
                    s => { WorkingText = $"B-roll {i + 1}/{todo.Count}: {s}"; item.State = s; }, ct);
                Record("video", path, item.Prompt, VideoModel, $"{seconds[i]}s · {Resolution} · B-roll");
                // Each shot lands muted on the "B-roll" track at the moment the idea points to.
                await _editor.AddGeneratedAsync(path, item.Start, "B-roll", item.Duration, mute: true);
                item.State = "Added";
                done++;
            }
            catch (Exception x) when (x is not OperationCanceledException) { item.State = "Failed: " + x.Message; }
        }
        Info($"Added {done} of {todo.Count} B-roll shot(s) on the B-roll track.");
    });

    // ---------- Script to video ----------

    [RelayCommand]
    private Task PlanScenes() => RunAsync("Planning scenes…", async ct =>
    {
        if (!RequireKey()) return;
        // Fewer than 20 characters after trimming are rejected before any chat request.
        if (ScriptText.Trim().Length < 20) { Error("Write or paste a script (a few sentences at least)."); return; }
        // The index is clamped, so an out-of-range SceneCountIndex picks the first or last count
        // instead of throwing.
        var scenes = await new AiStudio(Client, ChatModel)
            .ScriptToScenesAsync(ScriptText.Trim(), SceneCounts[Math.Clamp(SceneCountIndex, 0, SceneCounts.Length - 1)], ct);
        Scenes.Clear();
        int n = 1;
        foreach (var s in scenes)
            Scenes.Add(new SceneItem { Number = n++, Narration = s.Narration, Visual = s.Visual, Seconds = Math.Min(s.Seconds, MaxSeconds) });
        HasScenes = Scenes.Count > 0;
        Info(HasScenes ? $"{Scenes.Count} scenes planned. Edit them, then generate." : "No scenes came back. Try a longer script.");
    });

    [RelayCommand]
    private Task GenerateScenes() => RunAsync("Generating scenes…", async ct =>
    {
        if (!RequireKey()) return;
        // Every scene not yet "Added" is generated, including earlier failures.
        var todo = Scenes.Where(s => s.State != "Added").ToList();
        if (todo.Count == 0) { Error("Plan the scenes first."); return; }
        // Checked before the cost prompt so no confirmation is shown for a batch that cannot run.
        if (todo.Any(s => s.UseImage) && !HasImageModels)
        {
            Error("Your quatarel.cloud key has no image models — untick \"Use an AI picture\" or add an image-squad key.");
            return;
        }
        // The confirmed total counts video seconds only; pictures made for UseImage scenes are not
        // part of the estimate.
        var seconds = todo.Select(s => Math.Clamp(s.Seconds, 4, MaxSeconds)).ToList();
        if (!await ConfirmCost("Scene movie", seconds.Sum(), todo.Count)) return;

        int done = 0;
        // Each scene follows the one before it, starting at the end of the timeline.
        double at = _editor.Duration;
        for (int i = 0; i < todo.Count; i++)
        {
            var item = todo[i];
            item.State = "Generating…";
            try
            {
                string? image = null;
                if (item.UseImage)
                {
                    WorkingText = $"Scene {i + 1}/{todo.Count}: picture…";
                    var img = await Client.GenerateImageAsync(ImageModel,
                        $"Cinematic still for a YouTube video, {Ratio}: {item.Visual}", Ratio, ct: ct);
                    // No title is given, so the picture is named from the prefix and date.
                    string ipath = GeneratedPath("scene-image", img.Extension);
                    await File.WriteAllBytesAsync(ipath, img.Bytes, ct);
                    Record("image", ipath, item.Visual, ImageModel, $"scene {item.Number}");
                    // The picture's bytes are sent again as the video's first frame through a data
                    // URL.
                    image = QuataRelClient.DataUrl(img.Bytes, img.Mime);
                }
                string path = await GenerateVideoFileAsync(item.Visual, seconds[i], image, false, "scene",
                    s => { WorkingText = $"Scene {i + 1}/{todo.Count}: {s}"; item.State = s; }, ct);
                Record("video", path, item.Visual, VideoModel, $"scene {item.Number} · {seconds[i]}s · {Resolution}");
                // Scenes go on "V1" with a null duration, so the clip takes its length from the
                // file.
                var clip = await _editor.AddGeneratedAsync(path, at, "V1", null);
                // When no clip comes back, the cursor still advances by the requested seconds so
                // later scenes do not overlap.
                at = clip?.End ?? at + seconds[i];
                item.State = "Added";
                done++;
            }
            catch (Exception x) when (x is not OperationCanceledException) { item.State = "Failed: " + x.Message; }
        }
        Info($"Added {done} of {todo.Count} scene(s) to the end of the timeline — generate voice-overs for the narration next.");
    });

    // ---------- Thumbnail designer -----------------------------------------

    /// <summary>Adds a caption clip over <paramref name="start"/> for <paramref name="duration"/>
    /// seconds on the Captions track (created if missing), replacing any caption it overlaps.</summary>
    private void AddCaption(double start, double duration, string text)
    {
        // The change runs as one named edit on the project.
        _editor.Edit("Add caption", p =>
        {
            // The track is found by both kind and the name "Captions"; a text track with another
            // name is not reused.
            var track = p.Tracks.FirstOrDefault(t => t.Kind == TrackKind.Text && t.Name == "Captions");
            if (track is null)
            {
                track = TimelineOps.AddTrack(p, TrackKind.Text);
                track.Name = "Captions";
            }
            // Any caption overlapping the new span is removed, but touching edges are kept: a new
            // 5–8 s caption removes a 7–9 s one and keeps an 8–10 s one.
            track.Clips.RemoveAll(c => c.Start < start + duration && c.End > start);
            // Sizes follow the project height: at 1080 px the font is 49 (1080/22 ≈ 49.09,
            // rounded) and Y is 388.8.
            track.Clips.Add(new Clip
            {
                Name = "Caption", Text = text, Start = start, Duration = duration,
                FontSize = Math.Round(p.Height / 22.0), Bold = true,
                Y = p.Height * 0.36, Background = "#B0000000",
            });
            track.SortClips();
        });
    }

    [RelayCommand]
    private Task GenerateThumbnail() => RunAsync("Designing thumbnail…", async ct =>
    {
        if (!RequireKey()) return;
        if (!HasImageModels) { Error("Your quatarel.cloud key has no image models."); return; }
        if (string.IsNullOrWhiteSpace(ThumbTitle) && string.IsNullOrWhiteSpace(ThumbPrompt))
        { Error("Give the thumbnail a title or describe it."); return; }

        // The guard above ensures at least one of the title and the description is present, and
        // each is added only when it is non-blank.
        string prompt = "A bold, high-contrast YouTube thumbnail, 16:9, eye-catching composition with a clear focal point. " +
            (string.IsNullOrWhiteSpace(ThumbTitle) ? "" : "Large, legible headline text reading \"" + ThumbTitle.Trim() + "\". ") +
            (string.IsNullOrWhiteSpace(ThumbPrompt) ? "" : ThumbPrompt.Trim());

        // When the timeline has content, the frame at the playhead is sent as a reference image.
        string[]? refs = _editor.Duration > 0
            ? new[] { await FrameDataUrlAsync(_editor.Playhead) }
            : null;
        var img = await Client.GenerateImageAsync(ImageModel, prompt, "16:9", null, refs, ct);

        string path = GeneratedPath("thumbnail", img.Extension, string.IsNullOrWhiteSpace(ThumbTitle) ? "Thumbnail" : "Thumbnail " + ThumbTitle);
        await File.WriteAllBytesAsync(path, img.Bytes, ct);
        // Each new take replaces the path SaveThumbnail copies from; files from earlier takes stay
        // in the media folder.
        _thumbnailPath = path;
        // The preview is decoded from the in-memory bytes, not from the written file.
        Thumbnail = new Bitmap(new MemoryStream(img.Bytes));
        Record("image", path, prompt, ImageModel, "thumbnail 16:9", img.CostUsd);
        Info("Thumbnail ready" + CostSuffix(img.CostUsd) + ". Save it, or generate again for another take.");
    });

    [RelayCommand]
    private async Task SaveThumbnail()
    {
        // Does nothing until a thumbnail has been generated.
        if (_thumbnailPath is null) return;
        // The generated file's extension sets both the default name and the dialog's file filter.
        string ext = Path.GetExtension(_thumbnailPath).TrimStart('.');
        string? path = await Dialogs.PickSaveFileAsync("Save thumbnail", _editor.Project.Name + " thumbnail." + ext,
            _editor.Services.Settings.LastExportDir, "Image", ext);
        // Copying overwrites an existing file at the chosen path.
        if (path is not null) { File.Copy(_thumbnailPath, path, true); Info("Saved " + Path.GetFileName(path)); }
    }

    public override void Dispose()
    {
        // In-flight creations are cancelled and the service event is unsubscribed before the base
        // class disposes.
        foreach (var c in Creations) c.Cancel();
        _editor.Services.QuataRelChanged -= RefreshAccount;
        base.Dispose();
    }
}
