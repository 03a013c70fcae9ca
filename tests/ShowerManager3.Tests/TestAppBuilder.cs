using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using ShowerManager3.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
// One application for the whole run; each test starts its own window (AppHarness).
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace ShowerManager3.Tests;

/// <summary>
/// Builds App as Program does, on the headless platform.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        AppHarness.UseNewConfigFolder();
        var builder = AppBuilder.Configure(() => new App(false))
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
