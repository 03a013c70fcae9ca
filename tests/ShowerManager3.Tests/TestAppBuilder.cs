using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using ShowerManager3.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace ShowerManager3.Tests;

/// <summary>
/// Builds App as Program does, on the headless platform.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Each test gets a new App, and with it an empty settings folder of its own.
        var builder = AppBuilder.Configure(() =>
            {
                AppHarness.UseNewConfigFolder();
                return new App(false);
            })
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
        // App builds its window only under a desktop lifetime, as StartWithClassicDesktopLifetime
        // gives it in Program; the headless session sets up the builder without one, so the
        // builder's lifetime is given here.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown });
        return builder;
    }
}
