/*
 * Defines the app's named theme variants and a catalog of display entries, each pairing a variant
 * with a user-facing name and a logo asset. Lookups work both ways: GetVariant and Contains match
 * a name case-insensitively against the display names, and GetName maps a variant back to its
 * display name. The catalog lists are built once by static initializers, with Main, Dark and Light
 * first and the custom themes after them in alphabetical order. The Create methods copy these
 * lists into fresh observable collections for binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace ShowerManager3.Themes;

public static class ThemeCatalog
{
    /// <summary>
    /// Each custom variant has its own key and inherits from a built-in variant, so a resource not
    /// defined under the key resolves from Dark, or from Light for Frosted. Static initializers run
    /// in textual order and the lists below read these fields, so the fields must stay declared
    /// above the lists.
    /// </summary>
    public static readonly ThemeVariant Main = new ThemeVariant("Main", ThemeVariant.Dark);
    public static readonly ThemeVariant Meldenex = new ThemeVariant("Meldenex", ThemeVariant.Dark);
    public static readonly ThemeVariant America = new ThemeVariant("America", ThemeVariant.Dark);
    public static readonly ThemeVariant Austin = new ThemeVariant("Austin", ThemeVariant.Dark);
    public static readonly ThemeVariant Candy = new ThemeVariant("Candy", ThemeVariant.Dark);
    public static readonly ThemeVariant Torvedor = new ThemeVariant("Torvedor", ThemeVariant.Dark);
    public static readonly ThemeVariant CherryVanilla = new ThemeVariant("CherryVanilla", ThemeVariant.Dark);
    public static readonly ThemeVariant Creamsicle = new ThemeVariant("Creamsicle", ThemeVariant.Dark);
    public static readonly ThemeVariant Forest = new ThemeVariant("Forest", ThemeVariant.Dark);
    public static readonly ThemeVariant Frosted = new ThemeVariant("Frosted", ThemeVariant.Light);
    public static readonly ThemeVariant Golden = new ThemeVariant("Golden", ThemeVariant.Dark);
    public static readonly ThemeVariant Halloween = new ThemeVariant("Halloween", ThemeVariant.Dark);
    public static readonly ThemeVariant Ocean = new ThemeVariant("Ocean", ThemeVariant.Dark);
    public static readonly ThemeVariant RedAlert = new ThemeVariant("RedAlert", ThemeVariant.Dark);
    public static readonly ThemeVariant ShowerNoir = new ThemeVariant("ShowerNoir", ThemeVariant.Dark);
    public static readonly ThemeVariant Sonic = new ThemeVariant("Sonic", ThemeVariant.Dark);
    public static readonly ThemeVariant Sunflower = new ThemeVariant("Sunflower", ThemeVariant.Dark);
    public static readonly ThemeVariant Sunset = new ThemeVariant("Sunset", ThemeVariant.Dark);
    public static readonly ThemeVariant Terminal = new ThemeVariant("Terminal", ThemeVariant.Dark);
    public static readonly ThemeVariant Watermelon = new ThemeVariant("Watermelon", ThemeVariant.Dark);

    /// <summary>
    /// This is the fixed-order head of the catalog. The Dark entry sets no AppLogoPath, so it uses
    /// ThemeItem's default logo.
    /// </summary>
    private static IReadOnlyList<ThemeItem> MainThemes { get; } =
    [
        new()
        {
            Name = nameof(Main),
            Variant = Main,
            AppLogoPath = "avares://ShowerManager3/Assets/Images/logo.png"
        },
        new()
        {
            Name = nameof(ThemeVariant.Dark),
            Variant = ThemeVariant.Dark,
        },
        new()
        {
            Name = nameof(ThemeVariant.Light),
            Variant = ThemeVariant.Light,
            AppLogoPath = "avares://ShowerManager3/Assets/Images/logo_light.png"
        },
    ];

    /// <summary>
    /// Display names may differ from variant keys, as with "Cherry Vanilla" for the CherryVanilla
    /// key, and lookups match only the display name. The list is sorted case-insensitively once, at
    /// type initialization, so Meldenex lands between Halloween and Ocean even though it is written
    /// last.
    /// </summary>
    private static IReadOnlyList<ThemeItem> CustomThemes { get; } =
    [
        .. new[]
        {
            new ThemeItem
            {
                Name = nameof(America),
                Variant = America,
                AppLogoPath = "avares://ShowerManager3/Assets/Images/logo_america.png"
            },
            new ThemeItem { Name = nameof(Austin), Variant = Austin },
            new ThemeItem { Name = nameof(Candy), Variant = Candy },
            new ThemeItem { Name = nameof(Torvedor), Variant = Torvedor },
            new ThemeItem { Name = "Cherry Vanilla", Variant = CherryVanilla },
            new ThemeItem { Name = nameof(Creamsicle), Variant = Creamsicle },
            new ThemeItem { Name = nameof(Forest), Variant = Forest },
            new ThemeItem
            {
                Name = nameof(Frosted),
                Variant = Frosted,
                AppLogoPath = "avares://ShowerManager3/Assets/Images/logo_light.png"
            },
            new ThemeItem { Name = nameof(Golden), Variant = Golden },
            new ThemeItem { Name = nameof(Halloween), Variant = Halloween },
            new ThemeItem { Name = nameof(Ocean), Variant = Ocean },
            new ThemeItem { Name = nameof(RedAlert), Variant = RedAlert },
            new ThemeItem
            {
                Name = "Shower Noir",
                Variant = ShowerNoir,
                AppLogoPath = "avares://ShowerManager3/Assets/Images/logo_noir.png"
            },
            new ThemeItem { Name = nameof(Sonic), Variant = Sonic },
            new ThemeItem { Name = nameof(Sunflower), Variant = Sunflower },
            new ThemeItem { Name = nameof(Sunset), Variant = Sunset },
            new ThemeItem { Name = nameof(Terminal), Variant = Terminal },
            new ThemeItem { Name = nameof(Watermelon), Variant = Watermelon },
            new ThemeItem { Name = nameof(Meldenex), Variant = Meldenex },
        }.OrderBy(theme => theme.Name, StringComparer.OrdinalIgnoreCase)
    ];

    /// <summary>
    /// It is declared after both lists because it reads them during static initialization. Lookups
    /// scan it in order and take the first match.
    /// </summary>
    private static IReadOnlyList<ThemeItem> AllThemes { get; } = [.. MainThemes, .. CustomThemes];

    /// <summary>
    /// Resolves a name to a variant and falls back to Main for a null, blank or unknown name. For
    /// example, "shower noir" matches "Shower Noir" and returns ShowerNoir, while "ShowerNoir"
    /// matches no display name and returns Main.
    /// </summary>
    public static ThemeVariant GetVariant(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Main;
        }

        var match = AllThemes.FirstOrDefault(theme =>
            string.Equals(theme.Name, name, StringComparison.OrdinalIgnoreCase));

        return match?.Variant ?? Main;
    }

    /// <summary>
    /// Returns the display name of the first entry whose variant equals the argument, so
    /// GetName(CherryVanilla) gives "Cherry Vanilla", which GetVariant maps back. A variant not in
    /// the catalog yields its ToString() text, and null yields "Main".
    /// </summary>
    public static string GetName(ThemeVariant? variant)
    {
        if (variant is null)
        {
            return nameof(Main);
        }

        var match = AllThemes.FirstOrDefault(theme => Equals(theme.Variant, variant));
        return match?.Name ?? variant.ToString() ?? nameof(Main);
    }

    /// <summary>
    /// Uses the same display-name match as GetVariant, but reports a miss as false instead of
    /// substituting Main.
    /// </summary>
    public static bool Contains(string? name)
    {
        return !string.IsNullOrWhiteSpace(name)
            && AllThemes.Any(theme =>
                string.Equals(theme.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each call returns a new collection, but it holds the same ThemeItem instances as the
    /// catalog, so a logo loaded through one collection stays cached for all of them.
    /// </summary>
    public static ObservableCollection<ThemeItem> CreateMainThemesCollection()
    {
        var collection = new ObservableCollection<ThemeItem>();
        foreach (var theme in MainThemes)
        {
            collection.Add(theme);
        }

        return collection;
    }

    public static ObservableCollection<ThemeItem> CreateCustomThemesCollection()
    {
        var collection = new ObservableCollection<ThemeItem>();
        foreach (var theme in CustomThemes)
        {
            collection.Add(theme);
        }

        return collection;
    }

    public static ObservableCollection<ThemeItem> CreateAllThemesCollection()
    {
        var collection = new ObservableCollection<ThemeItem>();
        foreach (var theme in AllThemes)
        {
            collection.Add(theme);
        }

        return collection;
    }
}

/// <summary>
/// A catalog entry whose logo is loaded from AppLogoPath on the first read of AppLogo and then kept
/// on the instance.
/// </summary>
public sealed class ThemeItem
{
    private Bitmap? _appLogo;
    public required string Name { get; init; }
    public required ThemeVariant Variant { get; init; }
    public string AppLogoPath { get; init; } = "avares://ShowerManager3/Assets/Images/logo.png";
    /// <summary>
    /// The ??= operator keeps the first bitmap so that later reads reuse it. If loading throws,
    /// nothing is stored and the next read tries again.
    /// </summary>
    public Bitmap? AppLogo => _appLogo ??= LoadBitmap(AppLogoPath);

    private Bitmap? LoadBitmap(string appLogoPath)
    {
        var uri = new Uri(appLogoPath);
        using var stream = AssetLoader.Open(uri);
        return new Bitmap(stream);
    }
}
