using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using VideoCut.App.Services;
using VideoCut.Core.Services;

namespace VideoCut.App.ViewModels;
public partial class StudioViewModel : AiToolViewModel
{
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(45) };

    /// <summary>
    /// ModeDisplays is derived from Modes, so any change to the collection must raise its
    /// notification. The balance fetch starts without being awaited, and only when a key exists.
    /// </summary>
    public StudioViewModel(MainWindowViewModel main) { Main = main; Modes.CollectionChanged += (s,e)=>OnPropertyChanged(nameof(ModeDisplays)); LoadCreations(); LoadModels(); LoadVideoClips(); UpdateImageOptions(); if (App.HasApiKey) _ = RefreshBalance(); }
    [ObservableProperty] private int _sceneCountIndex = 3;
    [ObservableProperty] private bool _hasScenes;
    [ObservableProperty] private bool _sceneCaptions = true;
    [ObservableProperty] private bool _sceneVoiceover = true;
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

    [RelayCommand] void OpenStudio(string mode) { var i = Main.FindToolIndex(mode); if (i >= 0) Main.OpenToolIndex(i); }

    [RelayCommand] private async Task FirstFrameFromPlayhead() { var b = await Main.GrabPlayheadFrameAsync(0); if (b != null) RefImages.Add(new RefItem { Label = "cuadro inicial" }); }
    [RelayCommand] private async Task LastFrameFromPlayhead() { var b = await Main.GrabPlayheadFrameAsync(1); if (b != null) RefImages.Add(new RefItem { Label = "cuadro final" }); }
    [RelayCommand] private async Task FirstFrameFromClipEnd() { var b = await Main.GrabPlayheadFrameAsync(0, last: true, applyAllGrades: false); if (b != null) RefImages.Add(new RefItem { Label = "última imagen del clip" }); }
    [RelayCommand] private async Task FirstFrameFromFile() { var file = await App.TopLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Imagen de referencia", AllowMultiple = false }); if (file.Count == 1) { var b = await Main.GrabFileFrameAsync(file[0].Path.LocalPath, false); if (b != null) RefImages.Add(new RefItem { Label = file[0].Name }); } }
    [RelayCommand] private async Task LastFrameFromFile() { var file = await App.TopLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Imagen de referencia", AllowMultiple = false }); if (file.Count == 1) { var b = await Main.GrabFileFrameAsync(file[0].Path.LocalPath, true); if (b != null) RefImages.Add(new RefItem { Label = file[0].Name }); } }
    [RelayCommand] void ClearFrames() => RefImages.Clear();
    [RelayCommand] void ClearLastFrame() => LastImage = null;
    [RelayCommand] private async Task AddRefImageFiles() { var files = await App.TopLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Imágenes de referencia", AllowMultiple = true }); foreach (var f in files) { var b = await Studio.LoadLimitedImage(f.Path.LocalPath); if (b != null) { await Studio.SaveImage(b); RefImages.Add(new RefItem { Label = f.Name }); } } }
    [RelayCommand] private async Task AddRefImageFromPlayhead() { var b = await Main.GrabPlayheadFrameAsync(); if (b != null) RefImages.Add(new RefItem { Label = "cuadro" }); }
    [RelayCommand] void AddRefUrl() { if (string.IsNullOrWhiteSpace(RefUrl)) return; RefImages.Add(new RefItem { Url = RefUrl }); RefUrl = ""; }
    [RelayCommand] void RemoveRef(RefItem? i) { if (i != null) RefImages.Remove(i); }
    [RelayCommand] void InsertTag(RefItem? i) { if (i != null) VideoPrompt = string.IsNullOrWhiteSpace(VideoPrompt) ? "[@" + i.Tag + "] " : VideoPrompt + " [@" + i.Tag + "]"; }
    [RelayCommand] void UseVideoTemplate() { var t = Studio.Templates.FirstOrDefault(x => x.Name == CurrentVideoModel)?.Prompt ?? ""; if (!string.IsNullOrWhiteSpace(t)) VideoPrompt = string.IsNullOrWhiteSpace(VideoPrompt) ? t : VideoPrompt + ", " + t; }

    /// <summary>
    /// Concurrent runs are allowed so several creations, each with its own card, can be pending at
    /// once.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)] private async Task GenerateVideo() => await StartVideoCreationAsync(false);
    [RelayCommand(AllowConcurrentExecutions = true)] private async Task ExtendClip() => await StartVideoCreationAsync(true);

    async Task StartVideoCreationAsync(bool extendClip, Guid? retryId = null)
    {
        if (!App.HasApiKey) { VideoStatus = "Guarda tu API Key de EvoLink primero."; return; }
        // File names containing ".png" are stills and cannot be extended.
        if (extendClip && (Main.SelectedClip is not ClipViewModel clip || clip.FileName.Contains(".png"))) { VideoStatus = "Selecciona un vídeo en la Línea."; return; }
        // A retry reuses the existing card. First throws when no card with that id remains in
        // Creations.
        var creation = retryId == null ? StartCreation("video", "Vídeo IA…") : Creations.First(x => x.Id == retryId);
        var (ok, price, balanceAfter, status, message) = await Studio.EstimateVideoSpendAsync(CurrentVideoModel, extendClip ? ExtendSeconds : VideoSeconds);
        if (!ok) { RemoveFailedCreation(creation, "No se pudo comprobar el saldo: " + message); return; }
        // The check itself can succeed while reporting an insufficient balance. In that case the
        // card is dropped and the top-up site opens.
        if (message is "token_balance_insufficient" or "insufficient_balance") { RemoveFailedCreation(creation, "Saldo insuficiente. Recarga tu cuenta."); OpenSite(); return; }
        // A price of 0 or less means no estimate; -1 is the "unknown" marker. BalanceAfterEvo then
        // keeps its previous value.
        if (price <= 0) EstimatedCostEvo = -1;
        else { EstimatedCostEvo = price; BalanceAfterEvo = balanceAfter; }
        ProgressCreationQueueCost(creation);
        // Every exit past this point, including the RemoveFailedCreation returns and exceptions,
        // reaches CompleteCreationProcessing. The early returns above this point do not.
        try
        {
            VideoStatus = extendClip ? "Extendiendo con IA…" : "Creando vídeo con IA…";
            JsonArray? images = null;
            if (!extendClip)
            {
                images = new JsonArray();
                // The 25 MB cap covers all references together and aborts the whole creation. For
                // example, 10 + 10 + 6 MB fails on the third image. References that resolve to no
                // URL are skipped without counting.
                var totalMB = 0.0;
                foreach (var f in RefImages)
                    if (await Studio.ImageUrlOrBase64(f.Path, f.Url) is ({ } u, _, var mb))
                    {
                        if (totalMB + mb > 25) { RemoveFailedCreation(creation, "Límite de 25 MB en imágenes."); return; }
                        totalMB += mb; images.Add(u);
                    }
                VideoStatus = "Preparando " + (RefImages.Count == 0 ? "vídeo…" : RefImages.Count + " referencia(s)…");
            }
            var task = extendClip
                ? Studio.CreateExtendedVideoTaskAsync(CurrentVideoModel, VideoPrompt, ExtendSeconds, ExtendPosition == 0, ExtendResolution, AudioIndex == 0, (Main.SelectedClip as ClipViewModel)?.Path, Main.CurrentProject.Folder)
                : Studio.CreateVideoTaskAsync(CurrentVideoModel, VideoPrompt, VideoSeconds, images, VideoAspect, VideoResolution, AudioIndex == 0);
            var ids = await task;
            if (ids.id == null) { RemoveFailedCreation(creation, Humanize.Error(VideoStatus = ids.message)); return; }
            lastPredictionId = ids.id;
            JsonNode? data = null;
            // Polls up to 100 × 10 s ≈ 16.7 minutes. The first query happens only after the first
            // 10 s wait.
            for (var i = 0; i < 100; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                var previousProgress = creation.Progress;
                (var d, var p, var done, var error) = await Http.GetEvoLinkTaskDetailedAsync(ids.id, App.ApiKey);
                VideoStatus = done ? "Descargando vídeo…" : $"Procesando EvoLink… {p}%";
                // The floor of 10 keeps the bar from falling back to 0 while the task is queued.
                // Completion jumps to 95, leaving the last 5 for download and adjustment.
                // ProgressCreationCost receives the old and the new value to charge the
                // difference.
                creation.Progress = done ? 95 : Math.Max(10, p);
                ProgressCreationCost(creation, previousProgress, creation.Progress);
                UpdateCreationTiming(creation, done ? TimingStage.Downloading : TimingStage.Processing);
                if (done) { data = d; break; }
                // Completion is checked before errors, so a response that is both done and
                // erroneous counts as done.
                if (error() is { } err) { RemoveFailedCreation(creation, Humanize.Error(VideoStatus = "EvoLink: " + RemoveEvoLinkTaskTracking(err)), ids.id); return; }
            }
            // On timeout the card is kept so the result can be picked up later. The finally block
            // still runs.
            if (data == null) { VideoStatus = "El vídeo sigue en cola. Vuelve a Pro Video en unos minutos, arriba ya están tus sugerencias."; }
            else
            {
                var url = Studio.ResultUrl(data);
                if (url == null) { RemoveFailedCreation(creation, Humanize.Error(VideoStatus = "EvoLink no devolvió vídeo.")); return; }
                // The name carries only the time of day down to the second.
                var unadjusted = Path.Combine(Main.CurrentProject.Folder, "ia_videos", "videocut_" + DateTime.Now.ToString("HHmmss") + ".mp4");
                await Http.DownloadFileAsync(url, unadjusted);
                VideoStatus = "Ajustando vídeo…";
                var file = await ResilientCreationProcessor.NormalizeDownloadedVideoAsync(Main.CurrentProject.Folder, unadjusted, creation.CreationKind);
                Main.TimelineDurations = Studio.GetDurations(Main.CurrentProject.TimelinePath);
                var sec = Studio.GetVideoDurationSec(file);
                // Spend is computed from the duration of the adjusted file, not from the requested
                // seconds.
                var credits = Studio.GetLastSpend(ids.id, CurrentVideoModel, sec);
                VideoStatus = Money.FormatCredits(credits);
                CompleteCreationWithPreview(creation, file, "Listo · " + Money.FormatCredits(credits) + " · usa el botón de abajo", 1);
                var nextVideoStatus = Money.FormatCredits(credits);
                // "is var" always matches, so this reduces to a null check. The background warning
                // is appended after a full-width semicolon.
                if (ResilientCreationProcessor.BackgroundPipelineFailure(creation) is var warning && warning != null)
                    nextVideoStatus += "；" + warning;
                RefreshBalance();
                AddRecent(file, sec);
                // This is set again after the preview and recent-list updates, so the final text
                // includes any pipeline warning.
                VideoStatus = nextVideoStatus;
            }
        }
        finally { CompleteCreationProcessing(creation); }
    }

    [RelayCommand(AllowConcurrentExecutions = true)] private async Task MakeFinal(CreationItem? item)
    {
        if (item == null || item.Kind != "video") return;
        if (Main.IsPlaying) await Main.TogglePlayAsync();
        // Extension kinds are redone from the clip currently selected in the timeline, not from
        // data stored on the card.
        var extend = item.CreationKind is "extensión" or "continuar";
        if (extend)
        {
            Main.OpenToolWorkspace(ToolWorkspaceNames.LineProEdit);
            if (Main.SelectedClip is not ClipViewModel clip || clip.FileName.Contains(".png")) { Notify("Selecciona un vídeo en la Línea."); return; }
            await StartVideoCreationAsync(true);
            return;
        }
        Main.OpenToolWorkspace(ToolWorkspaceNames.LineProEdit);
        var creation = StartCreation("video", "Vídeo IA…");
        VideoPrompt = item.Prompt;
        VideoSeconds = item.Duration;
        // An aspect or resolution no longer in the option list falls back to index 0.
        VideoAspect = App.AspectOptions.IndexOf(item.Aspect) is var aspect && aspect >= 0 ? aspect : 0;
        VideoResolution = App.ResolutionOptions.IndexOf(item.Resolution) is var resolution && resolution >= 0 ? resolution : 0;
        VideoUseAudio = item.UseAudio;
        VideoStatus = "Ajustado a esta creación.";
        // Spend is estimated for CurrentVideoModel, while the task below is created with
        // item.Model.
        var (ok, price, balanceAfter, _, message) = await Studio.EstimateVideoSpendAsync(CurrentVideoModel, VideoSeconds);
        if (!ok) { RemoveFailedCreation(creation, "No se pudo comprobar el saldo: " + message); return; }
        if (message is "token_balance_insufficient" or "insufficient_balance") { RemoveFailedCreation(creation, "Saldo insuficiente. Recarga tu cuenta."); OpenSite(); return; }
        if (price <= 0) EstimatedCostEvo = -1;
        else { EstimatedCostEvo = price; BalanceAfterEvo = balanceAfter; }
        ProgressCreationQueueCost(creation);
        try
        {
            JsonArray? images = null;
            var totalMB = 0.0;
            foreach (var f in item.References)
                if (await Studio.ImageUrlOrBase64(f.Path, f.Url) is ({ } u, _, var mb))
                {
                    if (totalMB + mb > 25) { RemoveFailedCreation(creation, "Límite de 25 MB en imágenes de referencia."); return; }
                    totalMB += mb;
                    // The array is created only on the first usable reference, so a creation
                    // without references sends null rather than an empty array.
                    images ??= new JsonArray();
                    images.Add(u);
                }
            var ids = await Studio.CreateVideoTaskAsync(item.Model, VideoPrompt, VideoSeconds, images, VideoAspect, VideoResolution, VideoUseAudio);
            if (ids.id == null) { RemoveFailedCreation(creation, Humanize.Error(VideoStatus = ids.message)); return; }
            lastPredictionId = ids.id;
            JsonNode? data = null;
            for (var i = 0; i < 100; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                var previousProgress = creation.Progress;
                (var d, var p, var done, var error) = await Http.GetEvoLinkTaskDetailedAsync(ids.id, App.ApiKey);
                VideoStatus = done ? "Descargando vídeo…" : $"Procesando EvoLink… {p}%";
                creation.Progress = done ? 95 : Math.Max(10, p);
                ProgressCreationCost(creation, previousProgress, creation.Progress);
                UpdateCreationTiming(creation, done ? TimingStage.Downloading : TimingStage.Processing);
                if (done) { data = d; break; }
                if (error() is { } err) { RemoveFailedCreation(creation, Humanize.Error(VideoStatus = "EvoLink: " + RemoveEvoLinkTaskTracking(err)), ids.id); return; }
            }
            if (data == null) { VideoStatus = "El vídeo sigue en cola. Vuelve a Pro Video en unos minutos, arriba ya están tus sugerencias."; return; }
            var url = Studio.ResultUrl(data);
            if (url == null) { RemoveFailedCreation(creation, "EvoLink no devolvió vídeo."); return; }
            var unadjusted = Path.Combine(Main.CurrentProject.Folder, "ia_videos", "videocut_" + DateTime.Now.ToString("HHmmss") + ".mp4");
            await Http.DownloadFileAsync(url, unadjusted);
            VideoStatus = "Ajustando vídeo…";
            var path = await ResilientCreationProcessor.NormalizeDownloadedVideoAsync(Main.CurrentProject.Folder, unadjusted, creation.CreationKind);
            Main.TimelineDurations = Studio.GetDurations(Main.CurrentProject.TimelinePath);
            var sec = Studio.GetVideoDurationSec(path);
            var credits = Studio.GetLastSpend(ids.id, item.Model, sec);
            VideoStatus = Money.FormatCredits(credits);
            CompleteCreationWithPreview(creation, path, "Listo · " + Money.FormatCredits(credits) + " · usa el botón de abajo", 1);
            var nextVideoStatus = Money.FormatCredits(credits);
            if (ResilientCreationProcessor.BackgroundPipelineFailure(creation) is var warning && warning != null)
                nextVideoStatus += "；" + warning;
            RefreshBalance();
            AddRecent(path, sec);
            VideoStatus = nextVideoStatus;
        }
        finally { CompleteCreationProcessing(creation); }
    }

    [RelayCommand(AllowConcurrentExecutions = true)] private async Task GenerateImage()
    {
        if (!App.HasApiKey) { ImageStatus = "Guarda tu API Key de EvoLink primero."; return; }
        var model = Studio.ImageModels[ImageModelIndex];
        // The estimate always uses the 1K, 1:1 price, whatever size and ratio were chosen.
        var price = FiniteOrZero(model.GetPrice("1K", "1:1"));
        var (_, balance, _, message) = await Studio.EvoLinkBalanceAsync();
        if (message is "token_balance_insufficient" or "insufficient_balance") { ImageStatus = "Saldo insuficiente. Recarga tu cuenta."; OpenSite(); return; }
        // Rounded to 2 decimals. For example, a balance of 10 and a price of 0.333 show 9.67. The
        // value is -1 when the balance is unknown.
        if (price <= 0) EstimatedCostEvo = -1; else { EstimatedCostEvo = price; BalanceAfterEvo = balance is { } b ? Math.Round(b - price, 2) : -1; }
        ImageStatus = "Creando imagen con IA…";
        var ids = await Studio.CreateImageTaskAsync(model, ImagePrompt, ImageRatio, ImageSize, await RefImageUrlsAsync(model));
        if (ids.id == null) { ImageStatus = Humanize.Error(ids.message); return; }
        lastPredictionId = ids.id;
        JsonNode? data = null;
        // Images poll up to 20 × 3 s = 60 s. The gallery card is added only after a successful
        // download.
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            (var d, var p, var done, var error) = await Http.GetEvoLinkTaskDetailedAsync(ids.id, App.ApiKey);
            ImageStatus = "Procesando EvoLink… " + p + "%";
            if (done) { data = d; break; }
            if (error() is { } err) { ImageStatus = Humanize.Error("EvoLink: " + RemoveEvoLinkTaskTracking(err)); return; }
        }
        if (data == null) { ImageStatus = "La imagen sigue en cola. Vuelve a Imagen en unos minutos."; return; }
        var newUrl = Studio.ResultUrl(data);
        if (newUrl == null) { ImageStatus = "EvoLink no devolvió imagen."; return; }
        ImageStatus = "Descargando imagen…";
        var path = await Http.DownloadFileAsync(newUrl, Path.Combine(Main.CurrentProject.Folder, "ia_videos", "imagen_" + DateTime.Now.ToString("HHmmss") + ".png"));
        // Width and height only decide whether the clamp runs. The output size comes from the 1920
        // rule in ClampImage.
        var exactSize = ImageSize == "exacto" && ImageWidth is > 0 && ImageHeight is > 0;
        if (exactSize) path = ClampImage(path);
        var credits = Studio.GetLastSpend(ids.id, model.Name, 0);
        ImageStatus = Money.FormatCredits(credits);
        Notify("Imagen lista: " + Path.GetFileName(path) + "\nUsa la tarjeta para añadirla o reutilizarla.");
        RefreshBalance();
        AddCreation(new CreationItem { Id = Guid.NewGuid(), Kind = "image", Model = model.Name, Prompt = ImagePrompt, SpentText = Money.FormatCredits(credits), DetailText = exactSize ? "Exacto: " + ImageWidth + "×" + ImageHeight : ImageRatio + ", " + ImageSize, PreviewPath = path, ReferenceImagePath = path, IsFinal = true, References = CloneRefs() });
    }

    /// <summary>
    /// This is a cover fit. Scaling by the larger ratio makes the bitmap fill w×h, centred, with
    /// the overflow cropped. For example, 1000×500 into 500×500 gives scale max(0.5, 1) = 1, drawn
    /// from x = -250 to 750, so 250 px is lost on each side. This method disposes bmp, so the
    /// caller must not use it afterwards. It names the file down to milliseconds.
    /// </summary>
    void ClampImage(SKBitmap bmp, int w, int h)
    {
        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        var scale = Math.Max(w / (double)bmp.Width, h / (double)bmp.Height);
        var sw = (float)(bmp.Width * scale); var sh = (float)(bmp.Height * scale);
        surface.Canvas.DrawBitmap(bmp, new SKRect((w - sw) / 2, (h - sh) / 2, (w + sw) / 2, (h + sh) / 2));
        using var img = surface.Snapshot(); using var data = img.Encode(SKEncodedImageFormat.Png, 95);
        using var stream = File.Create(Path.Combine(Main.CurrentProject.Folder, "ia_videos", "imagen_" + DateTime.Now.ToString("HHmmssfff") + ".png"));
        data.SaveTo(stream); bmp.Dispose();
    }

    /// <summary>
    /// The longer side always ends up at 1920 px, so small images are scaled up too. For example,
    /// 1000×500 gets scale min(1.92, 3.84) = 1.92 and becomes 1920×960, while 4000×3000 gets 0.48
    /// and becomes 1920×1440. An image that fails to decode, or already measures 1920 on its longer
    /// side, is returned untouched. Otherwise the PNG is written to a ".clamped" sibling, the
    /// original is deleted and the sibling is moved into its place, so the caller keeps the same
    /// path.
    /// </summary>
    static string ClampImage(string path) { using var bmp = SKBitmap.Decode(path); if (bmp == null) return path; var scale = Math.Min(1920.0 / bmp.Width, 1920.0 / bmp.Height); var w = (int)Math.Round(bmp.Width * scale); var h = (int)Math.Round(bmp.Height * scale); if (w == bmp.Width && h == bmp.Height) return path; using var resized = bmp.Resize(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul), new SKSamplingOptions(SKCubicResampler.Mitchell)); using var image = SKImage.FromBitmap(resized); using var data = image.Encode(SKEncodedImageFormat.Png, 95); var templ = path + ".clamped"; using (var stream = File.Create(templ)) data.SaveTo(stream); File.Delete(path); File.Move(templ, path); return path; }
    /// <summary>
    /// Language matching is by prefix, so "es" keeps "es-ES" and "es-MX". The chosen voice is kept
    /// if it is still listed; otherwise the first voice is used, or "" when none match.
    /// </summary>
    [RelayCommand] void RefreshSpeechVoices() { var list = Speech.LoadVoices().Where(v => v.LanguageCode.StartsWith(SpeechLanguageCode)).ToList(); if (list.All(v => v.VoiceId != SpeechVoiceId)) SpeechVoiceId = list.FirstOrDefault()?.VoiceId ?? ""; SpeechVoices.Clear(); foreach (var v in list) SpeechVoices.Add($"{v.Name} · {v.Gender} · {v.Tone}"); }

    [RelayCommand(AllowConcurrentExecutions = true)] private async Task GenerateSpeech()
    {
        var model = Speech.Model(CurrentSpeechModel);
        var credits = (await Speech.EstimateCreditsAsync()).Credits;
        var balance = (await Studio.EvoLinkBalanceAsync()).Balance;
        var price = FiniteOrZero(model.Price(Speech.Characters(SpeechText)));
        EstimatedCostEvo = price; BalanceAfterEvo = balance is { } b ? Math.Round(b - price, 2) : -1;
        SpeechStatus = "Creando audio de Google AI…";
        var creation = StartCreation("speech", CurrentSpeechModel);
        var result = await Speech.GenerateAsync(Main.CurrentProject.Folder, CurrentSpeechModel, SpeechVoiceId, SpeechText);
        // On failure the callback sets the status and the card is handled by
        // CompleteFailedCreation. On success the path is expected to be set.
        if (CompleteFailedCreation(creation, result, () => SpeechStatus = result.Status)) return;
        var finalCredits = (await Speech.EstimateCreditsAsync()).Credits;
        SpeechStatus = Money.FormatCredits(finalCredits);
        CompleteCreationWithPreview(creation, result.Path!, "Listo · " + Money.FormatCredits(finalCredits) + " · usa el botón de abajo", 1);
    }

    partial void OnSpeechModelIndexChanged(int value) { SaveModels(); RefreshSpeechVoices(); }
    partial void OnSpeechVoiceIdChanged(string value) => SaveModels();
    partial void OnSpeechTextChanged(string value) => SaveModels();

    [RelayCommand(AllowConcurrentExecutions = true)] private async Task GenerateSound()
    {
        var price = FiniteOrZero(await ElevenLabs.EstimateCreditsAsync(ElevenLabs.Models[SoundModelIndex], SoundText));
        var balance = (await Studio.EvoLinkBalanceAsync()).Balance;
        EstimatedCostEvo = price; BalanceAfterEvo = balance is { } b ? Math.Round(b - price, 2) : -1;
        // A zero estimate only changes the message; generation still runs.
        SoundStatus = price == 0 ? "Demasiado corto. Escribe más texto." : "Creando voz en off…";
        var creation = StartCreation("sound", CurrentElevenModel);
        var result = await ElevenLabs.GenerateAsync(Main.CurrentProject.Folder, CurrentElevenModel, SoundText);
        if (CompleteFailedCreation(creation, result, () => SoundStatus = result.Status)) return;
        SoundStatus = Money.FormatCredits(result.Credits);
        CompleteCreationWithPreview(creation, result.Path!, "Listo · " + Money.FormatCredits(result.Credits) + " · usa el botón de abajo", 1);
    }

    /// <summary>
    /// Newest first.
    /// </summary>
    [RelayCommand] private async Task AddCreation(CreationItem item) => Creations.Insert(0, item);
    /// <summary>
    /// Both "thumbnail" and "thumb" clear the thumbnail status; other kinds are left alone.
    /// </summary>
    private void ClearFailedCreationStatus(CreationItem item)
    {
        if (item.Kind == "video") VideoStatus = "";
        else if (item.Kind == "image") ImageStatus = "";
        else if (item.Kind == "speech") SpeechStatus = "";
        else if (item.Kind == "sound") SoundStatus = "";
        else if (item.Kind is "thumbnail" or "thumb") ThumbStatus = "";
    }
    /// <summary>
    /// The label is the first 22 characters of the prompt. References are copied into new items
    /// rather than shared with the card.
    /// </summary>
    [RelayCommand] async Task UseAsFirstFrame(CreationItem? item) { if (item?.PreviewPath == null) return; RefImages.Add(new RefItem { Label = item.Prompt.Length < 22 ? item.Prompt : item.Prompt[..22], Path = item.PreviewPath }); foreach (var r in item.References) RefImages.Add(new RefItem { Label = r.Label, Path = r.Path, Url = r.Url }); Main.Projects.OpenToolWorkspace(Path.GetFileName(Main.CurrentProject.Folder), ToolWorkspaceNames.LineProEdit); VideoPrompt = item.Prompt; VideoSeconds = item.Duration; VideoStatus = "Listo para hacer un clip nuevo usando esta imagen de referencia."; }
    /// <summary>
    /// Cover cards are tagged "refimg:" and all others "refvideo:".
    /// </summary>
    [RelayCommand] async Task UseAsReference(CreationItem? item) { if (item?.PreviewPath != null) RefImages.Add(new RefItem { Label = (item.CreationKind == "cover" ? "refimg:" : "refvideo:") + item.ReferenceRecipe, Path = item.PreviewPath }); }
    /// <summary>
    /// Replaces the reference list instead of adding to it. Unknown aspect or resolution falls back
    /// to 0.
    /// </summary>
    [RelayCommand] void ReuseSettings(CreationItem? item) { if (item == null) return; VideoPrompt = item.Prompt; VideoSeconds = item.Duration; VideoAspect = App.AspectOptions.IndexOf(item.Aspect); if (VideoAspect < 0) VideoAspect = 0; VideoResolution = App.ResolutionOptions.IndexOf(item.Resolution); if (VideoResolution < 0) VideoResolution = 0; VideoUseAudio = item.UseAudio; RefImages.Clear(); foreach (var r in item.References) RefImages.Add(new RefItem { Label = r.Label, Path = r.Path, Url = r.Url }); ToolTabIndex = 0; }
    /// <summary>
    /// The card leaves the gallery at once. The remote cancel runs without being awaited.
    /// </summary>
    [RelayCommand] private void CancelCreation(CreationItem? item)
    {
        if (item == null) return;
        item.State = "Cancelando…";
        item.TimingText = "Mientras EvoLink llega a cancelada se descartará de inmediato.";
        ClearFailedCreationStatus(item);
        item.CancelRequested = true;
        item.IsRunning = false;
        item.IsRetryable = false;
        item.CanRemove = true;
        item.CanApply = false;
        _ = CancelEvoLinkTaskDuringDiscardAsync(item);
        Creations.Remove(item);
    }
    [RelayCommand] private void RemoveCreation(CreationItem? item) => RetryOrRemoveFailedCreation(item, removeWhenNotRetryable: true);
    [RelayCommand] private void OpenCreation(CreationItem? item) => DebugLog.Write("AppCommand.Started", "action=OpenCreationCommand;kind=" + (item?.Kind ?? "null") + ";path=" + (item?.PreviewPath ?? "null"));
    [RelayCommand] private void RevealCreation(CreationItem? item) { if (item?.PreviewPath != null) Studio.RevealInFinder(item.PreviewPath); }
    [RelayCommand] private void ClearFinished()
    {
        // ToList takes a snapshot, because RemoveCreation changes Creations during the loop.
        foreach (var item in Creations.Where(x => !x.IsRunning && IsOutputCreationKind(x.Kind)).ToList())
            RemoveCreation(item);
    }

    [RelayCommand] async Task SaveKey() { Studio.SaveApiKey(ApiKeyInput); ApiKeyInput = ""; OnPropertyChanged(nameof(ApiKeyStatus)); await RefreshBalance(); }
    /// <summary>
    /// Clearing the key also zeroes both cost labels and hands them to the main window.
    /// </summary>
    [RelayCommand] void RemoveKey() { Studio.SaveApiKey(""); ApiKeyInput = ""; BalanceText = ""; OnPropertyChanged(nameof(ApiKeyStatus)); Main.FixedOutput = (TodayCostText = ("Coste hoy: " + Money.Format(0)), TotalCostText = ("Coste total: " + Money.Format(0))); }
    /// <summary>
    /// A null balance shows a prompt to check it instead of a number.
    /// </summary>
    [RelayCommand] private async Task RefreshBalance() { if (!App.HasApiKey) return; var (_, balance, _, _) = await Studio.EvoLinkBalanceAsync(); BalanceText = balance is { } b ? Money.FormatCredits(b) : "consulta el saldo"; OnPropertyChanged(nameof(ApiKeyStatus)); CostText = Main.CheckProjectCost(); }
    [RelayCommand] void OpenSite() => App.OpenUrl("https://evolink.ai/es");

    [RelayCommand] private async Task SuggestBroll()
    {
        if (!App.HasApiKey) { AiStatus = StudioService.OpenRouterApiKey == null ? "Falta Clau OpenRouter." : "Guarda tu API Key de EvoLink primero."; return; }
        if (Main.CurrentProject.Folder == "") { AiStatus = "Abre una carpeta primero."; return; }
        AiStatus = "Cargando sugerencias y saldo…";
        var (_, balance, _, _) = await Studio.EvoLinkBalanceAsync();
        // Below 1.5 credits, or with an unknown balance, this switches to free models.
        // ApplyBrollModels(false) also sets VideoModelIndex to -1. Otherwise 1.5 is shown as the
        // cost; for example, a balance of 4.2 leaves 2.7.
        if (balance is null or < 1.5) { AiStatus = Money.FormatCredits(balance ?? 0) + " · modelos gratis"; ApplyBrollModels(false); }
        else { EstimatedCostEvo = 1.5; BalanceAfterEvo = Math.Round(balance!.Value - 1.5, 2); if (!ShowGallery) { ShowGallery = true; IsImageDetailVisible = false; IsVideoDetailVisible = false; AiStatus = Money.FormatCredits(balance.Value); } ApplyBrollModels(true); }
        if (ShowGallery) { GalleryNotice = "Cargando sugerencias…"; GalleryIsBusy = true; }
        var suggestion = await new BrollSuggester().SuggestAsync(Main.CurrentProject.Folder);
        if (suggestion.Count == 0) { AiStatus = "No hay suficiente proyecto para generar sugerencias."; GalleryNotice = AiStatus; return; }
        RecommendedPrompts = suggestion.AllPrompts;
        DraftRecommendedPrompts = suggestion.Prompts;
        RandomPromptStart = 0;
        ImagePrompt = suggestion.ImagePrompt;
        VideoPrompt = suggestion.Prompt;
        VideoStatus = "¡Sugerencias cargadas!";
        AiStatus = VideoStatus;
        InspirationStatus = "";
    }

    [RelayCommand] private async Task GenerateBroll()
    {
        // With an open detail view a single clip is made; otherwise a batch of RandomBrollCount.
        var close = HasGallerySource && (ShowGallery || IsImageDetailVisible || IsVideoDetailVisible);
        Notify(close ? "Got it! I'll create a Magic Moment." : "Got it! I'll create 3 Magic Moments.");
        if (App.PromptGenerationEnabled && string.IsNullOrWhiteSpace(VideoPrompt)) await SuggestBroll();
        if (close) { if (IsVideoDetailVisible) { AiStatus = "Generando Magic Moment…"; await GenerateVideo(); } else if (IsImageDetailVisible) { AiStatus = "Generando Magic Moment…"; await GenerateImage(); } else CancelGallery(); }
        else if (!IsBrollGenerating) { IsBrollGenerating = true; try { CancelGallery(); AiStatus = "Proyecto activo, generando vídeos de IA ahora…"; Main.SuccessText = Main.Speech.Txt(Main.CurrentUiLanguageCode, "fx_proyecto_activo-G5xb7j"); var modelIndex = VideoModelIndex; var quality = VideoResolution; var prompts = DraftRecommendedPrompts.Count >= RandomBrollCount ? DraftRecommendedPrompts.Take(RandomBrollCount).ToList() : RecommendedPrompts.Skip(RandomPromptStart).Take(RandomBrollCount).ToList(); if (prompts.Count < RandomBrollCount) prompts = RecommendedPrompts.Take(RandomBrollCount).ToList(); if (prompts.Count < RandomBrollCount) return; var previousBrollCost = 0.0; for (var i = 0; i < RandomBrollCount; i++)
            {
                if (Main.CurrentProject.Folder == "") break;
                // The model and resolution captured before the loop are reapplied on every pass.
                // Changes the user makes to the selection while the batch runs therefore don't
                // reach later clips.
                VideoModelIndex = modelIndex;
                VideoResolution = quality;
                var creation = StartCreation("video", Txt("video_lista_generar", "Vídeo listo para generar"));
                var (ok, price, balanceAfter, status, message) = await Studio.EstimateVideoSpendAsync(CurrentVideoModel, BrollSeconds);
                if (!ok) { RemoveFailedCreation(creation, "No se pudo comprobar el saldo: " + message); break; }
                if (message is "token_balance_insufficient" or "insufficient_balance") { RemoveFailedCreation(creation, "Saldo insuficiente. Recarga tu cuenta."); OpenSite(); break; }
                if (price <= 0) EstimatedCostEvo = -1;
                else { EstimatedCostEvo = price; BalanceAfterEvo = balanceAfter - previousBrollCost; }
                ProgressCreationQueueCost(creation);
                Notify(Txt("generando_prompt_att_n2jj1t_1", "Generando prompt {0}/2"), i + 1);
                BrollPromptGenerationTarget = creation;
                // Batch clips send no reference images. An empty prompt keeps the current
                // VideoPrompt.
                JsonArray? images = null; if (prompts[i] != "") VideoPrompt = prompts[i];
                var taskSeconds = BrollSeconds;
                var (id, createMessage) = await Studio.CreateVideoTaskAsync(CurrentVideoModel, VideoPrompt, taskSeconds, images, VideoAspect, VideoResolution, VideoUseAudio);
                // Retries every 30 s with no attempt limit while the service reports no balance or
                // a full queue. Only closing the project ends the wait early.
                while (id == null && (createMessage == "insufficient_balance" || createMessage == "insufficient_queue_capacity"))
                {
                    Notify(createMessage == "insufficient_queue_capacity" ? Txt("fx_proveedor_ocupado") : Txt("esperando_espacio__n2jj1t_2"));
                    await Task.Delay(TimeSpan.FromSeconds(30));
                    if (Main.CurrentProject.Folder == "") break;
                    (id, createMessage) = await Studio.CreateVideoTaskAsync(CurrentVideoModel, VideoPrompt, taskSeconds, images, VideoAspect, VideoResolution, VideoUseAudio);
                }
                if (id == null) { RemoveFailedCreation(creation, Humanize.Error(createMessage)); continue; }
                lastPredictionId = id;
                BrollPromptGenerationTarget = null;
                ReplaceCreationPrompt(creation, VideoPrompt, Txt("vista_previa_30s"));
                JsonNode? data = null;
                var failed = false;
                // The batch waits up to 240 × 10 s = 40 minutes per clip. Progress never shows
                // below 38 here, and 95 is reserved for "done".
                for (var tick = 0; tick < 240 && !failed; tick++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10));
                    var previousProgress = creation.Progress;
                    (var d, var p, var done, var error) = await Http.GetEvoLinkTaskDetailedAsync(id, App.ApiKey);
                    creation.Progress = done ? 95 : Math.Max(38, p);
                    ProgressCreationCost(creation, previousProgress, creation.Progress);
                    UpdateCreationTiming(creation, done ? TimingStage.Downloading : TimingStage.Processing);
                    VideoStatus = done ? Txt("vista_previa_30s_gu8h4h") : Txt("video_evolink_n2jj1t_1", p);
                    if (done) { data = d; break; }
                    if (error() is { } err) { RemoveFailedCreation(creation, Humanize.Error(VideoStatus = "EvoLink: " + RemoveEvoLinkTaskTracking(err)), id); failed = true; break; }
                }
                // On timeout the batch removes the card and moves to the next prompt. A failed
                // task was already removed inside the loop, so here it is only skipped.
                if (data == null && !failed) { RemoveFailedCreation(creation, "El vídeo sigue en cola. Vuelve a Pro Video en unos minutos."); continue; }
                if (data == null) continue;
                var url = Studio.ResultUrl(data);
                if (url == null) { RemoveFailedCreation(creation, Humanize.Error(VideoStatus = "EvoLink no devolvió vídeo.")); continue; }
                var unadjusted = Path.Combine(Main.CurrentProject.Folder, "ia_videos", "videocut_" + DateTime.Now.ToString("HHmmss") + ".mp4");
                await Http.DownloadFileAsync(url, unadjusted);
                VideoStatus = Txt("ajustando_video_n2jj1t_1");
                var file = await ResilientCreationProcessor.NormalizeDownloadedVideoAsync(Main.CurrentProject.Folder, unadjusted, creation.CreationKind);
                Main.TimelineDurations = Studio.GetDurations(Main.CurrentProject.TimelinePath);
                var sec = Studio.GetVideoDurationSec(file);
                var credits = Studio.GetLastSpend(id, CurrentVideoModel, sec);
                previousBrollCost += credits;
                VideoStatus = Money.FormatCredits(credits);
                CompleteCreationWithPreview(creation, file, Txt("listo_tarjeta"), 20);
                var nextVideoStatus = Money.FormatCredits(credits);
                if (ResilientCreationProcessor.BackgroundPipelineFailure(creation) is var warning && warning != null)
                    nextVideoStatus += "；" + warning;
                RefreshBalance();
                AddRecent(file, sec);
                VideoStatus = nextVideoStatus;
            }
            // Creations are newest first, so this takes the latest video cards that have a
            // preview. If fewer clips succeeded in this batch, older cards fill the count.
            foreach (var item in Creations.Where(x => x.Kind == "video" && x.PreviewPath != null).Take(RandomBrollCount))
                Studio.AddMediaCreation(item.PreviewPath!, item.Prompt, Studio.GetVideoDurationSec(item.PreviewPath!), SelectedAspect, Math.Max(0, App.ResolutionOptions.IndexOf(SelectedResolution)));
            DraftRecommendedPrompts.Clear();
            // The start rotates and wraps. For example, 10 prompts, start 8 and count 3 give 1.
            // Math.Max avoids dividing by zero when the list is empty.
            RandomPromptStart = (RandomPromptStart + RandomBrollCount) % Math.Max(1, RecommendedPrompts.Count);
            OnPropertyChanged(nameof(RandomBrollListText));
            OnPropertyChanged(nameof(RandomBrollCheckboxText));
            Main.ReloadAll();
            Main.CurrentToolIndex = 0;
            // The text is lowercased and ends in a period only when it had uppercase letters. For
            // example, "Listo" becomes "listo.".
            if (VideoStatus != VideoStatus.ToLowerInvariant()) VideoStatus = VideoStatus.ToLowerInvariant() + ".";
            Notify(Txt("finalizado"));
            ThumbTitle = Studio.GalleryBrollTitle(Studio.CreationHistory.Where(x => x.AddedToTimeline).TakeLast(RandomBrollCount).ToList());
        } finally { IsBrollGenerating = false; } }
        else { AiStatus = Txt("ae_n2jj1t_3"); }
    }
    void ApplyBrollModels(bool video) {
        // First throws when no free model with that name offers 720p. The shortest MaxDuration
        // wins among matches.
        var wantedVideo = video ? Math.Max(0, Studio.VideoModels.IndexOf(Studio.VideoModels.Where(x => x.Free && x.Name == "wan2.2-i2v-flash" && x.Sizes.Any(s => s.Label == "720p"))
            .OrderBy(x => x.MaxDuration).First())) : -1;
        if (VideoModelIndex != wantedVideo) VideoModelIndex = wantedVideo;
        if (video) { VideoAspect = Math.Max(0, App.AspectOptions.IndexOf("16:9")); VideoResolution = Math.Max(0, App.ResolutionOptions.IndexOf("720p")); VideoSeconds = Math.Min(5, MaxSeconds); }
        var freeImages = Studio.ImageModels.Where(x => x.Free && x.Name is "nano-banana" or "nano-banana-2").ToList();
        var imageIndex = freeImages.FindIndex(x => x.Name == "nano-banana");
        if (imageIndex < 0) imageIndex = freeImages.FindIndex(x => x.Name == "nano-banana-2");
        // Prefers "nano-banana", then "nano-banana-2". When neither is found, Math.Max turns -1
        // into index 0.
        ImageModelIndex = Math.Max(0, imageIndex < 0 ? -1 : Studio.ImageModels.IndexOf(freeImages[imageIndex]));
    }

    [RelayCommand] private async Task PlanScenes()
    {
        if (!HasGallerySource && Main.CurrentProject.Folder == "") { AiStatus = Txt("open_folder_first"); return; }
        AiStatus = Txt("ae_n2jj1t_4");
        Notify(Txt("creating_storyboard"));
        if (IsImageDetailVisible) { ImageModelIndex = ImageModelIndex12; await GenerateImage(); DraftRecommendedPrompts.Clear(); ResetDrag(); RandomPromptStart = (RandomPromptStart + 1) % Math.Max(1, RecommendedPrompts.Count); }
        else if (IsVideoDetailVisible) { VideoModelIndex = VideoModelIndex12; UpdateResolutions(); UpdateVideoOptions(); await GenerateVideo(); DraftRecommendedPrompts.Clear(); ResetDrag(); RandomPromptStart = (RandomPromptStart + 1) % Math.Max(1, RecommendedPrompts.Count); }
        // The scene count is the index plus one, so the default index 3 asks for 4 scenes. Prompts
        // and references are sent only while the gallery is shown.
        var result = await Planner.SuggestAsync(Main.CurrentProject.Folder, SceneCountIndex + 1, true, ShowGallery ? VideoPrompt : "", ShowGallery ? (IsImageDetailVisible ? await RefImageUrlsAsync(Studio.ImageModels[ImageModelIndex]) : await RefImageUrlsAsync(Studio.VideoModels[VideoModelIndex])) : null);
        if (result.Count == 0) return;
        // Scenes are numbered from 1.
        Scenes.Clear(); for (var i = 0; i < result.Count; i++) Scenes.Add(VideoCutCore.PromptGalleryItem.Scene(result.Title[i], result.Prompts[i], i + 1));
        RecommendedPrompts = result.Scenes;
        DraftRecommendedPrompts = [.. result.Prompts];
        RandomPromptStart = 0;
        ThumbPrompt = Txt("ae_n2jj1t_5");
        ThumbTitle = result.Title;
        VideoPrompt = result.Video;
        AiStatus = Txt("ae_n2jj1t_6");
        Notify(Txt("storyboard_created"));
    }
    [RelayCommand] private Task GenerateScenes()
    {
        Notify(Txt("got_it_n2jj1t_1"));
        if (IsImageDetailVisible || IsVideoDetailVisible) return AssembleAsync();
        ShowGallery = true;
        IsImageDetailVisible = false;
        IsVideoDetailVisible = false;
        VideoStatus = Txt("select_scene_replace");
        AiStatus = VideoStatus;
        return Task.CompletedTask;
    }

    [RelayCommand] async Task SaveThumbnail()
    {
        if (CurrentThumbPath == null || !StudioService.VisualContext.IsExportablePreview(CurrentThumbPath)) { ThumbStatus = Txt("thumb_save_first"); return; }
        var folder = Main.CurrentProject.Folder == "" ? Path.GetDirectoryName(CurrentThumbPath)! : Main.CurrentProject.Folder;
        var dest = Main.AskSaveMedia(Txt("choose_thumb_folder"), "cover.jpg");
        if (dest == null) return;
        // Only destinations inside the ia_images folder of the project are accepted. Without a
        // project, the folder of the thumbnail itself is used instead.
        if (!VisualContext.IsPathWithinBaseDirectory(dest, Path.Combine(folder, "ia_images")))
        { ThumbStatus = Txt("thumbnail_save_folder_invalid"); return; }
        var result = VisualContext.ExportCompleteImage(CurrentThumbPath, dest, 100);
        if (result.Status != VisualExportStatus.Completed)
        { ThumbStatus = VisualContext.Message(result.Status); return; }
        ThumbStatus = Txt("thumb_saved") + Path.GetFileName(dest);
    }

    const int ThumbGenerateProgressSteps = 4;

    /// <summary>
    /// Returns the rest of the line after the first "Title:" in any letter case, trimmed. For
    /// example, "Intro\ntitle:  Sunset run \nMore" gives "Sunset run". A missing reply or prefix
    /// gives "".
    /// </summary>
    private static string ExtractThumbTitle(JsonNode response)
    {
        var text = response["choices"]?[0]?["message"]?["content"]?.ToString()?.Trim() ?? "";
        const string prefix = "Title:";
        const StringComparison ignoreCase = StringComparison.OrdinalIgnoreCase;
        for (var i = 0; i < text.Length; i++)
        {
            if (i + prefix.Length > text.Length || !text[i..].StartsWith(prefix, ignoreCase)) continue;
            var contentStart = i + prefix.Length;
            var lineEnd = text.IndexOfAny(['\r', '\n'], contentStart);
            var title = (lineEnd < 0 ? text[contentStart..] : text[contentStart..lineEnd]).Trim();
            return title.Length > 0 ? title : "";
        }
        return "";
    }

    /// <summary>
    /// Posted to the UI thread. A stale post from an older batch is ignored, so it cannot cancel or
    /// reset a newer run.
    /// </summary>
    void ResetThumbGenerateProgress(CancellationTokenSource cancellation, int activeBatch) => Main.Dispatcher.Post(() =>
    {
        if (ThumbGenerateBatch != activeBatch) return;
        cancellation.Cancel();
        ThumbGenerateProgress = 0;
    });

    /// <summary>
    /// Out-of-range steps are pinned to 0–100.
    /// </summary>
    void NextThumbGenerateStep(int value) => Main.Dispatcher.Post(() => ThumbGenerateProgress = Math.Clamp(value, 0, 100));

    /// <summary>
    /// Decoding to a width of 600 bounds memory for the preview. The path must not be null.
    /// </summary>
    void LoadThumbnail(string? path) { using var stream = File.OpenRead(path!); Thumbnail = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(stream, 600); OnPropertyChanged(nameof(ThumbnailText)); }
}
