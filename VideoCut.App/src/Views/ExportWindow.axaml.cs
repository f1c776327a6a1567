using Avalonia.Controls;
using VideoCut.App.ViewModels;

namespace VideoCut.App.Views;

/// <summary>The export dialog over an <see cref="ExportViewModel"/>; it closes when the view model asks.</summary>
public partial class ExportWindow : Window
{
    public ExportWindow() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ExportViewModel vm) vm.CloseRequested += Close;
    }
}
