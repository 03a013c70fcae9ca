using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ShowerManager3.ViewModels;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Template handed to the themes list; FuncDataTemplate&lt;object&gt; accepts any item and
    /// ignores both lambda arguments, so every item gets a fresh tile from BuildThemeItem and the
    /// bindings inside resolve against the item set as its DataContext.
    /// </summary>
    private IDataTemplate CreateThemeItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => BuildThemeItem());
    }

    /// <summary>
    /// Items panel for the same list: a horizontal WrapPanel lays the 120-pixel tiles left to right
    /// and starts a new row when the width runs out.
    /// </summary>
    private static ITemplate<Panel?> CreateThemeItemsPanel()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
    }

    /// <summary>
    /// Builds one tile tree per item; its bindings read Variant, Name and AppLogo from that item.
    /// </summary>
    private Control BuildThemeItem()
    {
        var root = new Grid
        {
            ClipToBounds = false,
            Height = 120,
            RowDefinitions = new RowDefinitions("*"),
            Width = 120
        };

        // Wrapping the button in a ThemeVariantScope bound to the item's Variant makes the
        // tile render under its own theme, so its colours, including the accent dot classes,
        // preview that theme rather than the active one.
        var themeScope = new ThemeVariantScope();
        Grid.SetRow(themeScope, 0);
        themeScope.Bind(ThemeVariantScope.RequestedThemeVariantProperty, new Binding("Variant"));
        root.Children.Add(themeScope);

        var button = new Button();
        button.Classes.Add("ThemeSelect");
        // A tile built after the gradient was mirrored starts mirrored (UpdateThemePreviews).
        button.Classes.Set("Mirrored", vm?.PreferMirroredThemes == true);
        // Clicks go straight to ChangeTheme_OnClick, since no Command is set; the theme's name
        // travels in CommandParameter, bound on the next line.
        button.AddHandler(Button.ClickEvent, ChangeTheme_OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        button.Bind(Button.CommandParameterProperty, new Binding("Name"));
        themeScope.Child = button;

        // Three equal rows: name, logo, accent dots.
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,*,*")
        };
        button.Content = content;

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        content.Children.Add(title);

        var icon = new Image
        {
            Height = 40,
            Width = 40
        };
        Grid.SetRow(icon, 1);
        icon.Bind(Image.SourceProperty, new Binding("AppLogo"));
        content.Children.Add(icon);

        var accents = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(accents, 2);
        content.Children.Add(accents);

        // A corner radius equal to the size draws a round dot; the code sets no fill, so its
        // colour can only come from styling keyed to the PrimaryAccentColor class under the tile's
        // theme scope.
        var primaryAccent = new Border
        {
            CornerRadius = new CornerRadius(10),
            Height = 10,
            Width = 10
        };
        primaryAccent.Classes.Add("PrimaryAccentColor");
        Grid.SetColumn(primaryAccent, 0);
        ToolTip.SetTip(primaryAccent, "Primary Accent Color");
        accents.Children.Add(primaryAccent);

        var secondaryAccent = new Border
        {
            CornerRadius = new CornerRadius(10),
            Height = 10,
            Width = 10
        };
        // Same as the primary dot, placed in the second column.
        secondaryAccent.Classes.Add("SecondaryAccentColor");
        Grid.SetColumn(secondaryAccent, 1);
        ToolTip.SetTip(secondaryAccent, "Secondary Accent Color");
        accents.Children.Add(secondaryAccent);

        // The Grid is the template's result; the scope, button and content all sit inside it.
        return root;
    }
}
