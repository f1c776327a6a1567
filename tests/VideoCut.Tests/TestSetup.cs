using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(VideoCut.Tests.TestSetup))]
// One application and dispatcher for the run: the editor's background work (thumbnails, preview
// frames) may post to the dispatcher after its test has ended, which a per-test reset can't take.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// The tests share one settings file, the stand-ins' environment variables and the local Whisper
// and Piper folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoCut.Tests;

/// <summary>
/// The app's own App class on Avalonia's headless platform, and data folders of the run's own
/// (settings, projects and downloads never touch the user's).
/// </summary>
public static class TestSetup
{
    [ModuleInitializer]
    internal static void IsolateDataFolders()
    {
        var home = Directory.CreateTempSubdirectory("videocut-home-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<VideoCut.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
