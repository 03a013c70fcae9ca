/*
 * Registers app-wide resources once the XAML has loaded: a logo bitmap, fixed solid brushes, two
 * diagonal gradient brushes and two icon font families. Initialize loads the markup first.
 * CreateThemeGradient then builds each gradient from three colors looked up by key through
 * FindThemeColor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System;
using Velopack;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Platform;

namespace ShowerManager3
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            // Must follow Load so that FindResource can see the gradient stop colors defined in
            // markup.
            AddSharedResources();
        }

        private void AddSharedResources()
        {
            // The using declaration disposes the asset stream when the method returns, after the
            // Bitmap has been built from it.
            using var logo = AssetLoader.Open(new Uri("avares://ShowerManager3/Assets/Images/logo.png"));
            Resources["Logo"] = new Bitmap(logo);

            // Values are ARGB, so the leading FF makes every brush fully opaque.
            Resources["AccentBrush"] = new ImmutableSolidColorBrush(0xFFFF00F9);
            Resources["SuccessBrush"] = new ImmutableSolidColorBrush(0xFF00FF00);
            Resources["HighlightBrush"] = new ImmutableSolidColorBrush(0xFFFF00F9);
            Resources["PanelBackgroundBrush"] = new ImmutableSolidColorBrush(0xFF303030);
            Resources["WindowBackgroundBrush"] = new ImmutableSolidColorBrush(0xFF151515);
            Resources["ShadowBrush"] = new ImmutableSolidColorBrush(0xFF000000);
            Resources["OutlineBrush"] = new ImmutableSolidColorBrush(0xFF000000);
            Resources["TextBrush"] = new ImmutableSolidColorBrush(0xFFFFFFFF);
            Resources["SelectionBrush"] = new ImmutableSolidColorBrush(0xFFFF00F9);
            Resources["ActiveBrush"] = new ImmutableSolidColorBrush(0xFF00FF00);
            Resources["ChartBarBrush"] = new ImmutableSolidColorBrush(0xFF008000);

            Resources["ThemeGradientBrush"] = CreateThemeGradient("ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3");
            // Stop2 sits at both ends with Stop1 in the middle, so ThemeGradientStop3 is not used
            // by this brush.
            Resources["ThemeGradientBrushReversed"] = CreateThemeGradient("ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2");

            // The text after # names the font family inside the file, and the relative path
            // resolves against the base URI.
            Resources["FontAwesomeSolid"] = new FontFamily(new Uri("avares://ShowerManager3/"), "/Assets/Fonts/Font Awesome 7 Free-Solid-900.otf#Font Awesome");
            Resources["FontAwesomeBrands"] = new FontFamily(new Uri("avares://ShowerManager3/"), "/Assets/Fonts/Font Awesome 7 Brands-Regular-400.otf#Font Awesome");
        }

        /// <summary>
        /// Runs from the top-left to the bottom-right of whatever element it paints, and Reflect
        /// mirrors the stops outside that range.
        /// </summary>
        private LinearGradientBrush CreateThemeGradient(string firstKey, string middleKey, string lastKey)
        {
            return new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                SpreadMethod = GradientSpreadMethod.Reflect,
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(FindThemeColor(firstKey), 0),
                    new GradientStop(FindThemeColor(middleKey), 0.5),
                    new GradientStop(FindThemeColor(lastKey), 1)
                }
            };
        }

        private Color FindThemeColor(string key)
        {
            // A missing key or a non-Color value yields Transparent, so that stop paints nothing
            // instead of throwing.
            return this.FindResource(key) is Color color ? color : Colors.Transparent;
        }
    }
}
