/*
 * Builds the main window on desktop startup and fills resource dictionaries with theme resources:
 * a logo bitmap, diagonal gradient brushes and numbered solid brushes. Each Add*Theme method calls
 * AddThemeResources with its own colour table. The gradients read stop colours already stored in
 * the dictionary, so those colour keys must be present before these methods run.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ShowerManager3;

public partial class App : Application
{
    private const string LogoUri = "avares://ShowerManager3/Assets/Images/logo.png";

    /// <summary>
    /// Entry i becomes resource "ThemeBrush" + (i + 1), so the order of entries fixes which brush
    /// key gets which colour.
    /// </summary>
    private static readonly uint[] SkyThemeBrushes =
    {
        0xFFFFFFFF, 0xFF00BFFF, 0xFFFFFFFF, 0xFF303030, 0xFF151515, 0xFF000000,
        0xFFFFFFFF, 0xFF000000, 0xFF5F9EA0, 0xFF00BFFF, 0xFF0000FF,
    };

    private static readonly uint[] RedThemeBrushes =
    {
        0xFFFF0000, 0xFFFF0000, 0xFF8B0000, 0xFF303030, 0xFF151515, 0xFF000000,
        0xFF000000, 0xFFFFFFFF, 0xFFFF0000, 0xFF8B0000, 0xFF000000,
    };

    private static readonly uint[] BlueThemeBrushes =
    {
        0xFF0000FF, 0xFF0000FF, 0xFF00BFFF, 0xFF303030, 0xFF151515, 0xFF000000,
        0xFF000000, 0xFFFFFFFF, 0xFF6495ED, 0xFF1E4E9B, 0xFF00008B,
    };

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window; other lifetimes skip straight to
        // the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _mainWindow = new MainWindow
            {
                DataContext = new ViewModels.MainWindowViewModel(),
            };
            desktop.MainWindow = _mainWindow;
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void AddSkyTheme(IResourceDictionary theme)
    {
        AddThemeResources(theme, SkyThemeBrushes);
    }

    private static void AddRedTheme(IResourceDictionary theme)
    {
        // The Red and Blue themes also set a background gradient running stops 1, 2, 3; the Sky
        // theme sets none.
        theme["ThemeBackgroundGradient"] = CreateThemeGradient(theme, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3");
        AddThemeResources(theme, RedThemeBrushes);
    }

    private static void AddBlueTheme(IResourceDictionary theme)
    {
        theme["ThemeBackgroundGradient"] = CreateThemeGradient(theme, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3");
        AddThemeResources(theme, BlueThemeBrushes);
    }

    private static void AddThemeResources(IResourceDictionary theme, uint[] brushColors)
    {
        // The accent gradient has stop 2 at both ends and stop 1 in the middle.
        theme["ThemeAccentGradient"] = CreateThemeGradient(theme, "ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2");
        // The `using` disposes the asset stream when the method returns.
        using var logo = AssetLoader.Open(new Uri(LogoUri));
        theme["ThemeLogo"] = new Bitmap(logo);

        for (var i = 0; i < brushColors.Length; i++)
        {
            // For example, i = 0 stores the first colour under "ThemeBrush1".
            theme["ThemeBrush" + (i + 1)] = new ImmutableSolidColorBrush(brushColors[i]);
        }
    }

    private static LinearGradientBrush CreateThemeGradient(IResourceDictionary theme, string startKey, string middleKey, string endKey)
    {
        // Relative points (0,0) to (1,1) run the gradient corner to corner of the painted area,
        // and Reflect mirrors it past either end.
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            SpreadMethod = GradientSpreadMethod.Reflect,
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        };

        brush.GradientStops.Add(CreateGradientStop(theme, startKey, 0));
        brush.GradientStops.Add(CreateGradientStop(theme, middleKey, 0.5));
        brush.GradientStops.Add(CreateGradientStop(theme, endKey, 1));

        return brush;
    }

    private static GradientStop CreateGradientStop(IResourceDictionary theme, string colorKey, double offset)
    {
        var stop = new GradientStop();
        // A key that is missing or not a Color leaves the stop with its default colour instead of
        // throwing.
        if (theme.TryGetResource(colorKey, null, out var value) && value is Color color)
        {
            stop.Color = color;
        }
        stop.Offset = offset;
        return stop;
    }
}
