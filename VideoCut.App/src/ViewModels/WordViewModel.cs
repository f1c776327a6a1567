/*
 * Wraps one transcript word for display, adding a filler flag and a bindable selection state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VideoCut.Core.Ai;

namespace VideoCut.App.ViewModels;

public partial class WordViewModel : ObservableObject
{
    public required TranscriptWord Word { get; init; }
    public string Text => Word.Word;
    public bool IsFiller { get; init; }

    /// <summary>
    /// The toolkit generates an IsSelected property that raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
