/*
 * Builds one 120-by-120 theme choice tile in code. All its bindings (ThemeVariant, Name and Icon)
 * read from the inherited DataContext. A ThemeVariantScope wraps a button, so the tile's contents
 * render under the entry's own theme variant rather than the window's. The button shows the name,
 * the icon and two accent dots in three equal rows. Clicking it runs ChangeTheme_OnClick, with the
 * entry's Name as CommandParameter.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ShowerManager3.Models;
using ShowerManager3.ViewModels;
using ShowerManager3.Views.Controls;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    private Control BuildThemeSelectEntry()
    {
        var root = new Grid
        {
            ClipToBounds = false,
            Height = 120,
            Width = 120,
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(1, GridUnitType.Star),
                new RowDefinition(0, GridUnitType.Auto)
            }
        };

        var themeScope = new ThemeVariantScope { ClipToBounds = false };
        Grid.SetRow(themeScope, 0);
        // Binding the requested variant here makes styles and resources for everything inside,
        // including the accent dots, resolve for that variant.
        themeScope.Bind(ThemeVariantScope.RequestedThemeVariantProperty, new Binding("ThemeVariant"));
        root.Children.Add(themeScope);

        // Clipping is off on the root, the scope and the button, so anything drawn past the
        // 120-unit box stays visible.
        var themeButton = new Button { ClipToBounds = false };
        themeButton.Classes.Add("ThemeSelect");
        themeButton.Click += ChangeTheme_OnClick;
        // The click is wired to an event handler, not a command, so the Name sits on the sender
        // for that handler to read.
        themeButton.Bind(Button.CommandParameterProperty, new Binding("Name"));
        themeScope.Child = themeButton;

        var content = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(1, GridUnitType.Star),
                new RowDefinition(1, GridUnitType.Star),
                new RowDefinition(1, GridUnitType.Star)
            }
        };
        themeButton.Content = content;

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(nameText, 0);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        content.Children.Add(nameText);

        var icon = new Image
        {
            Height = 35,
            Width = 35
        };
        Grid.SetRow(icon, 1);
        icon.Bind(Image.SourceProperty, new Binding("Icon"));
        content.Children.Add(icon);

        // Two star columns with 10 spacing, centered as a whole, keep the dots side by side in the
        // middle of the bottom row.
        var accents = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(1, GridUnitType.Star)
            },
            ColumnSpacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(accents, 2);
        content.Children.Add(accents);

        // A 10-unit corner radius on a 10-by-10 border makes a circle. No fill is set here, so its
        // color comes from styles selecting the class added below.
        var primaryAccent = new Border
        {
            CornerRadius = new CornerRadius(10),
            Height = 10,
            Width = 10
        };
        primaryAccent.Classes.Add("PrimaryAccentColor");
        Grid.SetColumn(primaryAccent, 0);
        accents.Children.Add(primaryAccent);

        var secondaryAccent = new Border
        {
            CornerRadius = new CornerRadius(10),
            Height = 10,
            Width = 10
        };
        secondaryAccent.Classes.Add("SecondaryAccentColor");
        Grid.SetColumn(secondaryAccent, 1);
        accents.Children.Add(secondaryAccent);

        return root;
    }
}
