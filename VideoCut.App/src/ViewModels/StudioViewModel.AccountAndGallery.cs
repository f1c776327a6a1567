using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.App.Services;
using VideoCut.Core.Ai;
using VideoCut.Core.Media;
using VideoCut.Core.Speech;

namespace VideoCut.App.ViewModels;
public partial class StudioViewModel : AiToolViewModel
{
    /// <summary>
    /// FilteredCreations is derived from Creations, so any change to the collection must raise its
    /// notification. The account check starts without being awaited, and only when a key exists.
    /// </summary>
    public StudioViewModel(EditorViewModel editor) { _editor = editor; Creations.CollectionChanged += (s,e)=>OnPropertyChanged(nameof(FilteredCreations)); LoadCreations(); LoadModels(); UpdateImageOptions(); HasKey = Client.HasKey; _editor.Services.QuataRelChanged += RefreshAccount; if (HasKey) RefreshAccount(); }
    [ObservableProperty] private int _sceneCountIndex = 3;
    [ObservableProperty] private bool _sceneCaptions = true;
    [ObservableProperty] private string _thumbTitle = "";
    [ObservableProperty] private string _thumbPrompt = "";
    [ObservableProperty] private Bitmap? _thumbnail;
    partial void OnModeIndexChanged(int value) { if (value == 2) RefreshSpeechVoices(); }
    partial void OnImageFromFrameChanged(bool value) => OnPropertyChanged(nameof(ImageCostText));
    partial void OnGalleryFilterIndexChanged(int value) => OnPropertyChanged(nameof(FilteredCreations));
    partial void OnChatModelIndexChanged(int value) => SaveModels();
    partial void OnImageModelIndexChanged(int value) { SaveModels(); UpdateImageOptions(); }
    /// <summary>
    /// The option lists are rebuilt for the new model before the seconds are clamped. For example,
    /// 10 s with a maximum of 5 becomes 5.
    /// </summary>
    partial void OnVideoModelIndexChanged(int value) { SaveModels(); UpdateResolutions(); UpdateVideoOptions(); if (VideoSeconds > MaxSeconds) VideoSeconds = MaxSeconds; }

    // ===================================================== services and models

    /// <summary>The account's client; a new key replaces it, so it is read fresh each time.</summary>
    private QuataRelClient Client => _editor.Services.QuataRel;

    /// <summary>How often a running video job is asked for its state.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Asks before money is spent; the agent's chat can put its own question in its place.</summary>
    public Func<string, string, Task<bool>> ConfirmSpend { get; set; } = (title, message) => Dialogs.ConfirmAsync(title, message, "Generate", false);

    /// <summary>The account's models, once <see cref="ApplyAvailableModels"/> has had them; null
    /// until then, so the pickers offer the shipped lists.</summary>
    private IReadOnlyCollection<ModelInfo>? _availableModels;

    public ObservableCollection<string> ChatModels { get; } = [];
    public ObservableCollection<string> ImageModels { get; } = [];
    public ObservableCollection<string> VideoModels { get; } = [];

    /// <summary>The picked model ids; an empty list falls back to the first shipped model.</summary>
    public string ChatModel => ChatModels.ElementAtOrDefault(ChatModelIndex) ?? QuataRelClient.ChatModels[0];
    public string ImageModel => ImageModels.ElementAtOrDefault(ImageModelIndex) ?? QuataRelClient.ImageModels[0];
    public string VideoModel => VideoModels.ElementAtOrDefault(VideoModelIndex) ?? QuataRelClient.VideoModels[0];

    /// <summary>The picked video model's limits: lengths, references, drafts, ratios.</summary>
    public VideoModelSpec VideoSpec => VideoModelSpec.For(VideoModel);

    public int MaxSeconds => VideoSpec.MaxSeconds;

    /// <summary>The agent may generate only what this key has models for.</summary>
    public bool CanGenerateVideo => Client.HasKey && HasVideoModels;
    public bool CanGenerateImages => Client.HasKey && HasImageModels;

    /// <summary>
    /// Fills a model picker with the account's models of <paramref name="kind"/> (the shipped list
    /// while the account is unknown) and selects the saved pick, else the first.
    /// </summary>
    private void Pick(ObservableCollection<string> list, string kind, string[] defaults, string? saved, Action<int> setIndex)
    {
        list.Clear();
        var ids = _availableModels is { } known ? known.Where(m => m.Kind == kind).Select(m => m.Id) : defaults;
        foreach (var id in ids) list.Add(id);
        var index = saved is null ? -1 : list.IndexOf(saved);
        setIndex(index >= 0 ? index : list.Count > 0 ? 0 : -1);
    }

    /// <summary>Selects the model picks kept in the settings.</summary>
    private void LoadModels()
    {
        var settings = _editor.Services.Settings;
        // Marks the index changes made by Pick as a restore rather than a user pick. The finally
        // clears it even if a Pick throws.
        _restoringModels = true;
        try
        {
            Pick(ChatModels, "chat", QuataRelClient.ChatModels, settings.ChatModel, i => ChatModelIndex = i);
            Pick(ImageModels, "image", QuataRelClient.ImageModels, settings.ImageModel, i => ImageModelIndex = i);
            Pick(VideoModels, "video", QuataRelClient.VideoModels, settings.VideoModel, i => VideoModelIndex = i);
        }
        finally { _restoringModels = false; }
        HasImageModels = ImageModels.Count > 0;
        HasVideoModels = VideoModels.Count > 0;
        UpdateResolutions();
        UpdateVideoOptions();
    }

    /// <summary>Keeps the user's model picks in the settings for the next session.</summary>
    private void SaveModels()
    {
        // Rebuilding a picker moves its index; that is not the user's choice.
        if (_restoringModels) return;
        var settings = _editor.Services.Settings;
        settings.ChatModel = ChatModel;
        settings.ImageModel = ImageModel;
        settings.VideoModel = VideoModel;
        _editor.Services.SaveSettings();
    }

    // ===================================================== account

    /// <summary>
    /// Runs at start (with a key) and whenever the key changes: the account's models and live
    /// prices fill the pickers and its balance the status line. Nobody awaits it, so errors become
    /// the status instead of being thrown.
    /// </summary>
    private void RefreshAccount() => _ = RefreshAccountAsync();

    private async Task RefreshAccountAsync()
    {
        HasKey = Client.HasKey;
        OnPropertyChanged(nameof(CanGenerateVideo));
        OnPropertyChanged(nameof(CanGenerateImages));
        if (!HasKey)
        {
            // Without a key the pickers go back to the shipped lists.
            _availableModels = null;
            AccountStatus = "";
            LoadModels();
            return;
        }

        try
        {
            AccountStatus = "Checking your account…";
            ApplyAvailableModels(await Client.ModelInfosAsync());
            await RefreshBalance();
        }
        catch (Exception e)
        {
            AccountStatus = e.Message;
        }
    }

    /// <summary>Stores the key; the services reconnect and raise QuataRelChanged, which refreshes the account.</summary>
    [RelayCommand]
    private void SaveKey()
    {
        if (string.IsNullOrWhiteSpace(ApiKeyInput)) { Error("Paste your quatarel.cloud key first."); return; }
        _editor.Services.SetQuataRelKey(ApiKeyInput);
        ApiKeyInput = "";
        // An earlier refusal no longer applies.
        Message = "";
    }

    /// <summary>
    /// Clearing the key also clears the balance shown.
    /// </summary>
    [RelayCommand] void RemoveKey() { _editor.Services.SetQuataRelKey(""); ApiKeyInput = ""; AccountStatus = ""; }

    /// <summary>
    /// The balance, and the key's daily cap when it has one.
    /// </summary>
    [RelayCommand]
    private async Task RefreshBalance()
    {
        if (!Client.HasKey) return;
        try
        {
            var balance = await Client.BalanceAsync();
            AccountStatus = "Balance $" + balance.BalanceUsd.ToString("0.00", CultureInfo.InvariantCulture)
                + (balance.DailyCapUsd is { } cap ? " · daily cap $" + cap.ToString("0.00", CultureInfo.InvariantCulture) : "");
        }
        catch (Exception e)
        {
            AccountStatus = e.Message;
        }
    }

    // ===================================================== video

    [ObservableProperty, NotifyPropertyChangedFor(nameof(VideoCostText))]
    private int _videoSeconds = 5;

    [ObservableProperty] private bool _videoAudio = true;
    [ObservableProperty] private string _videoPrompt = "";

    /// <summary>The resolutions the picked video model is priced at.</summary>
    public ObservableCollection<string> Resolutions { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Resolution), nameof(VideoCostText))]
    private int _resolutionIndex;

    /// <summary>The picked resolution; 720p while the list is being rebuilt.</summary>
    public string Resolution => Resolutions.ElementAtOrDefault(ResolutionIndex) ?? "720p";

    /// <summary>"Match project (16:9)" first, then the model's own ratios.</summary>
    public ObservableCollection<string> VideoRatios { get; } = [];

    /// <summary>Reference pictures, videos and sounds for the video, and input pictures for images.</summary>
    public ObservableCollection<RefItem> RefImages { get; } = [];
    public ObservableCollection<RefItem> RefVideos { get; } = [];
    public ObservableCollection<RefItem> RefAudios { get; } = [];
    public ObservableCollection<RefItem> InputImages { get; } = [];

    /// <summary>Keeps the picked resolution when the new model has it, else 720p, else its first.</summary>
    private void UpdateResolutions()
    {
        var keep = Resolution;
        Resolutions.Clear();
        foreach (var resolution in QuataRelClient.ResolutionsFor(VideoModel)) Resolutions.Add(resolution);
        var index = Resolutions.IndexOf(keep);
        ResolutionIndex = index >= 0 ? index : Math.Max(0, Resolutions.IndexOf("720p"));
        OnPropertyChanged(nameof(Resolution));
    }

    // ===================================================== images, speech, b-roll, scenes

    public ObservableCollection<string> ImageSizes { get; } = [];
    public ObservableCollection<string> ImageRatios { get; } = [];
    public ObservableCollection<string> ImageFormats { get; } = [];

    /// <summary>Image models' rules as the account lists them; unknown models get defaults.</summary>
    public Dictionary<string, ImageSpec> ImageSpecs { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<VoiceInfo> SpeechVoices { get; } = [];
    public ObservableCollection<BrollItem> Broll { get; } = [];
    public ObservableCollection<SceneItem> Scenes { get; } = [];

    // ===================================================== sound

    /// <summary>
    /// A sound effect. QuataRel has no sound model, so a short 480p video is made with sound from
    /// the prompt, and only its sound is kept.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task GenerateSound()
    {
        if (!RequireKey()) return;
        Message = "";
        if (string.IsNullOrWhiteSpace(SoundPrompt)) { Error("Describe the sound first."); return; }

        var model = SoundModel;
        var spec = VideoModelSpec.For(model);
        // A video can't be shorter than the model's minimum; the sound is cut to length afterwards.
        int seconds = Math.Clamp(SoundSeconds, spec.MinSeconds, spec.MaxSeconds);
        if (!await ConfirmCost("Sound effect", seconds, 1, "480p", model)) return;

        var prompt = SoundPrompt.Trim();
        var item = new CreationItem
        {
            Kind = "audio", Prompt = prompt, Model = model, Details = $"sound effect · {SoundSeconds}s",
            Settings = new CreationSettings { Prompt = prompt, Model = model, Seconds = SoundSeconds, Resolution = "480p" },
        };
        Creations.Insert(0, item);
        var ct = item.Start();
        var video = Path.Combine(Path.GetTempPath(), $"videocut-sound-{Guid.NewGuid():N}.mp4");
        try
        {
            var request = new VideoRequest
            {
                Model = model, Prompt = "Only the sound matters; keep the picture simple and still. The sound: " + prompt,
                Seconds = seconds, Resolution = "480p", Ratio = "16:9", Audio = true,
            };
            var task = await Client.GenerateVideoAsync(request, video, new Progress<string>(s => item.Status = s), PollInterval, ct);
            var path = GeneratedPath("sound", ".wav", "Sound " + prompt);
            await FFmpeg.RunAsync(FFmpeg.FFmpegPath,
                ["-v", "error", "-y", "-i", video, "-vn", "-t", FFmpeg.Inv(SoundSeconds), "-c:a", "pcm_s16le", path], ct);
            item.Path = path;
            item.Cost = task.CostUsd;
            item.Finish("done", "Ready");
            await FinishMediaAsync(item, _editor.Playhead, "Sound effects", false);
            Info((AddToTimeline ? "Sound added at the playhead" : "Sound added to the media bin") + CostSuffix(item.Cost) + ".");
        }
        catch (OperationCanceledException) { item.Finish("failed", "Cancelled"); }
        catch (Exception ex) { item.Finish("failed", ex.Message); Error(ex.Message); }
        finally { try { File.Delete(video); } catch { /* a temp file left behind is harmless */ } }
        SaveCreations();
    }

    // ===================================================== gallery

    /// <summary>Every generation of this project, newest first.</summary>
    public ObservableCollection<CreationItem> Creations { get; } = [];

    /// <summary>The gallery: all creations, or those of the kind the filter names.</summary>
    public IEnumerable<CreationItem> FilteredCreations => GalleryFilterIndex <= 0
        ? Creations
        : Creations.Where(c => c.Kind == GalleryFilters[Math.Min(GalleryFilterIndex, GalleryFilters.Length - 1)].ToLowerInvariant()).ToList();

    /// <summary>Finished generations also go on the timeline at once; otherwise only into the media bin.</summary>
    [ObservableProperty] private bool _addToTimeline = true;

    /// <summary>" ($0.123)" after a message, or nothing when the cost is unknown.</summary>
    private static string CostSuffix(double? cost) =>
        cost is { } c ? " ($" + c.ToString("0.000", CultureInfo.InvariantCulture) + ")" : "";

    /// <summary>
    /// A finished file gets its preview and lands in the media bin, and with AddToTimeline also on
    /// <paramref name="track"/> at <paramref name="at"/>.
    /// </summary>
    private async Task FinishMediaAsync(CreationItem item, double at, string track, bool muted)
    {
        await LoadThumbnailAsync(item);
        if (AddToTimeline)
            await _editor.AddGeneratedAsync(item.Path, at, track, null, muted);
        else
            await _editor.ImportFilesAsync([item.Path]);
    }

    /// <summary>
    /// The card's preview and length: the picture itself, or a video's middle frame. A file that
    /// can't be read keeps no preview and a length of 0.
    /// </summary>
    private static async Task LoadThumbnailAsync(CreationItem item)
    {
        try
        {
            if (item.IsImage)
            {
                await using var stream = File.OpenRead(item.Path);
                item.Thumbnail = Bitmap.DecodeToWidth(stream, 480);
                return;
            }

            var asset = await MediaProbe.ProbeAsync(item.Path);
            item.Duration = asset.Duration;
            if (item.IsVideo)
                item.Thumbnail = new Bitmap(new MemoryStream(await FrameDecoder.ThumbnailJpegAsync(item.Path, asset.Duration / 2, 480)));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Adds a finished generation made outside the gallery's own jobs (agent, B-roll, scenes,
    /// thumbnail) to the gallery.
    /// </summary>
    private void Record(string kind, string path, string prompt, string model, string details, double? cost = null)
    {
        var item = new CreationItem
        {
            Kind = kind, Prompt = prompt, Model = model, Details = details,
            Settings = new CreationSettings { Prompt = prompt, Model = model },
        };
        item.Path = path;
        item.Cost = cost;
        item.Finish("done", "Ready");
        Creations.Insert(0, item);
        _ = LoadThumbnailAsync(item);
        SaveCreations();
    }

    private static readonly JsonSerializerOptions CreationsJson = new() { WriteIndented = true };

    /// <summary>The gallery is kept beside the generated files, in the project's own folder.</summary>
    private string CreationsPath => Path.Combine(_editor.Store.GeneratedDir(_editor.Project.Id), "creations.json");

    /// <summary>Finished creations outlive the session; running and failed ones do not.</summary>
    private void SaveCreations()
    {
        var saved = Creations.Where(c => c.IsDone && c.HasFile).Select(c => new SavedCreation(
            c.Kind, c.Path, c.Prompt, c.Model, c.Details, c.Cost, c.Seed, c.TaskId, c.IsDraft, c.Duration, c.Created, c.Settings)).ToList();
        try
        {
            File.WriteAllText(CreationsPath, JsonSerializer.Serialize(saved, CreationsJson));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error("The list of creations couldn't be saved: " + e.Message);
        }
    }

    /// <summary>Restores the gallery; creations whose file is gone are left out.</summary>
    private void LoadCreations()
    {
        List<SavedCreation>? saved;
        try
        {
            if (!File.Exists(CreationsPath)) return;
            saved = JsonSerializer.Deserialize<List<SavedCreation>>(File.ReadAllText(CreationsPath), CreationsJson);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return;
        }

        foreach (var s in saved ?? [])
        {
            if (!File.Exists(s.Path)) continue;
            var item = new CreationItem
            {
                Kind = s.Kind, Prompt = s.Prompt, Model = s.Model, Details = s.Details, Created = s.Created,
                Settings = s.Settings, IsDraft = s.IsDraft,
            };
            item.Path = s.Path;
            item.Cost = s.Cost;
            item.Seed = s.Seed;
            item.TaskId = s.TaskId;
            item.Duration = s.Duration;
            item.Finish("done", "Ready");
            Creations.Add(item);
            _ = LoadThumbnailAsync(item);
        }
    }

    /// <summary>The card's main action: the creation goes on the timeline at the playhead.</summary>
    [RelayCommand]
    private Task AddCreationToTimeline(CreationItem item) => GuardAsync(async () =>
    {
        var track = item.IsVideo ? "AI video" : item.IsImage ? "AI images" : item.Settings is { Seconds: > 0 } ? "Sound effects" : "Voiceover";
        await _editor.AddGeneratedAsync(item.Path, _editor.Playhead, track, null, item.IsVideo && item.Settings is { Audio: false });
        Info("Added at the playhead.");
    });

    /// <summary>
    /// The creation's last frame (or the picture itself) becomes the first frame of a new video.
    /// </summary>
    [RelayCommand] private Task ContinueFrom(CreationItem item) => GuardAsync(async () => { FirstFrame = await LastFrameRefAsync(item.Path, item.Kind); ModeIndex = 0; VideoPrompt = item.Prompt; Info("Its last frame starts the next video. Describe what happens next, then generate."); });
    /// <summary>
    /// The picture, or a video's last frame, joins the references of the current form.
    /// </summary>
    [RelayCommand]
    private Task UseAsReference(CreationItem item) => GuardAsync(async () =>
    {
        var refs = IsImageMode ? InputImages : RefImages;
        var limit = IsImageMode ? CurrentImageSpec.MaxInputImages : VideoSpec.MaxRefImages;
        if (refs.Count >= limit) { Error($"This model takes up to {limit} picture(s)."); return; }
        refs.Add(await LastFrameRefAsync(item.Path, item.Kind));
        RefsChanged();
        Info("Added as a reference picture. Name it in the prompt with its tag.");
    });
    /// <summary>
    /// Puts the creation's prompt and options back in its form. Options the current model lacks
    /// keep their present value.
    /// </summary>
    [RelayCommand]
    private void ReuseSettings(CreationItem item)
    {
        var s = item.Settings ?? new CreationSettings { Prompt = item.Prompt, Model = item.Model };
        if (item.IsVideo)
        {
            ModeIndex = 0;
            if (VideoModels.IndexOf(s.Model) is var model and >= 0) VideoModelIndex = model;
            VideoPrompt = s.Prompt;
            if (s.Seconds > 0) VideoSeconds = Math.Min(s.Seconds, MaxSeconds);
            VideoAutoLength = s.AutoLength;
            if (Resolutions.IndexOf(s.Resolution) is var resolution and >= 0) ResolutionIndex = resolution;
            VideoRatioIndex = Math.Max(0, VideoRatios.IndexOf(s.Ratio));
            VideoAudio = s.Audio;
            VideoCameraFixed = s.CameraFixed;
            VideoHighBitrate = s.HighBitrate;
            VideoSeedText = s.Seed?.ToString(CultureInfo.InvariantCulture) ?? "";
        }
        else if (item.IsImage)
        {
            ModeIndex = 1;
            if (ImageModels.IndexOf(s.Model) is var model and >= 0) ImageModelIndex = model;
            ImagePrompt = s.Prompt;
            if (ImageSizes.IndexOf(s.ImageSize) is var size and >= 0) ImageSizeIndex = size;
            ImageRatioIndex = Math.Max(0, ImageRatios.IndexOf(s.Ratio));
            if (ImageFormats.IndexOf(s.ImageFormat) is var format and >= 0) ImageFormatIndex = format;
            ImageCount = Math.Clamp(s.Count, 1, MaxImageCount);
        }
        else
        {
            ModeIndex = 2;
            // Sounds remember their length; speech has no settings beyond its text.
            if (s.Seconds > 0) { SoundPrompt = s.Prompt; SoundSeconds = s.Seconds; }
            else SpeechText = s.Prompt;
        }
        Info("The prompt and settings are back in the form.");
    }
    /// <summary>
    /// Stops the creation's own request; its job marks the card cancelled.
    /// </summary>
    [RelayCommand] private void CancelCreation(CreationItem item) => item.Cancel();
    /// <summary>
    /// Takes the card off the list (a running job is cancelled first). The file stays on disk and in the media bin.
    /// </summary>
    [RelayCommand] private void RemoveCreation(CreationItem item) { item.Cancel(); Creations.Remove(item); SaveCreations(); }
    [RelayCommand] private void OpenCreation(CreationItem item) { if (item.HasFile) Dialogs.OpenUrl(new Uri(item.Path).AbsoluteUri); }
    [RelayCommand] private void RevealCreation(CreationItem item) { if (item.HasFile) Dialogs.RevealInFileManager(item.Path); }
    [RelayCommand] private void ClearFinished()
    {
        // ToList takes a snapshot, because RemoveCreation changes Creations during the loop.
        foreach (var item in Creations.Where(x => !x.IsRunning).ToList())
            RemoveCreation(item);
    }
}
