/*
 * The editor screen's view model. It holds the open Project and applies edits through Edit, which
 * records undo snapshots on a 200-deep stack. NotifyChanged then refreshes bound state, gives the
 * preview engine a deep copy of the project and restarts an 800 ms autosave debounce. Preview
 * frames come from two paths: RequestStill renders one debounced frame while paused, and
 * PlaybackTick on a 15 ms timer renders frames timed by a stopwatch that starts when the audio
 * output reports it has begun. Present copies each rendered SkiaSharp bitmap into one reused
 * WriteableBitmap on the UI thread. The analysis tools measure first and then apply all their
 * results in a single Edit.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using VideoCut.App.Services;
using VideoCut.Core.Editing;
using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Playback;
using VideoCut.Core.Rendering;
using VideoCut.Core.Storage;

namespace VideoCut.App.ViewModels;

public partial class EditorViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _services;
    private readonly Action _close;
    /// <summary>
    /// Edit and EndGesture push snapshots here, and Undo/Redo hand it the current project to get
    /// the state to swap in through ReplaceProject.
    /// </summary>
    private readonly UndoStack _undo = new(200);
    /// <summary>
    /// The engine is only ever given deep clones of Project, so background renders work on a copy
    /// while the UI thread keeps mutating the live model.
    /// </summary>
    private readonly PreviewEngine _engine = new();
    /// <summary>
    /// Drives playback: each tick advances the playhead from the stopwatch and, if no frame is in
    /// flight, starts rendering one.
    /// </summary>
    private readonly DispatcherTimer _playTimer;
    /// <summary>
    /// Autosave debounce, restarted by every full NotifyChanged, so a burst of edits is saved once,
    /// 800 ms after the last of them.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// Measures time elapsed since audio output began; the timeline time during playback is
    /// _playFrom plus this elapsed time.
    /// </summary>
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Cancellation source of the newest still render; each RequestStill cancels the previous one,
    /// so only the latest request reaches Present.
    /// </summary>
    private CancellationTokenSource? _stillCts;
    /// <summary>
    /// True while a playback frame render is in flight; PlaybackTick skips rendering instead of
    /// queueing a second one.
    /// </summary>
    private bool _renderBusy;
    /// <summary>
    /// Playhead position at the moment Play was called.
    /// </summary>
    private double _playFrom;
    /// <summary>
    /// False until the audio output reports it has started, or until the 600 ms fallback deadline
    /// passes; while false the picture stays at _playFrom.
    /// </summary>
    private bool _clockStarted;
    /// <summary>
    /// If audio has not started by this time, PlaybackTick starts the clock anyway.
    /// </summary>
    private DateTime _audioDeadline;
    /// <summary>
    /// Key and time of the last Edit. An Edit with the same key within 1.5 s of the previous one
    /// adds no new undo entry.
    /// </summary>
    private string? _coalesceKey;
    private DateTime _coalesceAt;

    /// <summary>
    /// Replaced as a whole by Undo/Redo through ReplaceProject; other code mutates it in place
    /// inside Edit.
    /// </summary>
    public Project Project { get; private set; }
    public ProjectStore Store => _services.Store;
    public AppServices Services => _services;

    /// <summary>
    /// Raised on every NotifyChanged (light or full), on selection changes, when a thumbnail
    /// arrives, and when the timecode format is toggled.
    /// </summary>
    public event Action? ProjectChanged;
    public event Action? PreviewUpdated;

    /// <summary>
    /// Reused from frame to frame; Present recreates it only when the rendered size changes.
    /// </summary>
    public WriteableBitmap? PreviewBitmap { get; private set; }
    public AiPanelViewModel Ai { get; }
    public StudioViewModel Studio { get; }
    public CopilotViewModel Copilot { get; }
    public VoiceViewModel Voice { get; }

    // --- Selection & tools -------------------------------------------------
    public HashSet<Guid> Selection { get; } = [];
    /// <summary>
    /// Decoded thumbnails by asset id. Entries are kept when a pool item is removed, so an asset
    /// restored by undo gets its thumbnail back without decoding again.
    /// </summary>
    public Dictionary<Guid, Bitmap> MediaThumbnails { get; } = [];
    public ObservableCollection<MediaItemViewModel> MediaItems { get; } = [];
    public ObservableCollection<MarkerItem> Markers { get; } = [];

    /// <summary>
    /// Primary clip of the selection. NotifyChanged clears it when its clip no longer exists in the
    /// project.
    /// </summary>
    [ObservableProperty] private ClipViewModel? _selectedClip;
    [ObservableProperty] private double _playhead;
    [ObservableProperty] private bool _isPlaying;
    /// <summary>
    /// ZoomIn and ZoomOut keep it between 2 and 2000 pixels per second.
    /// </summary>
    [ObservableProperty] private double _zoom = 80;   // pixels per second
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _canUndo;
    [ObservableProperty] private bool _canRedo;
    /// <summary>
    /// Checked once per editor instance; it gates playback, thumbnails, still rendering and the
    /// project thumbnail.
    /// </summary>
    public bool FFmpegMissing { get; } = !FFmpeg.IsAvailable;

    // --- Project settings mirrored as bindable values ----------------------
    [ObservableProperty] private string _projectName;
    /// <summary>
    /// Starts at -1 so that the first SyncProjectSettings assignment differs from the field's
    /// initial value.
    /// </summary>
    [ObservableProperty] private int _aspectIndex = -1;
    [ObservableProperty] private int _fpsIndex;
    [ObservableProperty] private Color _backgroundColor;
    [ObservableProperty] private double _volume;
    [ObservableProperty] private bool _snapping = true;

    /// <summary>
    /// One name per preset, plus "Custom" at the end. The index AspectPresets.All.Length therefore
    /// stands for a size that matches no preset.
    /// </summary>
    public static string[] AspectNames { get; } =
        [.. AspectPresets.All.Select(a => a.Name), "Custom"];
    public static double[] FpsOptions { get; } = [24, 25, 30, 50, 60];
    public static string[] FpsNames { get; } = [.. FpsOptions.Select(f => $"{f} fps")];

    /// <summary>
    /// Set while SyncProjectSettings copies project values into the bindable properties, so their
    /// change handlers do not turn that copying into undoable edits.
    /// </summary>
    private bool _syncingSettings;

    public EditorViewModel(AppServices services, Project project, Action close)
    {
        _services = services;
        _close = close;
        Project = project;
        _projectName = project.Name;
        // Settings keep volume as 0 to 1 and the slider shows 0 to 100. Assigning the field
        // directly skips OnVolumeChanged at construction.
        _volume = services.Settings.Volume * 100;

        Ai = new AiPanelViewModel(this);
        Studio = new StudioViewModel(this);
        Copilot = new CopilotViewModel(this);
        Voice = new VoiceViewModel(this);

        _playTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
        _playTimer.Tick += (_, _) => PlaybackTick();
        _saveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(800) };
        // The timer stops itself before saving, which makes it a one-shot that only NotifyChanged
        // re-arms.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); Save(); };

        // Settings and markers are mirrored before any edit can happen; assigning the properties
        // here does not create undo entries because of _syncingSettings.
        SyncProjectSettings();
        SyncMarkers();
        foreach (var asset in project.Media) AddMediaItem(asset);

        // Gives the engine its first copy of the project and draws the first frame at the
        // playhead.
        _engine.SetProject(ProjectSerializer.DeepClone(project));
        RequestStill();
    }

    /// <summary>
    /// Apply a project edit with undo. Drags coalesce by key so one drag is one
    /// undo entry.
    /// </summary>
    public void Edit(string label, Action<Project> mutate, string? coalesceKey = null)
    {
        var now = DateTime.UtcNow;
        // A snapshot is pushed unless this call continues the same coalesce key within 1.5 s of
        // the previous call. Calls without a key always push. For example, two renames 1 s apart
        // record one entry, and 2 s apart record two. _coalesceAt moves on every call, so a steady
        // stream of keyed edits stays one entry however long it lasts.
        if (coalesceKey == null || coalesceKey != _coalesceKey || now - _coalesceAt >= TimeSpan.FromSeconds(1.5))
        {
            // While a gesture is open nothing is pushed here; EndGesture pushes one entry for the
            // whole gesture instead.
            if (_gestureBefore == null) _undo.Push(Project, label);
        }
        _coalesceKey = coalesceKey;
        _coalesceAt = now;

        // Mutates the live project, before NotifyChanged re-sorts clips and propagates the change.
        mutate(Project);
        NotifyChanged();
    }

    /// <summary>
    /// Compact JSON of the project taken at BeginGesture. A non-null value means a gesture is open.
    /// </summary>
    private string? _gestureBefore;
    private string? _gestureLabel;

    /// <summary>
    /// Wrap a whole gesture (slider drag, colour wheel drag) as ONE undo entry.
    /// Calling Edit hundreds of times in a drag would drown the 200-deep undo stack
    /// with identical snapshots.
    /// </summary>
    public void BeginGesture(string label)
    {
        _gestureBefore = ProjectSerializer.Serialize(Project, indented: false);
        _gestureLabel = label;
        // Clears the coalesce key so the first keyed Edit after the gesture starts its own undo
        // entry.
        _coalesceKey = null;
    }

    public bool InGesture => _gestureBefore != null;

    public void EndGesture()
    {
        if (_gestureBefore == null) return;
        var before = _gestureBefore;
        _gestureBefore = null;
        // Compares serialized forms so that a gesture which ended where it began adds no undo
        // entry. Otherwise the saved "before" state is restored from JSON and pushed.
        if (before != ProjectSerializer.Serialize(Project, indented: false))
            _undo.Push(ProjectSerializer.Deserialize(before), _gestureLabel ?? "Edit");
        // Runs even when nothing changed, so the engine, undo flags and autosave match the final
        // state of the gesture.
        NotifyChanged();
    }

    /// <summary>
    /// Light mode only re-sorts clips and raises ProjectChanged. Full mode also prunes the
    /// selection, updates undo flags and derived properties, refreshes the engine copy and still
    /// frame, and restarts the autosave debounce.
    /// </summary>
    public void NotifyChanged(bool light = false)
    {
        // Mutations can move or add clips, so each track is re-sorted before listeners redraw.
        Project.Tracks.ForEach(t => t.SortClips());
        ProjectChanged?.Invoke();
        if (light) return;
        SyncMarkers();
        // Drops ids of clips that a delete or an undo removed.
        Selection.RemoveWhere(id => Project.FindClip(id) == null);
        if (SelectedClip is { } s && Project.FindClip(s.Id) == null) SelectedClip = null;
        SelectedClip?.Refresh();
        CanUndo = _undo.CanUndo;
        CanRedo = _undo.CanRedo;
        OnPropertyChanged(nameof(Duration));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(TimecodeText));
        _engine.SetProject(ProjectSerializer.DeepClone(Project));
        // While playing, the playback loop draws frames, so no still is requested.
        if (!IsPlaying) RequestStill();
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>Re-render the frozen frame while a colour-wheel drag is in progress.</summary>
    public void RefreshPreviewLive()
    {
        // Updates only the engine's copy and redraws immediately. It adds no undo entry, raises no
        // events and does not restart autosave.
        _engine.SetProject(ProjectSerializer.DeepClone(Project));
        if (!IsPlaying) RequestStill(debounceMs: 0);
    }

    /// <summary>
    /// Undo and redo can change the settings and the media list, so both are re-mirrored before the
    /// full NotifyChanged.
    /// </summary>
    private void ReplaceProject(Project p)
    {
        Project = p;
        SyncProjectSettings();
        SyncMediaItems();
        NotifyChanged();
    }

    [RelayCommand]
    private void Undo() { if (_undo.Undo(Project) is { } p) ReplaceProject(p); }

    [RelayCommand]
    private void Redo() { if (_undo.Redo(Project) is { } p) ReplaceProject(p); }

    // --- Selection ----------------------------------------------------------
    public void Select(Guid? clipId, bool additive = false)
    {
        // Plain selection replaces the set. Additive selection toggles the clip. For example, with
        // {A} selected, additive B gives {A,B} with B as primary, and additive B again gives {A}
        // with the primary taken from the remaining set.
        if (!additive) Selection.Clear();
        if (clipId is { } id)
        {
            if (additive && Selection.Contains(id)) Selection.Remove(id);
            else Selection.Add(id);
        }
        // The primary is the clicked clip if it is still selected; otherwise it is the first id in
        // the set's enumeration, or null when the set is empty.
        var primary = clipId is { } c && Selection.Contains(c) ? c : Selection.Cast<Guid?>().FirstOrDefault();
        SelectedClip = primary is { } p ? new ClipViewModel(this, p) : null;
        // Selection is not part of the project, so it only raises events: no undo entry and no
        // save.
        ProjectChanged?.Invoke();
        PreviewUpdated?.Invoke();
    }

    // --- Clip commands ------------------------------------------------------
    [RelayCommand]
    private void Split()
    {
        // Only selected clips under the playhead are split. When none qualify, null is passed and
        // SplitAt chooses the clips itself.
        var ids = Selection.Where(id => Project.FindClip(id) is { } f && f.Clip.Contains(Playhead)).ToList();
        Edit("Split", p => TimelineOps.SplitAt(p, Playhead, ids.Count > 0 ? ids : null));
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selection.Count == 0) return;
        var ids = Selection.ToList();
        // Non-ripple delete leaves gaps; RippleDelete passes ripple: true for the same ids.
        Edit("Delete", p => TimelineOps.DeleteClips(p, ids, ripple: false));
        // Clears the selection, since the deleted ids no longer exist.
        Select(null);
    }

    [RelayCommand]
    private void RippleDelete()
    {
        if (Selection.Count == 0) return;
        var ids = Selection.ToList();
        Edit("Ripple delete", p => TimelineOps.DeleteClips(p, ids, ripple: true));
        Select(null);
    }

    [RelayCommand]
    private void Duplicate()
    {
        if (SelectedClip == null) return;
        Clip? copy = null;
        var selectedClipId = SelectedClip.Id;
        // Edit runs the lambda synchronously, so copy is set by the time the next line selects it.
        Edit("Duplicate", p => copy = TimelineOps.DuplicateClip(p, selectedClipId));
        if (copy != null) Select(copy.Id);
    }

    [RelayCommand]
    private void AddText() => AddTextPreset("title");

    public void AddTextPreset(string preset)
    {
        Clip? clip = null;
        Edit("Add text", p =>
        {
            clip = preset switch
            {
                "subtitle" => TimelineOps.AddTextClip(p, Playhead, "Subtitle text", TimelineOps.DefaultTextDuration),
                "lower" => TimelineOps.AddTextClip(p, Playhead, "Name Surname\nTitle", TimelineOps.DefaultTextDuration),
                _ => TimelineOps.AddTextClip(p, Playhead, "Your title", TimelineOps.DefaultTextDuration),
            };
            // Title size is a tenth of the canvas height, for example 108 on a 1080-high canvas;
            // the subtitle and lower-third presets use fixed sizes.
            clip.FontSize = preset switch
            {
                "subtitle" => 48,
                "lower" => 44,
                _ => Math.Round(p.Height / 10.0),
            };
            // Y and X are offsets from the canvas centre scaled to its size. On a 1080-high
            // canvas, subtitles sit 410.4 units down from centre.
            if (preset == "subtitle") { clip.Bold = false; clip.Y = p.Height * 0.38; clip.Background = "#99000000"; }
            if (preset == "lower") { clip.Y = p.Height * 0.30; clip.X = -p.Width * 0.25; clip.Background = "#CC8B5CF6"; }
        });
        if (clip != null) Select(clip.Id);
    }

    public void AddTrack(TrackKind kind) => Edit("Add track", p => TimelineOps.AddTrack(p, kind));

    public void ToggleTrack(Guid trackId, string what)
    {
        Edit("Toggle " + what, p =>
        {
            // A track that no longer exists is left alone; only "mute", "hide" and "lock" change
            // anything.
            if (p.FindTrack(trackId) is not { } t) return;
            switch (what)
            {
                case "mute": t.Muted = !t.Muted; break;
                case "hide": t.Hidden = !t.Hidden; break;
                case "lock": t.Locked = !t.Locked; break;
            }
        });
    }

    /// <summary>
    /// Removing the track also removes its clips with it.
    /// </summary>
    public void DeleteTrack(Guid trackId) => Edit("Delete track", p => p.Tracks.RemoveAll(t => t.Id == trackId));

    // --- Zoom / snapping ----------------------------------------------------
    [RelayCommand] private void ZoomIn() => Zoom = Math.Min(Zoom * 1.4, 2000);
    [RelayCommand] private void ZoomOut() => Zoom = Math.Max(Zoom / 1.4, 2);
    [RelayCommand] private void ToggleSnapping() => Snapping = !Snapping;

    // --- Media pool ---------------------------------------------------------
    /// <summary>Probe, register and thumbnail the given files, skipping ones already imported.</summary>
    public async Task<List<MediaAsset>> ImportFilesAsync(IEnumerable<string> paths)
    {
        // Paths that are already imported, compared by full path ignoring case, return the
        // existing asset in the result. Each new file becomes its own undo entry. Failures are
        // collected and reported in one alert after the loop.
        var added = new List<MediaAsset>();
        var errors = new List<string>();
        IsBusy = true;
        try
        {
            foreach (var path in paths)
            {
                if (Project.Media.FirstOrDefault(m => string.Equals(m.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) is { } existing)
                {
                    added.Add(existing);
                    continue;
                }
                Status = $"Importing {Path.GetFileName(path)}…";
                try
                {
                    var asset = await MediaProbe.ProbeAsync(path);
                    // One Edit per file, so each import can be undone on its own.
                    Edit("Import media", p => p.Media.Add(asset));
                    AddMediaItem(asset);
                    added.Add(asset);
                    // Remembered so the next import dialog opens in the same folder.
                    _services.Settings.LastImportDir = Path.GetDirectoryName(path);
                }
                catch (Exception ex)
                {
                    errors.Add($"{Path.GetFileName(path)}: {ex.Message}");
                }
            }
        }
        finally
        {
            // Busy state and status are reset before the alert is awaited, so the alert never
            // shows while the editor looks busy.
            IsBusy = false;
            Status = "";
        }
        if (errors.Count > 0)
            await Dialogs.AlertAsync("Some files couldn't be imported", string.Join("\n\n", errors));
        return added;
    }

    [RelayCommand]
    private async Task Import()
    {
        var files = await Dialogs.PickMediaAsync(_services.Settings.LastImportDir);
        if (files.Count > 0) await ImportFilesAsync(files);
    }

    /// <summary>Drop a media asset onto the end of the right track.</summary>
    public void AddToTimeline(MediaAsset asset, double? at = null, Guid? trackId = null)
    {
        Clip? clip = null;
        // Without an explicit time the clip goes to the playhead; a non-null result is selected
        // straight away.
        Edit("Add clip", p => clip = TimelineOps.AddMediaClip(p, asset, at ?? Playhead, trackId));
        if (clip != null) Select(clip.Id);
    }

    [RelayCommand]
    private void AddMediaToTimeline(MediaItemViewModel item) => AddToTimeline(item.Asset);

    [RelayCommand]
    private async Task RemoveMedia(MediaItemViewModel item)
    {
        // Confirmation is only asked for when clips use the asset.
        var used = Project.AllClips().Count(x => x.Clip.MediaId == item.Asset.Id);
        if (used > 0 && !await Dialogs.ConfirmAsync(
                "Remove media",
                $"\"{item.Name}\" is used by {used} clip(s) on the timeline. Remove it and those clips?",
                "Remove", danger: true))
            return;
        Edit("Remove media", p =>
        {
            // Clips and asset are removed in one Edit, so a single undo restores both.
            TimelineOps.DeleteClips(p, p.AllClips().Where(x => x.Clip.MediaId == item.Asset.Id).Select(x => x.Clip.Id), ripple: false);
            p.Media.RemoveAll(m => m.Id == item.Asset.Id);
        });
        // Edit does not touch the pool list, so the removed asset's item is dropped here.
        SyncMediaItems();
    }

    private void AddMediaItem(MediaAsset asset)
    {
        var item = new MediaItemViewModel { Asset = asset };
        MediaItems.Add(item);
        // A cached thumbnail is reused directly; audio, missing files, and the case where FFmpeg
        // is missing get no thumbnail.
        if (MediaThumbnails.TryGetValue(asset.Id, out var cached)) { item.Thumbnail = cached; return; }
        if (asset.Kind == MediaKind.Audio || item.IsMissing || FFmpegMissing) return;

        _ = Task.Run(async () =>
        {
            try
            {
                // Videos are sampled at one third of their length, capped at 1 s. A 1.5 s clip
                // uses 0.5 s, and still images use 0.
                var at = asset.Kind == MediaKind.Video ? Math.Min(1.0, asset.Duration / 3) : 0;
                var jpeg = await FrameDecoder.ThumbnailJpegAsync(asset.Path, at, 320);
                Dispatcher.UIThread.Post(() =>
                {
                    // Decoding happens on a pool thread and the bitmap is built on the UI thread,
                    // where the cache and the item are also updated.
                    var bmp = new Bitmap(new MemoryStream(jpeg));
                    MediaThumbnails[asset.Id] = bmp;
                    item.Thumbnail = bmp;
                    ProjectChanged?.Invoke();  // clips may be waiting on the same thumbnail
                });
            }
            catch { /* thumbnails are decorative */ }
        });
    }

    /// <summary>Rebuild the pool list from the project model (after undo).</summary>
    private void SyncMediaItems()
    {
        // Diffs the pool against the project: removes items whose asset is gone and adds missing
        // ones, keeping existing items and their thumbnails.
        var ids = Project.Media.Select(m => m.Id).ToHashSet();
        foreach (var dead in MediaItems.Where(i => !ids.Contains(i.Asset.Id)).ToList()) MediaItems.Remove(dead);
        var shown = MediaItems.Select(i => i.Asset.Id).ToHashSet();
        foreach (var m in Project.Media.Where(m => !shown.Contains(m.Id))) AddMediaItem(m);
    }

    // --- Project settings ---------------------------------------------------
    private void SyncProjectSettings()
    {
        _syncingSettings = true;
        ProjectName = Project.Name;
        // A canvas size that matches no preset selects the trailing "Custom" entry.
        var presetIndex = Array.FindIndex(AspectPresets.All, a => a.W == Project.Width && a.H == Project.Height);
        AspectIndex = presetIndex >= 0 ? presetIndex : AspectNames.Length - 1;
        // A frame rate outside FpsOptions shows as the first option. Because _syncingSettings is
        // set, this does not change the project.
        FpsIndex = Math.Max(0, Array.IndexOf(FpsOptions, Project.Fps));
        // An unparsable colour shows as black without editing the project.
        BackgroundColor = Color.TryParse(Project.BackgroundColor, out var bg) ? bg : Colors.Black;
        _syncingSettings = false;
    }

    partial void OnProjectNameChanged(string value)
    {
        // Blank names and unchanged names are ignored. The shared coalesce key turns a stream of
        // keystrokes into one undo entry while they arrive within 1.5 s of each other.
        if (_syncingSettings || string.IsNullOrWhiteSpace(value) || value == Project.Name) return;
        Edit("Rename project", p => p.Name = value.Trim(), coalesceKey: "project-name");
    }

    partial void OnAspectIndexChanged(int value)
    {
        // Selecting "Custom" (or any index outside the presets) changes nothing, because Custom
        // has no size of its own.
        if (_syncingSettings || value < 0 || value >= AspectPresets.All.Length) return;
        var (_, w, h) = AspectPresets.All[value];
        if (w == Project.Width && h == Project.Height) return;
        Edit("Change canvas size", p => { p.Width = w; p.Height = h; });
    }

    partial void OnFpsIndexChanged(int value)
    {
        if (_syncingSettings || value < 0 || value >= FpsOptions.Length) return;
        Edit("Change frame rate", p => p.Fps = FpsOptions[value]);
    }

    partial void OnBackgroundColorChanged(Color value)
    {
        if (_syncingSettings) return;
        // Only RGB is stored, as #RRGGBB; alpha from the picker is dropped.
        var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        if (hex != Project.BackgroundColor)
            Edit("Background color", p => p.BackgroundColor = hex, coalesceKey: "project-bg");
    }

    partial void OnVolumeChanged(double value)
    {
        // Volume lives in app settings and the audio output, not in the project, so it has no undo
        // entry.
        _services.Settings.Volume = value / 100;
        _services.Audio.Volume = (float)(value / 100);
    }

    // --- Playhead / playback ------------------------------------------------
    public double Duration => Project.Duration;
    public bool IsEmpty => Project.Tracks.All(t => t.Clips.Count == 0);
    public string TimecodeText => Format.Timecode(Playhead, Project.Fps) + " / " + Format.Timecode(Duration, Project.Fps);

    [RelayCommand]
    private void ToggleTimecodeFrames()
    {
        // ShowFrames is static, so it switches the format everywhere. Marker items hold
        // preformatted timecodes, so SyncMarkers must rebuild them.
        Format.ShowFrames = !Format.ShowFrames;
        OnPropertyChanged(nameof(TimecodeText));
        OnPropertyChanged(nameof(TimecodeTip));
        SyncMarkers();
        ProjectChanged?.Invoke();
    }

    public string TimecodeTip => Format.ShowFrames
        ? "Minutes:seconds:frames. Click to show seconds instead."
        : "Minutes:seconds.hundredths. Click to show frames instead.";

    partial void OnPlayheadChanged(double value)
    {
        OnPropertyChanged(nameof(TimecodeText));
        // Playback also moves the playhead on every tick, but a still is only requested while
        // paused.
        if (!IsPlaying) RequestStill();
    }

    /// <summary>Move the playhead to a time and stay in whichever state we were in.</summary>
    public void Seek(double time)
    {
        // Snaps to a frame and then clamps to [0, Duration]; Math.Max keeps the range valid when
        // Duration is 0. With Duration 10, a seek to 12 lands on 10. While playing, the pause and
        // play around the move restart audio at the new position.
        var t = Math.Clamp(Project.SnapToFrame(time), 0, Math.Max(0, Duration));
        if (IsPlaying) { Pause(); Playhead = t; Play(); }
        else Playhead = t;
    }

    [RelayCommand]
    private void PlayPause()
    {
        if (IsPlaying) Pause(); else Play();
    }

    /// <summary>
    /// Start playback. Video clocks are slaved to the audio clock: a paused
    /// Stopwatch free-runs against a playing sound card, and the renderer's
    /// backpressure would then make the picture drift ahead of the sound.
    /// </summary>
    public void Play()
    {
        if (Duration <= 0 || FFmpegMissing) return;
        // Pressing play within 20 ms of the end starts again from 0.
        if (Playhead >= Duration - 0.02) Playhead = 0;
        IsPlaying = true;
        _playFrom = Playhead;
        // The clock stays stopped until OnAudioStarted or the fallback deadline, so video waits
        // for sound.
        _clockStarted = false;
        _clock.Reset();
        _audioDeadline = DateTime.UtcNow.AddMilliseconds(600);
        var audio = _services.Audio;
        // Removing the handler first means repeated Play calls never attach it twice.
        audio.Started -= OnAudioStarted;
        audio.Started += OnAudioStarted;
        // Audio receives its own deep copy of the project, taken at the start of playback.
        audio.Play(ProjectSerializer.DeepClone(Project), _playFrom);
        _playTimer.Start();
    }

    private void OnAudioStarted() => Dispatcher.UIThread.Post(() =>
    {
        // Ignores a start event that arrives after pausing, or one that repeats after the clock is
        // already running.
        if (!IsPlaying || _clockStarted) return;
        _clockStarted = true;
        _clock.Restart();
    });

    [RelayCommand]
    public void Pause()
    {
        if (!IsPlaying) return;
        _playTimer.Stop();
        _services.Audio.Stop();
        IsPlaying = false;
        // Streams are stopped before the still render at the paused position.
        _engine.StopStreams();
        RequestStill();
    }

    private void PlaybackTick()
    {
        // If no sound card accepted the audio, don't freeze the picture forever.
        if (!_clockStarted && DateTime.UtcNow >= _audioDeadline) { _clockStarted = true; _clock.Restart(); }
        // Until the clock starts, t stays at _playFrom, so the picture holds still while audio
        // spins up.
        var t = _playFrom + (_clockStarted ? _clock.Elapsed.TotalSeconds : 0);
        // Playback stops at the end and parks the playhead exactly on Duration.
        if (t >= Duration) { Pause(); Playhead = Duration; return; }
        Playhead = t;
        if (_renderBusy) return;        // never queue: drop a frame rather than lag behind
        _renderBusy = true;
        // The render runs on the thread pool and its result comes back on the UI thread. If
        // playback stopped meanwhile the frame is disposed. A failed render only clears the busy
        // flag.
        Task.Run(() => _engine.RenderPlaying(t)).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            _renderBusy = false;
            if (!task.IsCompletedSuccessfully) return;
            if (IsPlaying) Present(task.Result);
            else task.Result.Dispose();
        }));
    }

    [RelayCommand]
    private void StepForward() => Seek(Playhead + 1.0 / Project.Fps);

    [RelayCommand]
    private void StepBack() => Seek(Playhead - 1.0 / Project.Fps);

    [RelayCommand]
    private void GoToStart() => Seek(0);

    [RelayCommand]
    private void GoToEnd() => Seek(Duration);

    private void RequestStill(int debounceMs = 25)
    {
        // The whole draw chain is meaningless without FFmpeg; don't queue an
        // async render that can't complete and ties a thread up per change
        if (FFmpegMissing && Project.Media.Count > 0) return;
        // Cancels any pending still, so during rapid changes only the last request within the 25
        // ms debounce is rendered.
        _stillCts?.Cancel();
        var cts = _stillCts = new CancellationTokenSource();
        // The time is captured now, so the frame matches the playhead at request time even if it
        // moves before rendering.
        var t = Playhead;
        _ = Task.Run(async () =>
        {
            try
            {
                if (debounceMs > 0) await Task.Delay(debounceMs, cts.Token);
                var bmp = await _engine.RenderStillAsync(t, cts.Token);
                Dispatcher.UIThread.Post(() =>
                {
                    // A result that was superseded by a newer request, or that arrives after
                    // playback started, is discarded.
                    if (cts.IsCancellationRequested || IsPlaying) { bmp.Dispose(); return; }
                    Present(bmp);
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Render errors other than cancellation are shown in the status line.
                Dispatcher.UIThread.Post(() => Status = "Preview error: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Takes ownership of bmp and disposes it in every case, including when the editor is already
    /// disposed.
    /// </summary>
    private unsafe void Present(SKBitmap bmp)
    {
        using (bmp)
        {
            if (_disposed) return;
            // A new target is allocated only when the frame size changes, for example after a
            // canvas-size edit.
            if (PreviewBitmap == null || PreviewBitmap.PixelSize.Width != bmp.Width || PreviewBitmap.PixelSize.Height != bmp.Height)
            {
                PreviewBitmap?.Dispose();
                PreviewBitmap = new WriteableBitmap(new PixelSize(bmp.Width, bmp.Height), new Vector(96, 96),
                    PixelFormat.Bgra8888, AlphaFormat.Premul);
            }
            using var fb = PreviewBitmap.Lock();
            var src = (byte*)bmp.GetPixels();
            var dst = (byte*)fb.Address;
            // Rows are copied one at a time because source and destination row strides can differ.
            // Each row copies width times 4 bytes, one 4-byte BGRA pixel per column.
            int rowBytes = bmp.Width * 4;
            for (int y = 0; y < bmp.Height; y++)
                Buffer.MemoryCopy(src + y * bmp.RowBytes, dst + y * fb.RowBytes, fb.RowBytes, rowBytes);
        }
        PreviewUpdated?.Invoke();
    }

    // --- Markers ------------------------------------------------------------
    private void SyncMarkers()
    {
        // Markers are sorted by time with their timecode preformatted, and compared element by
        // element using Equals against the current list.
        var items = Project.Markers.OrderBy(m => m.Time)
            .Select(m => new MarkerItem(m.Id, m.Time, m.Label, Format.Timecode(m.Time, Project.Fps)))
            .ToList();
        if (items.SequenceEqual(Markers)) return;    // don't recreate marker lines on every keystroke
        Markers.Clear();
        foreach (var item in items) Markers.Add(item);
        // HasMarkers is computed, so its change is announced only when the list is rebuilt.
        OnPropertyChanged(nameof(HasMarkers));
    }

    public bool HasMarkers => Markers.Count > 0;

    [RelayCommand]
    private void AddMarker()
    {
        var t = Playhead;
        // The default label numbers the new marker after the existing ones, for example "Marker 3"
        // when two already exist.
        Edit("Add marker", p => TimelineOps.AddMarker(p, t, $"Marker {p.Markers.Count + 1}"));
    }

    public void RenameMarker(Guid id, string label)
    {
        Edit("Rename marker", p =>
        {
            // The key is per marker, so typing into one marker's label coalesces while a different
            // marker starts a new entry.
            if (p.Markers.FirstOrDefault(m => m.Id == id) is { } m) m.Label = label;
        }, coalesceKey: "marker:" + id);
    }

    [RelayCommand]
    private void DeleteMarker(MarkerItem item) => Edit("Delete marker", p => p.Markers.RemoveAll(m => m.Id == item.Id));

    [RelayCommand]
    private void GoToMarker(MarkerItem item) => Seek(item.Time);

    [RelayCommand]
    private void ClearMarkers() => Edit("Clear markers", p => p.Markers.Clear());

    // --- Frame-of-reference tool --------------------------------------------
    /// <summary>
    /// Give every picture clip on an unlocked track the same centring and scale,
    /// either filling or fitting the frame, so nothing jumps between shots afterwards.
    /// </summary>
    [RelayCommand]
    private void ReframeAll(string mode)
    {
        // Skips locked tracks and any clip whose asset is missing, non-visual or has no known
        // size. Position is reset to centre in both modes.
        Edit(mode == "fill" ? "Fill frame" : "Fit frame", p =>
        {
            foreach (var (track, clip) in p.AllClips().ToList())
            {
                if (track.Locked) continue;
                var asset = p.FindMedia(clip.MediaId);
                if (asset == null || !asset.IsVisual || asset.Width <= 0 || asset.Height <= 0) continue;
                clip.X = 0; clip.Y = 0;
                if (mode == "fill")
                {
                    // Cover the frame; the overhang is what gets framed out
                    var fit = Math.Min((double)p.Width / asset.Width, (double)p.Height / asset.Height);
                    var fill = Math.Max((double)p.Width / asset.Width, (double)p.Height / asset.Height);
                    // Scale is the fill factor over the fit factor. A 1080x1080 asset on a
                    // 1920x1080 canvas fits at 1 and fills at 1.78, so scale becomes 1.78.
                    clip.Scale = fill / fit;
                }
                else
                {
                    clip.Scale = 1;   // fit inside the frame, may letterbox
                }
            }
        });
        Status = mode == "fill" ? "Clips now fill the frame. Drag a clip in the preview to choose what stays in shot." :
            "Clips fit inside the frame.";
    }

    /// <summary>
    /// Selected clips paired with their media, keeping only those whose file exists on disk.
    /// </summary>
    private IEnumerable<(Clip, MediaAsset)> SelectedMediaClips() =>
        Selection.Select(id => Project.FindClip(id)).Where(x => x is { } c)
            .Select(x => x!.Value.Clip)
            .Select(c => (c, Project.FindMedia(c.MediaId)!))
            .Where(x => x.Item2 != null && File.Exists(x.Item2.Path));

    private async Task RunToolAsync(string what, Func<Task> work)
    {
        // Only one tool runs at a time, and a tool is ignored while an import is busy too. On
        // failure the status shows the first line of the error.
        if (IsBusy) return;
        IsBusy = true;
        Status = what;
        try { await work(); }
        catch (Exception ex) { Status = ex.Message.Split('\n')[0]; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task NormalizeLoudness() => RunToolAsync("Measuring loudness…", async () =>
    {
        // Measures each clip with sound first, and writes nothing until all measurements are done.
        var targets = SelectedMediaClips().Where(x => x.Item2.HasAudio).ToList();
        if (targets.Count == 0) { Status = "Select clips with sound first."; return; }
        const double target = -16;
        var gains = new Dictionary<Guid, double>();
        foreach (var (clip, asset) in targets)
        {
            var lufs = await Analysis.MeasureLoudnessAsync(asset.Path, clip.InPoint, clip.SourceDuration);
            // Gain is 10^((target − measured)/20), clamped to 0.05–2. At −22 LUFS that gives about
            // 1.995. At −30 the raw value of about 5.01 clamps to 2. A null measurement skips the
            // clip.
            if (lufs is { } m) gains[clip.Id] = Math.Clamp(Math.Pow(10, (target - m) / 20), 0.05, 2.0);
        }
        if (gains.Count == 0) { Status = "These clips are silent."; return; }
        Edit("Normalize loudness", p =>
        {
            foreach (var (id, gain) in gains)
                if (p.FindClip(id) is { } f) f.Clip.Volume = Math.Round(gain, 3);
        });
        Status = $"Normalized {gains.Count} clip(s) to -16 LUFS.";
    });

    [RelayCommand]
    private Task DetectScenes() => RunToolAsync("Detecting scene changes…", async () =>
    {
        var targets = SelectedMediaClips().Where(x => x.Item2.Kind == MediaKind.Video).ToList();
        if (targets.Count == 0) { Status = "Select a video clip first."; return; }
        var cuts = new List<(Guid clip, double timelineTime)>();
        foreach (var (clip, asset) in targets)
        {
            var srcCuts = await Analysis.DetectScenesAsync(asset.Path, clip.InPoint, clip.SourceDuration);
            foreach (var src in srcCuts)
                cuts.Add((clip.Id, clip.Start + (src - clip.InPoint) / clip.Speed));
        }
        if (cuts.Count == 0) { Status = "No scene changes found."; return; }
        // Splitting the last one first keeps the others' coordinates valid
        var made = 0;
        Edit("Split at scene changes", p =>
        {
            foreach (var (clip, time) in cuts.OrderByDescending(c => c.timelineTime))
                if (TimelineOps.SplitClip(p, clip, p.SnapToFrame(time)) != null) made++;
        });
        // Each successful split adds one piece to the original clips, so two clips with three
        // splits give five scenes.
        Status = $"Split into {made + targets.Count} scenes.";
    });

    [RelayCommand]
    private Task AutoDuck() => RunToolAsync("Finding speech to duck under…", async () =>
    {
        // Selected clips with sound are treated as music; their ids are used so the lambda can
        // look them up in the edited project.
        var music = SelectedMediaClips().Where(x => x.Item2.HasAudio).Select(x => x.Item1.Id).ToHashSet();
        if (music.Count == 0) { Status = "Select the music clip(s) to duck first."; return; }

        // Everything else that can make sound is the sidechain
        var voices = Project.AllClips()
            .Where(x => !music.Contains(x.Clip.Id) && !x.Track.Muted && !x.Clip.Muted &&
                        x.Track.Kind != TrackKind.Text)
            .Select(x => (Clip: x.Clip, Asset: Project.FindMedia(x.Clip.MediaId)!))
            .Where(x => x.Asset is { HasAudio: true } && File.Exists(x.Asset.Path))
            .ToList();
        if (voices.Count == 0) { Status = "There's no other audio on the timeline to duck under."; return; }

        var speech = new List<(double Start, double End)>();
        foreach (var (clip, asset) in voices)
        {
            var stretches = await Analysis.DetectSoundAsync(asset.Path, clip.InPoint, clip.SourceDuration);
            foreach (var (s, e) in stretches)
                if (TimelineOps.SourceToTimeline(clip, s, e) is (var ts, var te))
                    speech.Add((ts, te));
        }
        Edit("Auto-duck music", p =>
        {
            foreach (var id in music)
                if (p.FindClip(id) is { } f)
                    f.Clip.VolumeKeyframes = Analysis.DuckKeyframes(f.Clip, speech);
        });
        Status = speech.Count == 0 ? "No speech found: nothing to duck." : $"Music ducks under {speech.Count} stretch(es) of speech.";
    });

    // --- Colour matching ----------------------------------------------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorReferenceText))]
    private Guid? _colorReferenceId;

    /// <summary>
    /// The reference id is kept in this view model, not in the project. If the reference clip is
    /// deleted, the text falls back to the prompt.
    /// </summary>
    public string ColorReferenceText =>
        ColorReferenceId is { } id && Project.FindClip(id) is { } f
            ? $"Reference: {f.Clip.Name} at {Format.Timecode(f.Clip.Start, Project.Fps)}"
            : "No reference shot yet: select the shot that looks right and click 'Use as reference'.";

    private List<Clip> SelectedVisualClips() =>
        Selection.Select(id => Project.FindClip(id)?.Clip).OfType<Clip>()
            .Where(c => Project.FindMedia(c.MediaId) is { } m && m.IsVisual && File.Exists(m.Path))
            .ToList();

    [RelayCommand]
    private void SetColorReference()
    {
        // Uses the first selected visual clip in the selection set's enumeration order.
        var picked = SelectedVisualClips().FirstOrDefault();
        if (picked == null) { Status = "Select the video or image clip that looks right first."; return; }
        ColorReferenceId = picked.Id;
        SelectedClip?.Refresh();
        Status = $"Colour reference set: {picked.Name}. Now select other shots and click 'Match to reference'.";
    }

    [RelayCommand]
    private Task MatchColor() => RunToolAsync("Matching colour…", async () =>
    {
        if (ColorReferenceId is not { } refId || Project.FindClip(refId) is not { } rf)
        { Status = "Set a reference shot first (select it, then 'Use as reference')."; return; }

        var targets = SelectedVisualClips().Where(c => c.Id != refId).ToList();
        if (targets.Count == 0) { Status = "Select the shots to match (Ctrl+click to pick several)."; return; }

        // The reference is measured with its current grade applied and the targets without theirs,
        // so MatchTo aims each ungraded shot at the reference as it looks now.
        var refStats = await ColorMatch.MeasureAsync(Project, rf.Clip, graded: true);
        var results = new List<(Guid id, ColorStats stats)>();
        foreach (var clip in targets)
        {
            Status = $"Measuring {clip.Name}…";
            results.Add((clip.Id, await ColorMatch.MeasureAsync(Project, clip, graded: false)));
        }
        // Measurements are taken before the Edit, so the whole match is one undo entry.
        Edit("Match colour", p =>
        {
            foreach (var (id, stats) in results)
                if (p.FindClip(id) is { } f) ColorMatch.MatchTo(f.Clip, stats, refStats);
        });
        Status = $"Matched {results.Count} shot(s) to {rf.Clip.Name}.";
    });

    [RelayCommand]
    private Task AutoColor() => RunToolAsync("Correcting colour…", async () =>
    {
        var targets = SelectedVisualClips();
        if (targets.Count == 0) { Status = "Select video or image clips first."; return; }
        var results = new List<(Guid id, ColorStats stats)>();
        foreach (var clip in targets)
            results.Add((clip.Id, await ColorMatch.MeasureAsync(Project, clip, graded: false)));
        // Each clip is corrected from its own ungraded measurement, all in one undo entry.
        Edit("Auto colour", p =>
        {
            foreach (var (id, stats) in results)
                if (p.FindClip(id) is { } f) ColorMatch.AutoColor(f.Clip, stats);
        });
        Status = $"Auto-corrected {results.Count} clip(s).";
    });

    // --- Export a single frame ----------------------------------------------
    /// <summary>Render the composite of the project at a time, to an image file.</summary>
    public async Task<string> RenderFrameAsync(double time, string? path = null)
    {
        // Without a path the frame goes to a uniquely named PNG in the temp folder.
        path ??= Path.Combine(Path.GetTempPath(), $"videocut-frame-{Guid.NewGuid():N}.png");
        var (w, h) = Exporter.SizeFor(Project, 0);
        // Renders from a deep copy, so later edits do not affect the frame being written.
        await Exporter.ExportFrameAsync(ProjectSerializer.DeepClone(Project), time, path, w, h);
        return path;
    }

    [RelayCommand]
    private Task ExportFrame() => RunToolAsync("Saving frame…", async () =>
    {
        if (Duration <= 0) { Status = "The timeline is empty."; return; }
        // The suggested name replaces the colons in the timecode with dots, because colons are not
        // allowed in Windows file names.
        var target = await Dialogs.PickSaveFileAsync(
            "Save frame", $"{Project.Name} {Format.Timecode(Playhead, Project.Fps).Replace(':', '.')}.png",
            _services.Settings.LastExportDir, "PNG image", "png");
        // Cancelling the save dialog clears the "Saving frame…" status.
        if (target == null) { Status = ""; return; }
        await RenderFrameAsync(Playhead, target);
        Status = "Saved " + Path.GetFileName(target);
    });

    // --- Adding generated media to the timeline ----------------------------
    /// <summary>Import a file and drop it on a track at a time: the path the assistant uses for TTS/music/AI images.</summary>
    public async Task<Clip?> AddGeneratedAsync(string path, double at, string trackName, double? duration = null, bool mute = false)
    {
        // Import and placement are separate undo entries. An already imported path reuses its
        // asset, and a failed import returns null.
        var added = await ImportFilesAsync([path]);
        if (added.FirstOrDefault() is not { } asset) return null;
        Clip? clip = null;
        Edit("Add " + Path.GetFileNameWithoutExtension(path), p =>
        {
            // Reuse a free track with the right name, otherwise make one
            var kind = TimelineOps.TrackKindFor(asset.Kind);
            // Length is the requested duration, or the asset's own, or the default for images and
            // unknown lengths. It is capped at a known asset duration, so asking for 30 s of a 12
            // s audio file gives 12.
            var length = duration ?? (asset.Kind == MediaKind.Image || asset.Duration <= 0 ? TimelineOps.DefaultImageDuration : asset.Duration);
            if (asset.Duration > 0) length = Math.Min(length, asset.Duration);
            // Reuses a track with this name and kind that is unlocked and free over [at,
            // at+length]; otherwise a new track is created and given the name.
            var track = p.Tracks.FirstOrDefault(t => t.Name == trackName && t.Kind == kind && !t.Locked &&
                                                     TimelineOps.IsFree(t, at, length));
            if (track == null)
            {
                track = TimelineOps.AddTrack(p, kind);
                track.Name = trackName;
            }
            clip = TimelineOps.AddMediaClip(p, asset, at, track.Id);
            clip.Duration = length;
            clip.Muted = mute;
        });
        if (clip != null) Select(clip.Id);
        return clip;
    }

    /// <summary>Timed lines for subtitles + the short maker: the AI panel's transcript if any, else the text clips of one text track.</summary>
    public List<Core.Ai.TimedLine> TranscriptLines()
    {
        var lines = Ai.TimelineTranscript();
        // When the AI panel has no transcript, the lines come from one visible text track. Tracks
        // named "Captions…" sort first; blank clips are skipped and line breaks become spaces.
        if (lines.Count > 0) return lines;
        // Prefer the dedicated caption track, otherwise the first visible text track
        return Project.Tracks.Where(t => t.Kind == TrackKind.Text && !t.Hidden)
            .OrderByDescending(t => t.Name.StartsWith("Captions", StringComparison.OrdinalIgnoreCase))
            .Take(1)
            .SelectMany(t => t.Clips).Where(c => !string.IsNullOrWhiteSpace(c.Text)).OrderBy(c => c.Start)
            .Select(c => new Core.Ai.TimedLine(c.Start, c.End, c.Text.Replace('\n', ' '))).ToList();
    }

    /// <summary>Copy of the project cropped to 9:16, text re-positioned and scaled for the taller frame.</summary>
    public Project CreateShortProject(double start, double end, string title)
    {
        // The short gets a new id and is saved immediately as its own project, with a 1080x1920
        // canvas, no markers and no empty tracks.
        var p = Exporter.Slice(Project, start, end);
        p.Id = Guid.NewGuid();
        p.Name = string.IsNullOrWhiteSpace(title) ? Project.Name + " (short)" : title.Trim();
        p.Width = 1080; p.Height = 1920;
        p.CreatedAt = p.ModifiedAt = DateTime.UtcNow;
        p.Markers.Clear();
        p.Tracks.RemoveAll(t => t.Clips.Count == 0);
        // Re-fit the picture and enlarge the type for the narrower canvas
        foreach (var (track, clip) in p.AllClips())
        {
            var asset = p.FindMedia(clip.MediaId);
            if (asset != null && asset.IsVisual && asset.Width > 0 && asset.Height > 0)
            {
                var fit = Math.Min((double)p.Width / asset.Width, (double)p.Height / asset.Height);
                var fill = Math.Max((double)p.Width / asset.Width, (double)p.Height / asset.Height);
                // Visual clips are set to fill the tall frame. A 1920x1080 asset fits at 0.5625
                // and fills at 1.78, so scale is about 3.16.
                clip.Scale = fill / fit;
                clip.X = 0; clip.Y = 0;
            }
            else if (track.Kind == TrackKind.Text)
            {
                clip.FontSize = Math.Round(clip.FontSize * 1.2);
                // Text grows by 20%, and its vertical offset is stretched by 1.6 and clamped; Y
                // 400 becomes 640, and Y 500 becomes 800, which is clamped to 700.
                clip.Y = Math.Clamp(clip.Y * 1.6, -800, 700);
                clip.X = 0;
            }
        }
        _services.Store.Save(p);
        return p;
    }

    // --- Persistence / navigation ------------------------------------------
    public void Save()
    {
        // Save failures are shown in the status line instead of being thrown to the caller.
        try { _services.Store.Save(Project); }
        catch (Exception ex) { Status = "Couldn't save: " + ex.Message; }
    }

    private async Task SaveThumbnailAsync()
    {
        if (Duration <= 0 || FFmpegMissing) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            // Renders at 1 s or half the duration, whichever is earlier, and gives up after 4 s.
            using var bmp = await _engine.RenderStillAsync(Math.Min(1, Duration / 2), cts.Token);
            // Width is fixed at 480 and height keeps the aspect ratio, so a 1920x1080 frame gives
            // 480x270.
            int w = 480, h = (int)Math.Round(w * (double)bmp.Height / bmp.Width);
            using var small = bmp.Resize(new SKImageInfo(w, h), SKFilterQuality.Medium);
            using var data = small.Encode(SKEncodedImageFormat.Jpeg, 85);
            await File.WriteAllBytesAsync(_services.Store.ThumbnailPath(Project.Id), data.ToArray());
        }
        catch { /* thumbnail is optional */ }
    }

    [RelayCommand]
    private async Task Back()
    {
        // Pauses, cancels the pending autosave, saves now and writes the thumbnail, all before the
        // close callback runs.
        Pause();
        _saveTimer.Stop();
        Save();
        await SaveThumbnailAsync();
        _close();
    }

    /// <summary>
    /// Checked by Present so frames arriving after disposal are dropped.
    /// </summary>
    private bool _disposed;
    public void Dispose()
    {
        // Repeat calls do nothing. Pause and Save run first because _disposed would otherwise make
        // Present drop the final still. The pending still render is then cancelled, and the engine
        // and child view models are released.
        if (_disposed) return;
        Pause();
        _saveTimer.Stop();
        Save();
        _disposed = true;
        _playTimer.Stop();
        _services.Audio.Started -= OnAudioStarted;
        _stillCts?.Cancel();
        _engine.Dispose();
        Ai.Dispose();
        Studio.Dispose();
        Copilot.Dispose();
        Voice.Dispose();
    }
}
