/*
 * Builds the accent resource sets for the application: each factory method returns an unnamed
 * object array of solid brushes, LiveCharts paints, theme-driven gradients and, for two accents, a
 * logo bitmap. The gradients read their colour stops from a resource node for a given theme
 * variant. Initialize stores the executing assembly in a static field, then loads the XAML.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using System;
using Avalonia.Controls.Templates;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Extensions;
using SkiaSharp;
using System.Reflection;
using System.Text.Json;
using Avalonia.Animation;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore;
using Avalonia;
using Avalonia.Markup.Xaml;

namespace ShowerManager3;

public partial class App : Application
{
    /// <summary>
    /// Null until Initialize runs; it is assigned there and nowhere else in this class.
    /// </summary>
    static Assembly _assembly;

    public override void Initialize()
    {
        // Stored before the XAML load, so the field is already set while the markup is being
        // loaded.
        _assembly = Assembly.GetExecutingAssembly();
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The value is packed as 0xAARRGGBB, so 0xFF303030 is a fully opaque grey with alpha FF.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// A six-digit string such as "#101010" carries no alpha and parses as opaque; a malformed
    /// string makes SKColor.Parse throw.
    /// </summary>
    private static SolidColorPaint ChartPaint(string hex) => new SolidColorPaint { Color = SKColor.Parse(hex) };

    /// <summary>
    /// The avares URI is resolved through AssetLoader, which throws if no asset exists at that
    /// path.
    /// </summary>
    private static Bitmap LoadBitmap(string uri) => new Bitmap(AssetLoader.Open(new Uri(uri)));

    private static Color StopColor(IResourceNode resources, ThemeVariant? theme, string key)
    {
        // A missing key, or a value that is not a Color, yields default (transparent black)
        // instead of an exception, so the gradient still builds.
        return resources.TryGetResource(key, theme, out var value) && value is Color color ? color : default;
    }

    private static LinearGradientBrush ThemeGradient(IResourceNode resources, ThemeVariant? theme, string startStop, string middleStop, string endStop)
    {
        // Relative points run the gradient from top-left to bottom-right at any element size, and
        // Reflect mirrors it beyond those ends.
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            SpreadMethod = GradientSpreadMethod.Reflect,
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        brush.GradientStops.Add(new GradientStop(StopColor(resources, theme, startStop), 0));
        brush.GradientStops.Add(new GradientStop(StopColor(resources, theme, middleStop), 0.5));
        brush.GradientStops.Add(new GradientStop(StopColor(resources, theme, endStop), 1));
        return brush;
    }

    /// <summary>
    /// Fifteen entries whose meaning rests only on position; the second gradient reverses the stop
    /// order (2, 1, 2), so it is symmetric about its midpoint.
    /// </summary>
    private static object[] CreateRedAccentResources(IResourceNode resources, ThemeVariant? theme) => new object[]
    {
        ChartPaint("#101010"),
        Solid(0xFFFF0000),
        Solid(0xFFFFFFFF),
        Solid(0xFF8B0000),
        Solid(0xFF303030),
        Solid(0xFF151515),
        Solid(0xFFFFFFFF),
        Solid(0xFF000000),
        Solid(0xFFFFFFFF),
        Solid(0xFFFFFFFF),
        Solid(0xFFCD5C5C),
        Solid(0xFFFF0000),
        ThemeGradient(resources, theme, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3"),
        ThemeGradient(resources, theme, "ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2"),
        LoadBitmap("avares://ShowerManager3/Assets/Images/logo.png")
    };

    /// <summary>
    /// Fourteen entries with no chart paint at the front, ending with the logo_noir bitmap.
    /// </summary>
    private static object[] CreateOrangeAccentResources(IResourceNode resources, ThemeVariant? theme) => new object[]
    {
        Solid(0xFFFFA500),
        Solid(0xFF000000),
        Solid(0xFFFFFFFF),
        Solid(0xFF303030),
        Solid(0xFF151515),
        Solid(0xFFFFFFFF),
        Solid(0xFFFFFFFF),
        Solid(0xFF000000),
        Solid(0xFFFFFFFF),
        Solid(0xFFFF8C00),
        Solid(0xFF000000),
        ThemeGradient(resources, theme, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3"),
        ThemeGradient(resources, theme, "ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2"),
        LoadBitmap("avares://ShowerManager3/Assets/Images/logo_noir.png")
    };

    /// <summary>
    /// Fourteen entries that begin with two chart paints and end with a single gradient, with no
    /// bitmap.
    /// </summary>
    private static object[] CreateGreyAccentResources(IResourceNode resources, ThemeVariant? theme) => new object[]
    {
        ChartPaint("#32CD32"),
        ChartPaint("#101010"),
        Solid(0xFF373737),
        Solid(0xFF373737),
        Solid(0xFF696969),
        Solid(0xFF050505),
        Solid(0xFF101010),
        Solid(0xFFFFFFFF),
        Solid(0xFFFFFFFF),
        Solid(0xFF000000),
        Solid(0xFF202020),
        Solid(0xFF404040),
        Solid(0xFF606060),
        ThemeGradient(resources, theme, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3")
    };
}
