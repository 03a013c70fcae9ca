/*
 * Builds the desktop window at startup and adds code-built resources to three custom dark theme
 * variants. Initialize loads the XAML first, then AddThemeResources fills each variant's
 * dictionary with gradients, a logo bitmap and numbered solid brushes from a colour table. The
 * gradient stop colours are looked up by key, so those keys must exist in the variant's dictionary
 * or in the application resources. OnFrameworkInitializationCompleted turns off the
 * data-annotations binding validator, creates the view model and window, and maps host boot
 * statuses onto the splash view model's flags.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using System.Linq;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using ActualHost = ShowerManager3.Host; // wire controller to actual host classes

namespace ShowerManager3;

/// <summary>
/// Avalonia application entry-point. Loads theme resources and wires the
/// <see cref="Host"/> controller boot stream into the <see cref="ShowerManagerPageViewModel"/>.
/// </summary>
public partial class App : Application
{
    private const string LogoUri = "avares://ShowerManager3/Assets/Images/logo.png";

    /// <summary>
    /// Each variant names Dark as its parent, so a key missing from its own dictionary is looked up
    /// in the Dark resources.
    /// </summary>
    private static readonly ThemeVariant PinkTheme = new("Pink", ThemeVariant.Dark);
    private static readonly ThemeVariant OrangeTheme = new("Orange", ThemeVariant.Dark);
    private static readonly ThemeVariant GreenTheme = new("Green", ThemeVariant.Dark);

    /// <summary>
    /// Entry i becomes the brush keyed ThemeBrush{i+1}, so an eleven-entry table gives ThemeBrush1
    /// through ThemeBrush11.
    /// </summary>
    private static readonly uint[] PinkThemeBrushes =
    {
        0xFFFF00F9, 0xFFFF00F9, 0xFF0047FF, 0xFF303030, 0xFF151515, 0xFF000000,
        0xFF000000, 0xFFFFFFFF, 0xFFFFC0CB, 0xFFFF69B4, 0xFFFF1493
    };

    private static readonly uint[] OrangeThemeBrushes =
    {
        0xFFFFA500, 0xFFCDCDCD, 0xFFFFA500, 0xFF303030, 0xFF151515, 0xFF000000,
        0xFF000000, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFA500, 0xFF9B5000
    };

    private static readonly uint[] GreenThemeBrushes =
    {
        0xFF007322, 0xFF824B00, 0xFFFFFFFF, 0xFF303030, 0xFF151515, 0xFFFFFFFF,
        0xFFFFFFFF, 0xFF000000, 0xFF4B2500, 0xFF824B00, 0xFF007322
    };

    /// <summary>Loads the XAML application resources.</summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Runs after Load so that colour keys defined in the loaded XAML can be found when the
        // gradient stops are resolved.
        AddThemeResources();
    }

    /// <summary>
    /// Creates the main window and subscribes it to the host boot stream.
    /// <para>
    /// When the host emits <see cref="ActualHost.IController.InitializationStatus.Completed"/> the
    /// window transitions from the welcome page to the main content panel; errors abort the splash
    /// and display an error dialog.
    /// </para>
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        RemoveDataValidation();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = new ShowerManagerPageViewModel();

            var window = new ShowerManagerWindow
            {
                DataContext = viewModel
            };

            // The splash view model may be null, so each branch checks it. Statuses other than
            // Completed and Error leave the splash unchanged.
            window.ViewModel.Host.BootStream += (_, e) =>
            {
                switch (e.Status)
                {
                    case ActualHost.IController.InitializationStatus.Completed:
                        if (viewModel.Splash != null) viewModel.Splash.Synchronized = true;
                        break;

                    case ActualHost.IController.InitializationStatus.Error:
                        if (viewModel.Splash != null)
                        {
                            // On failure the splash stops showing work before it is flagged as
                            // errored.
                            viewModel.Splash.IsBusy = false;
                            viewModel.Splash.Errored = true;
                        }
                        break;
                }
            };

            desktop.MainWindow = window;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Removes the <see cref="DataAnnotationsValidationPlugin"/> from the binding
    /// plugins list. Prevents Avalonia's built-in validation plugin from adding unwanted overhead
    /// while keeping CommunityToolkit.Mvvm's <c>ObservableValidator</c> model-level validation active.
    /// </summary>
    private static void RemoveDataValidation()
    {
        // Searches a copy for the index, then removes at that index from the live collection. The
        // positions still match because nothing has been removed before it.
        var dataValidators = BindingPlugins.DataValidators.ToList();

        for (var i = 0; i < dataValidators.Count; i++)
        {
            if (dataValidators[i] is DataAnnotationsValidationPlugin)
            {
                BindingPlugins.DataValidators.RemoveAt(i);
                // Only the first matching plugin is removed.
                break;
            }
        }
    }

    /// <summary>
    /// Adds the gradients, logo and brushes of the colour themes to their theme dictionaries.
    /// </summary>
    private void AddThemeResources()
    {
        var pink = GetThemeDictionary(PinkTheme);
        // The accent gradient has stop 2 at both ends and stop 1 in the middle. Here the pink
        // theme gets no background gradient, unlike orange and green.
        pink["ThemeAccentGradient"] = CreateGradient(pink, PinkTheme, "ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2");
        AddLogoAndBrushes(pink, PinkThemeBrushes);

        var orange = GetThemeDictionary(OrangeTheme);
        orange["ThemeBackgroundGradient"] = CreateGradient(orange, OrangeTheme, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3");
        orange["ThemeAccentGradient"] = CreateGradient(orange, OrangeTheme, "ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2");
        AddLogoAndBrushes(orange, OrangeThemeBrushes);

        var green = GetThemeDictionary(GreenTheme);
        green["ThemeBackgroundGradient"] = CreateGradient(green, GreenTheme, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3");
        green["ThemeAccentGradient"] = CreateGradient(green, GreenTheme, "ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2");
        AddLogoAndBrushes(green, GreenThemeBrushes);
    }

    private IResourceDictionary GetThemeDictionary(ThemeVariant variant)
    {
        // Reuses a dictionary the XAML already declared for the variant, so code-added keys sit
        // beside XAML keys. An entry that is not an IResourceDictionary is replaced by a new empty
        // one.
        if (Resources.ThemeDictionaries.TryGetValue(variant, out var provider) && provider is IResourceDictionary existing)
            return existing;

        var created = new ResourceDictionary();
        Resources.ThemeDictionaries[variant] = created;
        return created;
    }

    private static void AddLogoAndBrushes(IResourceDictionary theme, uint[] brushes)
    {
        // The asset stream is disposed when the method returns, after the Bitmap has been built
        // from it. Each theme gets its own Bitmap of the same image.
        using var logo = AssetLoader.Open(new Uri(LogoUri));
        theme["ThemeLogo"] = new Bitmap(logo);

        for (var i = 0; i < brushes.Length; i++)
        {
            theme[$"ThemeBrush{i + 1}"] = new ImmutableSolidColorBrush(brushes[i]);
        }
    }

    private LinearGradientBrush CreateGradient(IResourceDictionary theme, ThemeVariant variant, string first, string middle, string last)
    {
        // Relative points run the gradient from the top-left to the bottom-right corner whatever
        // the target size. Reflect mirrors the stops beyond those ends.
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            SpreadMethod = GradientSpreadMethod.Reflect,
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };

        // With stops at 0, 0.5 and 1, the key passed as middle sets the colour at the centre of
        // the diagonal.
        brush.GradientStops.Add(new GradientStop(ResolveColor(theme, variant, first), 0));
        brush.GradientStops.Add(new GradientStop(ResolveColor(theme, variant, middle), 0.5));
        brush.GradientStops.Add(new GradientStop(ResolveColor(theme, variant, last), 1));

        return brush;
    }

    private Color ResolveColor(IResourceDictionary theme, ThemeVariant variant, string key)
    {
        // Looks first in the theme dictionary, then in the application's resources for the same
        // variant, which also reaches inherited variants. A value that is found but is not a Color
        // is ignored.
        if (theme.TryGetResource(key, variant, out var value) || TryGetResource(key, variant, out value))
        {
            if (value is Color color)
                return color;
        }

        // A missing key, or one whose value is not a Color, yields the default Color rather than
        // an exception, so a misspelt key shows only as a wrong stop colour.
        return default;
    }
}
