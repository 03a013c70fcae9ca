/*
 * Static resource helpers: the application's resource dictionary, or a new empty one per call when
 * no Application exists, and a key lookup that tries the window before the application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ShowerManager3.Services;

/// <summary>
/// Безопасный доступ к ресурсам окна/приложения без INotifyPropertyChanged.
/// </summary>
public static class UiResources
{
    public const string BrushFg = "White";

    public static IResourceDictionary MergedAppResources() =>
        Application.Current?.Resources ?? new ResourceDictionary();

    /// <summary>Ищет ресурс в окне и приложении.</summary>
    public static bool TryGetPreferWindow(Window? window, string key, out object? value)
    {
        value = null;
        // A null, empty or whitespace key returns false without any lookup.
        if (string.IsNullOrWhiteSpace(key))
            return false;

        if (window?.TryFindResource(key, out value) == true)
            return true;

        return Application.Current?.TryFindResource(key, out value) == true;
    }
}
