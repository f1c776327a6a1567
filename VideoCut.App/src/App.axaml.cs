/*
 * Creates the shared services, hands them to the main window's view model, and sets that window as
 * the desktop main window; the services are disposed when shutdown is requested.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using VideoCut.App.Services;
using VideoCut.App.ViewModels;
using VideoCut.App.Views;

namespace VideoCut.App;

/// <summary>
/// 应用入口。组装服务并启动主窗口。
/// </summary>
public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a window, so under any other lifetime no services
        // are created.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            var services = AppServices.Create();
            var vm = new MainWindowViewModel(services);
            var window = new MainWindow { DataContext = vm };
            lifetime.MainWindow = window;
            lifetime.ShutdownRequested += (_, _) => services.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
