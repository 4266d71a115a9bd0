using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Pellefen;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Pellefen.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pellefen.Tests;

/// <summary>
/// Builds the program's own App for the headless tests, with its preferences in a folder of the test run.
/// </summary>
public static class TestApp
{
    /// <summary>
    /// Tests run one at a time (see the assembly attribute). They share this App and change the
    /// process-wide culture and environment.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        // Set before App is built, so its preferences go to a new folder of this run and not to
        // the user's configuration.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("pellefen-tests").FullName);
        // UseHeadlessDrawing false makes Skia really draw the headless windows.
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .UseReactiveUI();
    }
}
