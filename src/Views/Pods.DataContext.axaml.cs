using System;
using Avalonia.Controls;
using Avalonia.Input;
using ShowerManager3.ViewModels;
using System.ComponentModel;

namespace ShowerManager3.Views;

public partial class Pods : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Caches the view model whenever the DataContext is set, not when the control is constructed.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Yields null when DataContext is not a PodsViewModel, so vm may be null.
        vm = DataContext as PodsViewModel;
    }
}
