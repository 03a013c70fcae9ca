using Avalonia;
using System;
using ShowerManager3.Service;
using Avalonia.Threading;

namespace ShowerManager3
{
    /// <summary>
    /// Entry point for the desktop process.
    /// </summary>
    class Program
    {
        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        [STAThread]
        public static void Main(string[] args)
        {
            /* App entrance!!! */

            AppMain.Main();

            // Runs after AppMain.Main and blocks until the desktop lifetime shuts down, so any
            // code after it runs only on exit.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .AfterSetup((builder) =>  { });
    }
}
