using System;
using Avalonia;
using Velopack;

namespace ShowerManager3;

internal static class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Both callbacks run inside Run, before Avalonia starts, so the flag is settled before it
        // reaches App.
        bool isFirstRun = false;
        VelopackApp.Build()
            .OnFirstRun((version) =>
            {
                isFirstRun = true;
            })
            .OnRestarted((version) =>
            {
                // A restart after an update is treated the same as a first run.
                isFirstRun = true;
            })
            .Run();

        BuildAvaloniaApp(isFirstRun)
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove.
    private static AppBuilder BuildAvaloniaApp(bool isFirstRun)
        => AppBuilder.Configure(() => new App(isFirstRun))
            .UsePlatformDetect()
            .WithInterFont() //uses Inter Variable font
            .LogToTrace();
}
