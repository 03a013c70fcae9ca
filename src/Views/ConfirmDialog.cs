/*
 * Shows a message with captioned yes and no buttons, then closes returning true, false, or no
 * result from the third handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ShowerManager3.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string message, string title = "Confirm", string yesText = "Yes", string noText = "No")
    {
        // This must run first, or the named controls below are not yet loaded.
        this.InitializeComponent();
        this.Title = title;
        MessageTextBlock.Text = message;
        YesButton.Content = yesText;
        NoButton.Content = noText;
    }

    private void YesButton_OnClick(object? sender, RoutedEventArgs e)
    {
        this.Close(true);
    }

    private void NoButton_OnClick(object? sender, RoutedEventArgs e)
    {
        this.Close(false);
    }

    private void Button_OnClick(object? sender, RoutedEventArgs e)
    {
        // Closes with no result, unlike the yes and no handlers.
        this.Close();
    }
}
