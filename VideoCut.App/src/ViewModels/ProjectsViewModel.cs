/*
 * Loads project summaries from the store into cards kept in _all and shows the subset matching
 * SearchText in Projects. Each store change here (rename, duplicate, delete, or an open that
 * failed) calls Refresh, which rebuilds every card and reapplies the search. A loaded or newly
 * created project goes to the host through the _open callback. The FFmpeg banner shows either a
 * download button or a manual hint, depending on whether the installer can install automatically.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.App.Services;
using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Storage;

namespace VideoCut.App.ViewModels;

/// <summary>The projects page: the saved projects, newest first, and the FFmpeg banner.</summary>
public partial class ProjectsViewModel : ObservableObject
{
    private readonly ProjectStore _store;
    private readonly Action<Project> _open;
    /// <summary>
    /// The unfiltered list; IsEmpty reads it, so a search with no match still counts as having
    /// projects.
    /// </summary>
    private List<ProjectCardViewModel> _all = [];

    public ObservableCollection<ProjectCardViewModel> Projects { get; } = [];
    /// <summary>No project is saved at all (a search with no match still shows the list).</summary>
    public bool IsEmpty => _all.Count == 0;

    [ObservableProperty] private string _searchText = "";

    /// <summary>
    /// The banner starts visible only when FFmpeg is missing at construction, and the two derived
    /// flags are refreshed whenever it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanDownloadFfmpeg), nameof(ShowFfmpegHint))]
    private bool _showFfmpegBanner = !FFmpeg.IsAvailable;
    public bool CanDownloadFfmpeg => ShowFfmpegBanner && FFmpegInstaller.CanAutoInstall;
    public bool ShowFfmpegHint => ShowFfmpegBanner && !FFmpegInstaller.CanAutoInstall;
    public string FfmpegHint =>
        "Install FFmpeg with your system's package manager (for example: sudo apt install ffmpeg), or set " +
        "VIDEOCUT_FFMPEG_DIR to the folder that holds ffmpeg and ffprobe, then restart the app.";
    /// <summary>0..100 for the progress bar.</summary>
    [ObservableProperty] private double _ffmpegProgress;
    [ObservableProperty] private bool _isDownloadingFfmpeg;
    [ObservableProperty] private string? _ffmpegStatus;

    /// <summary>Asks before a delete (title, message); a test or another host may answer instead.</summary>
    public Func<string, string, Task<bool>> Confirm { get; set; } = (t, m) => Dialogs.ConfirmAsync(t, m, "Delete", true);
    /// <summary>Asks for a new name (title, current name); null when cancelled.</summary>
    public Func<string, string, Task<string?>> Prompt { get; set; } = Dialogs.PromptAsync;

    public ProjectsViewModel(ProjectStore store, Action<Project> open)
    {
        _store = store;
        _open = open;
        Refresh();
    }

    public void Refresh()
    {
        // Each refresh builds new cards, so thumbnails are read from disk again.
        _all = _store.List().Select(s => new ProjectCardViewModel(s)).ToList();
        // IsEmpty is computed, so its change has to be raised by hand.
        OnPropertyChanged(nameof(IsEmpty));
        ApplySearch();
    }

    partial void OnSearchTextChanged(string value) => ApplySearch();

    private void ApplySearch()
    {
        Projects.Clear();
        // The search is a trimmed, case-insensitive substring match; an empty or blank search
        // keeps every card.
        foreach (var card in _all.Where(c => c.Name.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase)))
            Projects.Add(card);
    }

    [RelayCommand]
    private void NewProject() => _open(_store.Create(new Project().Name));

    [RelayCommand]
    private async Task Open(ProjectCardViewModel card)
    {
        Project project;
        try { project = _store.Load(card.Id); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            await Dialogs.AlertAsync("Couldn't open the project", ex.Message);
            // Only IO and JSON errors are caught; the list is reloaded afterwards so a card for a
            // missing or changed file is brought up to date.
            Refresh();
            return;
        }
        _open(project);
    }

    [RelayCommand]
    private async Task Rename(ProjectCardViewModel card)
    {
        var name = await Prompt("Rename project", card.Name);
        // A cancel, a blank name or the unchanged name leaves the store untouched.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == card.Name) return;
        _store.Rename(card.Id, name.Trim());
        Refresh();
    }

    [RelayCommand]
    private void Duplicate(ProjectCardViewModel card)
    {
        _store.Duplicate(card.Id);
        Refresh();
    }

    [RelayCommand]
    private async Task Delete(ProjectCardViewModel card)
    {
        if (!await Confirm("Delete project", $"Delete \"{card.Name}\"? Its project file and generated media are removed; your imported files stay where they are."))
            return;
        _store.Delete(card.Id);
        Refresh();
    }

    [RelayCommand]
    private async Task DownloadFfmpeg()
    {
        IsDownloadingFfmpeg = true;
        FfmpegStatus = "Downloading FFmpeg…";
        try
        {
            // The installer reports 0..1, scaled here to 0..100; for example 0.42 becomes 42.
            await FFmpegInstaller.InstallAsync(new Progress<double>(v => FfmpegProgress = v * 100));
            FfmpegStatus = null;
            // The banner hides only when FFmpeg is now found; otherwise it stays up.
            ShowFfmpegBanner = !FFmpeg.IsAvailable;
        }
        catch (Exception ex)
        {
            // On failure the banner and its button stay, so the user can try again.
            FfmpegStatus = "Download failed: " + ex.Message;
        }
        finally { IsDownloadingFfmpeg = false; }
    }
}

/// <summary>One project on the projects page.</summary>
public sealed class ProjectCardViewModel
{
    public ProjectCardViewModel(ProjectSummary summary)
    {
        Id = summary.Id;
        Name = summary.Name;
        // Duration goes through Format.Duration, for example 90 seconds as 1:30, and the modified
        // time is shown in local time as day, short month and hours:minutes.
        Subtitle = $"{Format.Duration(summary.Duration)} · {summary.Width}×{summary.Height} · {summary.ModifiedAt.ToLocalTime():d MMM HH:mm}";
        // Without a thumbnail path Thumbnail stays null and HasThumbnail is false.
        if (summary.ThumbnailPath != null)
        {
            // Read into memory so the file is not held open while the editor rewrites it.
            try { Thumbnail = new Bitmap(new MemoryStream(File.ReadAllBytes(summary.ThumbnailPath))); }
            catch (Exception) { /* a broken thumbnail shows the placeholder */ }
        }
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Subtitle { get; }
    public Bitmap? Thumbnail { get; }
    public bool HasThumbnail => Thumbnail != null;
}
