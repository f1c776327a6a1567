/*
 * Closing the window calls the view model's OnClosing, but only when the DataContext is a
 * MainWindowViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using VideoCut.App.ViewModels;

namespace VideoCut.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Closing += (_, _) => (DataContext as MainWindowViewModel)?.OnClosing();
    }
}
