using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.App.Services;
using VideoCut.Core;
using VideoCut.Core.Model;
using VideoCut.Core.Speech;

namespace VideoCut.App.ViewModels;

/// <summary>
/// The window shows one page at a time: the projects page, or the editor on one project.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    private readonly AppServices _services;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))]
    private ObservableObject _currentPage;

    public string Title => CurrentPage is EditorViewModel editor ? $"{editor.ProjectName} – {AppInfo.Name}" : AppInfo.Name;

    public MainWindowViewModel(AppServices services)
    {
        _services = services;
        _currentPage = new ProjectsViewModel(services.Store, Open);
    }

    private void Open(Project project)
    {
        var editor = new EditorViewModel(_services, project, CloseEditor);
        editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(EditorViewModel.ProjectName)) OnPropertyChanged(nameof(Title));
        };
        CurrentPage = editor;
    }

    /// <summary>The editor's Back: it has saved already; the projects page lists it with its new thumbnail.</summary>
    private void CloseEditor()
    {
        (CurrentPage as EditorViewModel)?.Dispose();
        CurrentPage = new ProjectsViewModel(_services.Store, Open);
    }

    /// <summary>The window is closing: the open project is saved.</summary>
    public void OnClosing() => (CurrentPage as EditorViewModel)?.Dispose();
}

/// <summary>One generated scene, shown in the storyboard list.</summary>
public partial class SceneItem : ObservableObject
{
    public required int Number { get; init; }
    [ObservableProperty] private string _narration = "";
    [ObservableProperty] private string _visual = "";
    [ObservableProperty] private int _seconds = 5;
    [ObservableProperty] private string _state = "";
    /// <summary>Draw the scene's first frame with the image model before the video is made.</summary>
    [ObservableProperty] private bool _useImage = true;
}

/// <summary>One row of the voices list: a model the user might download.</summary>
public partial class VoiceRow : ObservableObject
{
    public required VoiceInfo Voice { get; init; }
    /// <summary>
    /// CanDownload is computed, so both flags must raise its change notice, or the download button
    /// would not refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanDownload))]
    private bool _installed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanDownload))]
    private bool _downloading;

    public string Label => Voice.Name + (Voice.Quality.Length > 0 ? " · " + Voice.Quality : "");
    /// <summary>
    /// Decimal megabytes rounded to whole numbers: 63,200,000 bytes shows "63 MB". A size of zero
    /// shows nothing.
    /// </summary>
    public string Size => Voice.SizeBytes > 0 ? $"{Voice.SizeBytes / 1_000_000.0:0} MB" : "";
    public bool CanDownload => !Installed && !Downloading;
}
