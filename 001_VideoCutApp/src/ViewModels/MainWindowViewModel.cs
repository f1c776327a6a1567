using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.Core.Speech;

namespace VideoCut.App.ViewModels;

/// <summary>One generated scene, shown in the storyboard list.</summary>
public partial class SceneItem : ObservableObject
{
    public required int Number { get; init; }
    [ObservableProperty] private string _narration = "";
    [ObservableProperty] private string _visual = "";
    [ObservableProperty] private int _seconds = 5;
    [ObservableProperty] private string _state = "";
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
