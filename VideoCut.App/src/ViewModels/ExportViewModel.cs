/*
 * Drives an export dialog that renders a deep clone of the editor's project, taken when the view
 * model is built, to one file or to several batch targets. The bound properties choose format,
 * resolution, quality and destination, and Jobs turns them into a list of output paths with
 * options. Export checks the snapshot and folders, then awaits Exporter.ExportAsync once per job,
 * in order, with one shared cancellation token that Cancel can trip. Per-job progress is folded
 * into an overall percentage and time estimate. On success the folder used is saved to settings as
 * the next default.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.App.Services;
using VideoCut.Core.Media;
using VideoCut.Core.Storage;

namespace VideoCut.App.ViewModels;

public partial class ExportViewModel : ObservableObject
{
    private readonly EditorViewModel _editor;
    /// <summary>
    /// Every size, duration, validation check and render reads this copy, never the live
    /// editor.Project.
    /// </summary>
    private readonly VideoCut.Core.Model.Project _snapshot;
    /// <summary>
    /// Non-null only while Export runs: it is created before the first job and disposed and cleared
    /// in Export's finally block.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// SelectedFormat casts this index straight to ExportFormat, so FormatNames must stay in enum
    /// order; each change also rewrites OutputPath's extension.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SizeText), nameof(IsVideo))]
    private int _formatIndex; // 0 = MP4 video, 1 = MP3 audio, 2 = WAV audio

    [ObservableProperty]
    private bool _normalizeLoudness;

    /// <summary>Export the video to several resolutions / formats at once (one file each).</summary>
    [ObservableProperty] private bool _isBatch;
    /// <summary>
    /// Destination folder for batch runs; it starts at the same default directory as OutputPath.
    /// </summary>
    [ObservableProperty] private string _batchFolder;
    /// <summary>
    /// Include picks which targets a batch renders (two are ticked by default), and Export writes
    /// each target's State as it goes.
    /// </summary>
    public List<BatchTarget> BatchTargets { get; } = new()
    {
        new BatchTarget { Label = "1080p MP4", Format = ExportFormat.Video, ShortSide = 1080, Include = true },
        new BatchTarget { Label = "720p MP4", Format = ExportFormat.Video, ShortSide = 720, Include = true },
        new BatchTarget { Label = "2160p (4K) MP4", Format = ExportFormat.Video, ShortSide = 2160 },
        new BatchTarget { Label = "480p MP4", Format = ExportFormat.Video, ShortSide = 480 },
        new BatchTarget { Label = "MP3 audio", Format = ExportFormat.Mp3 },
        new BatchTarget { Label = "WAV audio", Format = ExportFormat.Wav }
    };

    /// <summary>
    /// Indexes Exporter.ResolutionPresets; readers floor it at 0 because an unselected combo box
    /// reports -1.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SizeText))]
    private int _resolutionIndex;

    /// <summary>
    /// Cast directly to ExportQuality in Jobs, so QualityNames must follow that enum's order.
    /// </summary>
    [ObservableProperty]
    private int _qualityIndex = 1; // standard

    [ObservableProperty]
    private string _outputPath;

    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isExporting;
    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isError;

    public static string[] ResolutionNames { get; } = Exporter.ResolutionPresets.Select(r => r.Label).ToArray();
    public static string[] QualityNames { get; } = { "Draft (fast, small)", "Standard", "High (slow, large)" };
    public static string[] FormatNames { get; } = { "MP4 video (H.264 + AAC)", "MP3 audio", "WAV audio" };

    public bool IsVideo => FormatIndex == 0;
    /// <summary>
    /// Clamping maps an out-of-range index such as -1 to 0, which is MP4 video.
    /// </summary>
    private ExportFormat SelectedFormat => (ExportFormat)Math.Clamp(FormatIndex, 0, 2);

    /// <summary>
    /// Any format other than Mp3 or Wav gets ".mp4".
    /// </summary>
    private static string Ext(ExportFormat f) => f switch { ExportFormat.Mp3 => ".mp3", ExportFormat.Wav => ".wav", _ => ".mp4" };

    partial void OnFormatIndexChanged(int value)
    {
        // ChangeExtension swaps the existing extension, so "clip.mp4" becomes "clip.mp3" when MP3
        // is picked.
        OutputPath = Path.ChangeExtension(OutputPath, Ext(SelectedFormat));
    }

    public ExportViewModel(EditorViewModel editor)
    {
        _editor = editor;
        _snapshot = ProjectSerializer.DeepClone(editor.Project);
        // Default folder: the last export folder, else My Videos, else the user profile if that
        // lookup comes back empty.
        var defaultDir = editor.Services.Settings.LastExportDir
                         ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (string.IsNullOrEmpty(defaultDir))
            defaultDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Sets the backing field directly, without change notification, and always starts with
        // ".mp4" because FormatIndex starts at 0.
        _outputPath = Path.Combine(defaultDir, SafeName(_snapshot.Name) + ExportTargetMp4);
        _batchFolder = defaultDir;
    }

    const string ExportTargetMp4 = ".mp4";

    static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Every invalid file-name character becomes '_', and the result is trimmed.
        var clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // A name that is empty after trimming falls back to "export".
        return clean.Length == 0 ? "export" : clean;
    }

    /// <summary>
    /// Raised again whenever FormatIndex or ResolutionIndex changes, through
    /// NotifyPropertyChangedFor.
    /// </summary>
    public string SizeText
    {
        get
        {
            if (IsVideo)
            {
                var (w, h) = Exporter.SizeFor(_snapshot, Exporter.ResolutionPresets[Math.Max(0, ResolutionIndex)].ShortSide);
                return $"{w}×{h} · {_snapshot.Fps:0.##} fps · {Format.Duration(_snapshot.Duration)} · MP4 (H.264 + AAC)";
            }
            return $"{Format.Duration(_snapshot.Duration)} · {FormatNames[FormatIndex]} · 48 kHz stereo";
        }
    }

    [RelayCommand]
    private async Task Browse()
    {
        // A batch needs only a folder, because Jobs builds each file name itself.
        if (IsBatch)
        {
            var dir = await Dialogs.PickFolderAsync("Export to folder", BatchFolder);
            if (dir is not null)
                BatchFolder = dir;
        }
        else
        {
            var ext = Ext(SelectedFormat);
            var path = SelectedFormat == ExportFormat.Video
                ? await Dialogs.PickSaveVideoAsync(Path.GetFileName(OutputPath), Path.GetDirectoryName(OutputPath))
                : await Dialogs.PickSaveFileAsync("Export audio", Path.GetFileName(OutputPath), Path.GetDirectoryName(OutputPath),
                                                  FormatNames[FormatIndex], ext.TrimStart('.'));
            if (path is not null)
                OutputPath = path.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? path : path + ext;
        }
    }

    /// <summary>
    /// Each job pairs its options with the batch target it came from, or with null for a single
    /// export, so Export knows whether to update a target's State.
    /// </summary>
    private List<(BatchTarget? target, ExportOptions options)> Jobs()
    {
        var quality = (ExportQuality)QualityIndex;
        if (!IsBatch)
        {
            // Floored at 0 like SizeText, since a combo box with no selection reports -1.
            var (w, h) = Exporter.SizeFor(_snapshot, Exporter.ResolutionPresets[Math.Max(0, ResolutionIndex)].ShortSide);
            return new List<(BatchTarget?, ExportOptions)>
            {
                (null, new ExportOptions(OutputPath, w, h, quality)
                { Format = SelectedFormat, NormalizeLoudness = NormalizeLoudness })
            };
        }
        var name = SafeName(_snapshot.Name);
        // Only ticked targets become jobs; an empty list makes Export report that nothing is
        // selected.
        return BatchTargets.Where(t => t.Include).Select(t =>
        {
            var (w, h) = Exporter.SizeFor(_snapshot, t.ShortSide);
            // The suffix is the shorter side of the computed frame, so a 1920×1080 result becomes
            // " 1080p" and video targets get distinct names; audio files differ only by extension.
            var suffix = t.Format == ExportFormat.Video ? $" {Math.Min(w, h)}p" : "";
            var path = System.IO.Path.Combine(BatchFolder, name + suffix + Ext(t.Format));
            return ((BatchTarget?)t, new ExportOptions(path, w, h, quality) { Format = t.Format, NormalizeLoudness = NormalizeLoudness });
        }).ToList();
    }

    [RelayCommand]
    private async Task Export()
    {
        // Ignores a second Export command while one is already running.
        if (IsExporting) return;
        if (_snapshot.Duration <= 0) { Fail("The timeline is empty — add some clips first."); return; }
        // the snapshot keeps the source paths from when the project was opened — warn now rather than
        // burning minutes of CPU to produce a file that cannot contain the material
        var missing = _snapshot.Media.Where(m => !File.Exists(m.Path)
                                                 && _snapshot.AllClips().Any(x => x.Clip.MediaId == m.Id)).ToList();
        // Only media that some clip on the timeline uses counts; missing files that no clip uses
        // do not block the export.
        if (missing.Count > 0)
        {
            Fail("Missing source files:\n" + string.Join("\n", missing.Select(m => m.Path)));
            return;
        }
        try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(OutputPath))!); }
        catch (Exception e) { Fail(e.Message); return; }
        var jobs = Jobs();
        if (jobs.Count == 0) { Fail("Tick at least one format to export."); return; }
        try
        {
            // All output folders are created before any rendering, so a folder error stops the
            // export before any time is spent.
            foreach (var (_, o) in jobs) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(o.OutputPath))!);
        }
        catch (Exception e) { Fail(e.Message); return; }

        _cts = new CancellationTokenSource();
        IsExporting = true;
        IsDone = false;
        IsError = false;
        Progress = 0;
        Status = "Rendering…";
        var started = DateTime.UtcNow;
        // Clears State left over from a previous run.
        foreach (var t in BatchTargets) t.State = "";
        try
        {
            for (int i = 0; i < jobs.Count; i++)
            {
                var (target, options) = jobs[i];
                // The for variable is shared across iterations, so the progress callback captures
                // this copy to keep the job's own index.
                var index = i;
                var prefix = jobs.Count > 1 ? $"{index + 1}/{jobs.Count} · " : "";
                if (target is not null) target.State = "Rendering…";
                // Jobs are awaited one after another, and all of them share the same token.
                await Exporter.ExportAsync(_snapshot, options,
                    new Progress<double>(v =>
                    {
                        if (!IsExporting || IsDone) return; // a late report could land after completion
                        // Maps job progress onto the whole run: the second of 3 jobs at v = 0.5
                        // gives (1 + 0.5) / 3 = 50%.
                        var overall = (index + v) / jobs.Count;
                        Progress = overall * 100;
                        var elapsed = DateTime.UtcNow - started;
                        // Extrapolates from the rate so far: 30 s elapsed at 25% gives 30 / 0.25 ×
                        // 0.75 = 90 s left; below 2% no estimate is shown.
                        var eta = overall > 0.02 ? TimeSpan.FromSeconds(elapsed.TotalSeconds / overall * (1 - overall)) : (TimeSpan?)null;
                        Status = eta.HasValue
                            ? $"{prefix}Rendering… {overall:P0} · about {Format.Duration(eta.Value.TotalSeconds)} left"
                            : $"{prefix}Rendering… {overall:P0}";
                    }), _cts.Token);
                if (target is not null) target.State = "Done";
            }
            IsDone = true;
            // Show in Folder and the remembered folder refer to real output: in a batch that is
            // BatchFolder. OutputPath keeps the single file's path, so a later single export never
            // writes over a batch file under another format's name.
            Status = jobs.Count == 1
                ? $"Exported in {Format.Duration((DateTime.UtcNow - started).TotalSeconds)} → {jobs[0].options.OutputPath}"
                : $"Exported {jobs.Count} files in {Format.Duration((DateTime.UtcNow - started).TotalSeconds)} → {BatchFolder}";
            // The folder is remembered only after every job has succeeded.
            _editor.Services.Settings.LastExportDir = IsBatch ? BatchFolder : Path.GetDirectoryName(OutputPath);
            _editor.Services.SaveSettings();
        }
        catch (OperationCanceledException)
        {
            // IsDone stays false, and an interrupted target keeps its "Rendering…" State.
            Status = "Export cancelled.";
        }
        catch (Exception e)
        {
            Fail(e.Message);
        }
        finally
        {
            // Runs after success, cancellation or failure alike, so a new export can start.
            IsExporting = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Marks the dialog as failed; callers that run before rendering starts simply return after
    /// calling it.
    /// </summary>
    private void Fail(string message)
    {
        IsError = true;
        Status = message;
    }

    [RelayCommand]
    private void Cancel()
    {
        // The same command stops a running export or, when idle, asks for the dialog to close.
        if (IsExporting)
            _cts?.Cancel();
        else
            CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void ShowInFolder()
    {
        // Opens the batch folder after a batch export, otherwise the single output file's
        // location.
        Dialogs.RevealInFileManager(IsBatch ? BatchFolder : OutputPath);
    }

    /// <summary>
    /// Raised by Cancel only when no export is running.
    /// </summary>
    public event Action? CloseRequested;
}
