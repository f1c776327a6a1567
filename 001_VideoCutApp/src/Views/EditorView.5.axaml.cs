using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VideoCut.App.ViewModels;

namespace VideoCut.App.Views;

public partial class EditorView : UserControl
{
    public EditorView()
    {
        // Builds the controls declared in EditorView.axaml; named controls exist only afterwards.
        AvaloniaXamlLoader.Load(this);
    }
}
