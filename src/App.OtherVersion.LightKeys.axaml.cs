/*
 * Handles application startup. It loads the XAML resources and points each generic theme key at
 * its light variant. After the framework finishes initializing, and only under a classic desktop
 * lifetime, it removes Avalonia's data-annotation validators and opens the main window with a view
 * model built from an AppPaths instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using System.Linq;
using Avalonia.Markup.Xaml.Styling;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using Avalonia.Media;

namespace ShowerManager3;

public partial class App : Application
{
      public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // These copies must run after Load, because the keys ending in Light only exist once the
        // XAML has been loaded. Views that use the generic keys then get the light values.
        var res = this.Resources;
        res["ThemeBgPrimaryBrush"] = res["ThemeBgPrimaryBrushLight"];
        res["ThemeBgSecondaryBrush"] = res["ThemeBgSecondaryBrushLight"];
        res["ThemeBgTertiaryBrush"] = res["ThemeBgTertiaryBrushLight"];
        res["ThemeBgRowBrush"] = res["ThemeBgRowBrushLight"];
        res["ThemeBgRowAltBrush"] = res["ThemeBgRowAltBrushLight"];
        res["ThemeBorderMutedColor"] = res["ThemeBorderMutedColorLight"];
        res["ThemeForegroundBrush"] = res["ThemeForegroundBrushLight"];
        res["ThemeMutedTextBrush"] = res["ThemeMutedTextBrushLight"];
        res["ThemeOpBorderBrush"] = res["ThemeOpBorderBrushLight"];
        res["ThemeOpHoverBrush"] = res["ThemeOpHoverBrushLight"];
        res["ThemeOpActiveBrush"] = res["ThemeOpActiveBrushLight"];
        res["ThemeAccentBrush"] = res["ThemeAccentBrushLight"];
    }


    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Avoid duplicate validations from both Avalonia and the CommunityToolkit. 
            // More info: https://docs.avaloniaui.net/docs/guides/development-guides/data-validation#manage-validationplugins
            DisableAvaloniaDataAnnotationValidation();

            // Other lifetime types skip this whole block, so no main window or view model is
            // created for them.
            var paths = new AppPaths();
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(paths),
            };
        }

        // The base call comes after MainWindow is assigned, so the framework sees the window that
        // was just set.
        base.OnFrameworkInitializationCompleted();
    }


    private static void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            // Removing items while still enumerating the lazy OfType query would throw
            // InvalidOperationException, which is why the matches are first copied with ToArray.
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
