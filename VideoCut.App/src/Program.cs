/*
 * Starts the app under the classic desktop lifetime, with platform detection, the Inter font and
 * trace logging of warnings and above.
 */
using Avalonia;
using Avalonia.Logging;

namespace VideoCut.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
