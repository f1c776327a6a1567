/*
 * Describes one batch export target with a fixed label, format and short-side size, plus a
 * changeable include flag and state text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VideoCut.Core.Media;

namespace VideoCut.App.ViewModels;

public partial class BatchTarget : ObservableObject
{
    /// <summary>
    /// The toolkit generates an Include property from this field that raises change notifications.
    /// </summary>
    [ObservableProperty] private bool _include;
    public required string Label { get; init; }
    public required ExportFormat Format { get; init; }
    /// <summary>
    /// Not required, so it is 0 when an initializer leaves it out.
    /// </summary>
    public int ShortSide { get; init; }
    [ObservableProperty] private string _state = "";
}
