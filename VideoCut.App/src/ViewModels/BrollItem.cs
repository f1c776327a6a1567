/*
 * Holds one B-roll suggestion: timing and reason text fixed at creation, plus prompt, selection
 * and state that notify bindings when changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VideoCut.App.ViewModels;

/// <summary>One B-roll suggestion the user can select.</summary>
public partial class BrollItem : ObservableObject
{
    public required double Start { get; init; }
    public required double Duration { get; init; }

    public required string Why { get; init; }
    public required string TimeText { get; init; }

    [ObservableProperty] private string _prompt = "";
    [ObservableProperty] private bool _selected = true;
    [ObservableProperty] private string _state = "";
}
