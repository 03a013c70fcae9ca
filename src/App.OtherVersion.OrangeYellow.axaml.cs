/*
 * Holds part of the Avalonia application class: two fixed sets of brushes, one extra accent brush,
 * a diagonal gradient brush built from themed colour resources, and loading of a packaged logo
 * bitmap. The gradient path looks up colour keys in a given resource scope for a given theme
 * variant and turns each into a gradient stop, so the resulting brush depends on which resources
 * that scope can reach. The brush arrays and the accent brush are static immutable instances,
 * built once per process and shared by all users.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Linq;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using ShowerManager3.Views;
using ShowerManager3.Providers;

namespace ShowerManager3;

public partial class App : Application
{
    /// <summary>
    /// The avares scheme addresses a resource embedded in the ShowerManager3 assembly, not a file
    /// on disk.
    /// </summary>
    private const string LogoPath = "avares://ShowerManager3/Assets/Images/logo.png";

    /// <summary>
    /// Eleven opaque colours written as 0xAARRGGBB; the yellow set has the same length, so code
    /// that picks a brush by position can use either array.
    /// </summary>
    private static readonly IBrush[] OrangeThemeBrushes =
    {
        new ImmutableSolidColorBrush(0xFFFF8C00),
        new ImmutableSolidColorBrush(0xFFFF8C00),
        new ImmutableSolidColorBrush(0xFFFFFFFF),
        new ImmutableSolidColorBrush(0xFF303030),
        new ImmutableSolidColorBrush(0xFF151515),
        new ImmutableSolidColorBrush(0xFF000000),
        new ImmutableSolidColorBrush(0xFFFFFFFF),
        new ImmutableSolidColorBrush(0xFF000000),
        new ImmutableSolidColorBrush(0xFFFFA500),
        new ImmutableSolidColorBrush(0xFFFF8C00),
        new ImmutableSolidColorBrush(0xFFFF0000),
    };

    private static readonly IBrush[] YellowThemeBrushes =
    {
        new ImmutableSolidColorBrush(0xFFFFFF00),
        new ImmutableSolidColorBrush(0xFFFFFF00),
        new ImmutableSolidColorBrush(0xFFFFFFFF),
        new ImmutableSolidColorBrush(0xFF303030),
        new ImmutableSolidColorBrush(0xFF151515),
        new ImmutableSolidColorBrush(0xFF000000),
        new ImmutableSolidColorBrush(0xFF000000),
        new ImmutableSolidColorBrush(0xFF000000),
        new ImmutableSolidColorBrush(0xFFFFFF00),
        new ImmutableSolidColorBrush(0xFF9B9B00),
        new ImmutableSolidColorBrush(0xFF696900),
    };

    /// <summary>
    /// A single accent colour, not a full set like the two arrays above.
    /// </summary>
    private static readonly IBrush GreenThemeAccentBrush = new ImmutableSolidColorBrush(0xFF00CD00);

    public override void Initialize()
    {
        // Loads the compiled XAML for this application, which brings in the resources declared
        // there.
        AvaloniaXamlLoader.Load(this);
    }

    // Mirrored diagonal gradient from the theme's stop colours; the reversed form runs 2-1-2 instead of 1-2-3.
    private static LinearGradientBrush CreateThemeGradient(IResourceNode scope, ThemeVariant? theme, bool reversed)
    {
        // Relative points make the diagonal span the painted element's bounds at any size, and
        // Reflect mirrors the pattern beyond those bounds instead of clamping.
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
            SpreadMethod = GradientSpreadMethod.Reflect,
            EndPoint = new RelativePoint(1d, 1d, RelativeUnit.Relative),
        };

        brush.GradientStops.Add(CreateStop(scope, theme, reversed ? "ThemeGradientStop2" : "ThemeGradientStop1", 0d));
        // The stops sit at offsets 0, 0.5 and 1, so the middle key marks the centre and the
        // reversed form is symmetric about it.
        brush.GradientStops.Add(CreateStop(scope, theme, reversed ? "ThemeGradientStop1" : "ThemeGradientStop2", 0.5));
        brush.GradientStops.Add(CreateStop(scope, theme, reversed ? "ThemeGradientStop2" : "ThemeGradientStop3", 1d));
        return brush;
    }

    private static GradientStop CreateStop(IResourceNode scope, ThemeVariant? theme, string colorKey, double offset)
    {
        var stop = new GradientStop();
        // A missing key, or a resource that is not a Color (a brush, for example), leaves the stop
        // at its default colour instead of failing, so the gradient always gets all three stops.
        if (scope.TryGetResource(colorKey, theme, out var value) && value is Color color)
        {
            stop.Color = color;
        }
        stop.Offset = offset;
        return stop;
    }

    private static Bitmap LoadLogo()
    {
        // The asset stream is decoded into the bitmap and then closed; a missing logo asset throws
        // here rather than yielding an empty image.
        using var logo = AssetLoader.Open(new Uri(LogoPath));
        return new Bitmap(logo);
    }
}
