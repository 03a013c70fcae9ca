/*
 * Builds data templates in code for the main window: one shows text bound to a path, the other a
 * stretched button whose click asks the running App to change its default theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using SkiaSharp;
using ShowerManager3.ViewModels;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    private void ChangeDefaultTheme_OnClick(object? sender, RoutedEventArgs e)
    {
        // The sender and the button's command parameter are not read, so the App decides which
        // theme comes next.
        var app = (App)Application.Current;
        app.ChangeDefaultTheme();
    }

    private static FuncDataTemplate<object> CreateTextItemTemplate(string textPath)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(textPath));
            return textBlock;
        });
    }

    private FuncDataTemplate<object> CreateThemeButtonTemplate(string themePath)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 2)
            };
            button.AddHandler(Button.ClickEvent, ChangeDefaultTheme_OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Parameter and content bind to the same path, so each button shows the value it
            // carries.
            button.Bind(Button.CommandParameterProperty, new Binding(themePath));
            button.Bind(ContentControl.ContentProperty, new Binding(themePath));
            return button;
        });
    }
}
