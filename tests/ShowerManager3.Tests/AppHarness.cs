using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using NAudio.CoreAudioApi;
using ShowerManager3.Views;

namespace ShowerManager3.Tests;

/// <summary>
/// Starts the window the way Program does (App.OnFrameworkInitializationCompleted under a desktop
/// lifetime, see TestAppBuilder), and pumps the dispatcher.
/// </summary>
public static class AppHarness
{
    public static string ConfigFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ShowerManager3");

    /// <summary>
    /// Points the application-data folder (XDG_CONFIG_HOME here) at a new temporary folder.
    /// </summary>
    public static void UseNewConfigFolder()
    {
        var configHome = Directory.CreateTempSubdirectory("ShowerManager3.Tests.").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        Directory.CreateDirectory(ConfigFolder);
    }

    /// <summary>
    /// Starts App again as Program does, on a new empty settings folder, closing the window of
    /// the test before; returns the new window once its pods are built.
    /// </summary>
    public static MainWindow StartMainWindow()
    {
        UseNewConfigFolder();
        return Start();
    }

    /// <summary>
    /// Starts App again as Program does, on the same settings folder (after prepare has written
    /// to it), like a new run of the program.
    /// </summary>
    public static MainWindow Restart(Action<string>? prepare = null)
    {
        prepare?.Invoke(ConfigFolder);
        return Start();
    }

    private static MainWindow Start()
    {
        var lifetime = (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        // The window of the run before is closed first, as a user closes it, so its timers and
        // sounds end.
        var old = lifetime.MainWindow;
        if (old != null)
        {
            old.Close();
            // What the old window still had under way (a theme switch waits 250 ms) ends first.
            Pump(400);
        }
        lifetime.MainWindow = null;
        // The sound device's level and mute outlive a window: each start finds it at 50 %, unmuted.
        using (var enumerator = new MMDeviceEnumerator())
        using (var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
        {
            device.AudioEndpointVolume.Mute = false;
            device.AudioEndpointVolume.MasterVolumeLevelScalar = 0.5f;
        }
        ((App)Application.Current).OnFrameworkInitializationCompleted();
        var window = WaitFor(() => lifetime.MainWindow is MainWindow w && w != old ? w : null);
        WaitFor(() => window.Pod5Content.Content as Pods);
        return window;
    }

    /// <summary>Closes the window as a user does and waits until it is closed.</summary>
    public static void CloseAndWait(Window window)
    {
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Close();
        WaitUntil(() => closed);
    }

    public static T WaitFor<T>(Func<T?> probe, int timeoutMs = 10000) where T : class
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } value) return value;
            Thread.Sleep(10);
        }
        throw new TimeoutException("The expected state was not reached.");
    }

    public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000) =>
        WaitFor(() => condition() ? "" : null, timeoutMs);

    /// <summary>Lets timers and queued jobs run for the given time.</summary>
    public static void Pump(int milliseconds)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < milliseconds)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    public static IEnumerable<Pods> PodsOf(MainWindow window) =>
        new[] { window.Pod1Content, window.Pod2Content, window.Pod3Content, window.Pod4Content, window.Pod5Content }
            .Select(c => (Pods)c.Content!);
}
