/*
 * Starts the main window headlessly and checks it is shown with exactly five pods, named in a
 * fixed order.
 */
using Avalonia.Headless.XUnit;
using Xunit;

namespace ShowerManager3.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Start_OpensMainWindowWithFivePods()
    {
        var window = AppHarness.StartMainWindow();

        Assert.True(window.IsVisible);
        Assert.Equal(["Alpha", "Bravo", "Charlie", "Delta", "Other"],
            AppHarness.PodsOf(window).Select(p => p.vm!.PodName));
    }
}
