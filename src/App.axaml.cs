/*
 * Starts the desktop app by loading saved settings, applying the scheduled profile and theme, and
 * restoring session data before it builds, sizes and shows the main window. Settings must load
 * first, because the theme, the topmost flag and the window geometry all read from the settings
 * service's Current. If loading settings fails, the error is logged and startup continues. Any
 * other failure is logged and ends startup.
 */
using System;
using ShowerManager3.Services;
using ShowerManager3.Themes;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;

namespace ShowerManager3;

public partial class App : Application
{
    /// <summary>
    /// Handed to both the view model and the window, so each can tell whether this is the first
    /// launch.
    /// </summary>
    private readonly bool _isFirstRun;

    public App(bool isFirstRun)
    {
        _isFirstRun = isFirstRun;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// This is async void to fit the void override, so the outer catch is what handles exceptions
    /// thrown after an await here.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        try
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var settingsService = new JsonSettingsService();
                try
                {
                    await settingsService.LoadAsync();
                    // Because saveChanges is false, startup applies the scheduled profile without
                    // writing settings back.
                    await settingsService.ApplyScheduledProfileAsync(null, saveChanges: false);
                    // Apply theme early to avoid flash
                    var selectedTheme = settingsService.Current.PersistentTheme
                        ? settingsService.Current.DefaultTheme
                        : settingsService.Current.Theme;
                    // When PersistentTheme is set, DefaultTheme is used instead of the last-used
                    // Theme.
                    RequestedThemeVariant = ThemeCatalog.GetVariant(selectedTheme);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }

                var sessionDataService = new JsonSessionDataService();
                // A null result falls back to an empty SessionData.
                var sessionData = await sessionDataService.LoadAsync() ?? new SessionData();

                var mainWindowViewModel = new MainWindowViewModel(settingsService, _isFirstRun);
                desktop.MainWindow = new MainWindow
                {
                    DataContext = mainWindowViewModel,
                    SessionDataService = sessionDataService,
                    SessionData = sessionData,
                    Topmost = settingsService.Current.AlwaysOnTop,
                    IsFirstRun = _isFirstRun
                };

                var width = settingsService.Current.WindowWidth;
                var height = settingsService.Current.WindowHeight;

                if (settingsService.Current.RememberWindowPosition)
                {
                    // Both sizes must be positive, so a saved 0×600 keeps the default size.
                    if (width > 0 && height > 0)
                    {
                        desktop.MainWindow.Height = height;
                        desktop.MainWindow.Width = width;
                    }
                    // Both coordinates must be above zero, so a saved X of 0 or a negative X
                    // leaves the position unset.
                    if (settingsService.Current is { WindowX: > 0, WindowY: > 0 })
                    {
                        desktop.MainWindow.Position = new PixelPoint(settingsService.Current.WindowX, settingsService.Current.WindowY);
                    }
                }
                else
                {
                    desktop.MainWindow.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;
                }
                desktop.MainWindow.Show();
            }

            // This also runs when the lifetime is not a classic desktop one.
            base.OnFrameworkInitializationCompleted();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
}
