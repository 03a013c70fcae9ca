/*
 * Drives the theme features through the window's own controls and handlers on the headless
 * platform, then reads live application resources to check what each control shows. Helpers open
 * the palette flyout and wait for its tiles, raise Click on controls, and pick a theme by clicking
 * and then waiting until the application's requested variant has changed. Tests of persistence
 * close the window and start a fresh one through AppHarness, so the second window reads what the
 * first one kept. The last test scans the view markup for DynamicResource keys and requires every
 * catalogued theme to resolve each of them.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ShowerManager3.Themes;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using Xunit;

namespace ShowerManager3.Tests;

/// <summary>
/// The theme flyout's tiles, the default theme and the persistent-theme choice in the settings box,
/// and the mirrored gradient and accents, through the window's handlers; then the themes'
/// resources in App.axaml.
/// </summary>
public class ThemeTests
{
    private static MainWindowViewModel Vm(MainWindow window) => (MainWindowViewModel)window.DataContext!;

    /// <summary>
    /// Picking a theme changes this value, so waiting on it tells when a pick has taken effect.
    /// </summary>
    private static ThemeVariant ActiveTheme => Application.Current!.RequestedThemeVariant!;

    /// <summary>
    /// Looks the key up under the given variant rather than the active one, so a control's brush
    /// can be compared with any theme's resource; an unknown key gives null.
    /// </summary>
    private static object? Resource(string key, ThemeVariant theme) =>
        Application.Current!.TryGetResource(key, theme, out var value) ? value : null;

    /// <summary>
    /// Raises the routed Click event directly, without pointer input or hit testing, so the
    /// window's Click handlers run even when the control is not reachable by a pointer.
    /// </summary>
    private static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Flips a switch and raises its Click, as a click on it does.</summary>
    private static void Toggle(ToggleButton toggle)
    {
        // IsChecked is flipped first because raising Click alone does not change a toggle's state;
        // the handler then sees the new value.
        toggle.IsChecked = !toggle.IsChecked;
        Click(toggle);
    }

    /// <summary>Opens the theme flyout of the palette button and gives its tiles.</summary>
    private static List<Button> OpenThemeFlyout(MainWindow window)
    {
        ((Flyout)window.ThemeBtn.Flyout!).ShowAt(window.ThemeBtn);
        // Polls because the flyout's tiles may not be in the visual tree yet when ShowAt returns;
        // exactly 22 tiles with the ThemeSelect class are required, matching the catalogue count
        // asserted in the last test.
        return AppHarness.WaitFor(() => window.ThemeFlyoutContent.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains("ThemeSelect")).ToList() is { Count: 22 } tiles ? tiles : null);
    }

    /// <summary>
    /// Each tile's CommandParameter is its theme name; Single throws if a name is missing or
    /// appears twice.
    /// </summary>
    private static Button Tile(List<Button> tiles, string name) => tiles.Single(t => (string?)t.CommandParameter == name);

    private static void PickTheme(Button button, ThemeVariant theme)
    {
        Click(button);
        AppHarness.WaitUntil(() => ActiveTheme == theme);
        // The extra 50 ms lets bindings to theme resources update before callers compare them.
        AppHarness.Pump(50);
    }

    private static MainWindow CloseAndRestart(MainWindow window)
    {
        // The old window is closed and waited for before Restart, so the new window reads the
        // settings the old one kept.
        AppHarness.CloseAndWait(window);
        return AppHarness.Restart();
    }

    [AvaloniaFact]
    public void ThemeTile_AppliesItsThemeAtOnce_MarksItsTile_AndTheLastThemeStartsNextTime()
    {
        var window = AppHarness.StartMainWindow();
        // Chooses remembering the last theme, so the later pick is kept as the last theme, not as
        // a new default.
        Click(window.RememberLastThemeRadioButton);
        var tiles = OpenThemeFlyout(window);

        PickTheme(Tile(tiles, "Cherry Vanilla"), ThemeCatalog.CherryVanilla);

        // Assert.Same demands the very resource object of that variant, not merely an equal brush.
        Assert.Same(Resource("ThemeGradientBrush", ThemeCatalog.CherryVanilla), window.GradientBorder.Background);
        Assert.Same(Resource("AppLogo", ThemeCatalog.CherryVanilla), window.AppLogo.Source);
        Assert.Equal(1, window.AppLogo.Opacity);
        // Only the picked tile may carry the Active class.
        Assert.Equal(["Cherry Vanilla"], tiles.Where(t => t.Classes.Contains("Active")).Select(t => t.CommandParameter));

        window = CloseAndRestart(window);
        Assert.Equal(ThemeCatalog.CherryVanilla, ActiveTheme);
        // DefaultTheme is still Main, although the restart opens in Cherry Vanilla, because the
        // pick was not made persistent.
        Assert.Equal("Main", Vm(window).DefaultTheme);
    }

    [AvaloniaFact]
    public void DefaultThemeButton_SetsAPersistentDefault_ThatStartsNextTime()
    {
        var window = AppHarness.StartMainWindow();
        Vm(window).SettingsBoxOpened = true;
        // The settings box opens on its second tab (index 1), where the default-theme buttons are
        // found.
        window.SettingsTabControl.SelectedIndex = 1;
        Click(window.RememberLastThemeRadioButton);
        // With remembering the last theme chosen the persistent option is unchecked, so its later
        // True shows that the Forest button switched it on.
        Assert.False(window.SetThemeAsPersistentRadioButton.IsChecked);
        // Waits because the tab's buttons appear only after the tab is selected.
        var forest = AppHarness.WaitFor(() => window.SettingsBox.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => (string?)b.CommandParameter == "Forest"));

        PickTheme(forest, ThemeCatalog.Forest);

        Assert.True(window.SetThemeAsPersistentRadioButton.IsChecked);
        Assert.Equal("Forest", Vm(window).DefaultTheme);

        window = CloseAndRestart(window);
        Assert.Equal(ThemeCatalog.Forest, ActiveTheme);
        Assert.True(Vm(window).PersistentTheme);
    }

    [AvaloniaFact]
    public void MirroredGradientAndAccents_FlipTheColours_AndAreKeptForTheProfile()
    {
        var window = AppHarness.StartMainWindow();
        OpenThemeFlyout(window);

        // The flyout is opened first since both switches are in it; the gradient switch selects
        // the mirrored brush and the colours switch puts the secondary accent where the primary
        // was.
        Toggle(window.ThemeMirrorToggleSwitch);
        Toggle(window.ThemeMirrorColorsToggleSwitch);

        Assert.Same(Resource("ThemeGradientBrushMirrored", ThemeCatalog.Main), window.GradientBorder.Background);
        Assert.Same(Resource("SecondaryAccentColor", ThemeCatalog.Main), window.SettingsBtn.Background);

        window = CloseAndRestart(window);
        Assert.Same(Resource("ThemeGradientBrushMirrored", ThemeCatalog.Main), window.GradientBorder.Background);
        Assert.Same(Resource("SecondaryAccentColor", ThemeCatalog.Main), window.SettingsBtn.Background);
        // A tile for another theme also previews the mirrored gradient once mirroring is kept.
        var ocean = Tile(OpenThemeFlyout(window), "Ocean");
        Assert.Same(Resource("ThemeGradientBrushMirrored", ThemeCatalog.Ocean), ocean.Background);

        // The settings box's switches turn both back.
        Vm(window).SettingsBoxOpened = true;
        window.SettingsTabControl.SelectedIndex = 1;
        // Lets the newly selected tab build its content before its switches are searched.
        AppHarness.Pump(50);
        // Switches are found by their label text; Single throws if a label changes or repeats.
        foreach (var text in new[] { "Prefer mirrored gradient", "Prefer mirrored accents" })
            Toggle(window.SettingsBox.GetVisualDescendants().OfType<ToggleSwitch>().Single(t => (string?)t.Content == text));

        Assert.Same(Resource("ThemeGradientBrush", ThemeCatalog.Main), window.GradientBorder.Background);
        Assert.Same(Resource("PrimaryAccentColor", ThemeCatalog.Main), window.SettingsBtn.Background);
        Assert.False(Vm(window).PreferMirroredThemes);
        Assert.False(Vm(window).PreferMirroredAccents);
    }

    [AvaloniaFact]
    public void EachTile_PreviewsItsOwnTheme_WhateverThemeIsActive()
    {
        var window = AppHarness.StartMainWindow();
        var tiles = OpenThemeFlyout(window);
        // Light is made active and accents mirrored, so a tile bound to the active theme or to
        // mirrored resources would fail the checks below.
        PickTheme(Tile(tiles, "Light"), ThemeVariant.Light);
        Toggle(window.ThemeMirrorColorsToggleSwitch);

        foreach (var tile in tiles)
        {
            // Each tile's DataContext is its ThemeItem, whose Variant names the theme the tile
            // must preview.
            var theme = (ThemeItem)tile.DataContext!;
            Assert.Same(Resource("ThemeGradientBrush", theme.Variant), tile.Background);
            Assert.Same(theme.AppLogo, tile.GetVisualDescendants().OfType<Image>().Single().Source);
            var dots = tile.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("PrimaryAccentColor")
                || b.Classes.Contains("SecondaryAccentColor")).ToList();
            // The two dots must come primary then secondary, each coloured from the tile's own
            // theme.
            Assert.Equal([Resource("PrimaryAccentColor", theme.Variant), Resource("SecondaryAccentColor", theme.Variant)],
                dots.Select(d => d.Background));
        }
    }

    [AvaloniaFact]
    public void EveryListedTheme_ResolvesEveryKeyTheViewsUse()
    {
        AppHarness.StartMainWindow();
        // Every "DynamicResource Name" in any view file yields the key Name, for example
        // "DynamicResource PrimaryAccentColor" gives PrimaryAccentColor; AppLogo is added by hand
        // and duplicates are dropped.
        var keys = ViewFiles().SelectMany(f => Regex.Matches(File.ReadAllText(f), @"DynamicResource (\w+)"))
            .Select(m => m.Groups[1].Value).Append("AppLogo").Distinct().ToList();
        var themes = ThemeCatalog.CreateAllThemesCollection();

        Assert.Equal(22, themes.Count);
        // Guards the scan: if the path or pattern found no keys, the emptiness check below would
        // pass with nothing checked.
        Assert.Contains("ThemeGradientBrushMirrored", keys);
        // Each gap is reported as "theme: key", so a failure names both the theme and the absent
        // resource.
        var missing = themes.SelectMany(t => keys.Where(k => Resource(k, t.Variant) is null).Select(k => $"{t.Name}: {k}"));
        Assert.Empty(missing);
        Assert.All(themes, t => Assert.NotNull(t.AppLogo));
    }

    /// <summary>The views' markup, found from this file's place in the repository.</summary>
    private static string[] ViewFiles([CallerFilePath] string testFile = "") =>
        Directory.GetFiles(Path.Combine(Path.GetDirectoryName(testFile)!, "..", "..", "src", "Views"), "*.axaml");
}
