using System;
using System.Threading.Tasks;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ShowerManager3.ViewModels;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Styling;
using ShowerManager3.Services;
using Avalonia.Media;
using global::Velopack;
using System.Diagnostics;
using System.Linq;

namespace ShowerManager3.Views
{
    public partial class MainWindow : Avalonia.Controls.Window
    {
        private static readonly TimeSpan WarningToastCooldown = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan SaveSessionDataDebounceDelay = TimeSpan.FromSeconds(5);

        async private void MainWindow_Loaded(object? sender, EventArgs e)
        {
            // Final setup for stuff in the constructor 
            vm.PropertyChanged += OnViewModelPropertyChanged;

            // Run SAFE async method for client startup
            await vm.SafeAsyncInit();
        }
        async private void MainWindow_Activated(object? sender, RoutedEventArgs e)
        {
            try
            {
                var tcs = new TaskCompletionSource();

                // Subscribe to the PropertyChanged event.
                void PropertyChangedHandler(object? sender, PropertyChangedEventArgs args)
                {
                    if (args.PropertyName == nameof(MainWindowViewModel.PodsInitialized))
                    {
                        // TrySetResult rather than SetResult, since the property can be raised
                        // more than once before the loop swaps in a new source.
                        tcs.TrySetResult(); // Signal completion
                    }
                }

                // Subscribed before checking PodsInitialized so a change raised between the check
                // and the await is not missed.
                vm.PropertyChanged += PropertyChangedHandler;

                // Wait until the condition is met.
                while (!vm.PodsInitialized)
                {
                    // Each await consumes one PodsInitialized notification; a fresh source is made
                    // after it so a later change can wake the loop again, and the loop ends only
                    // once PodsInitialized reads true.
                    await tcs.Task;
                    tcs = new TaskCompletionSource();
                }

                // Unsubscribe from the event to clean up.
                vm.PropertyChanged -= PropertyChangedHandler;
            }
            catch (Exception exception)
            {
                Debug.WriteLine(exception);
            }
        }
       
        private void MainWindow_Closing(object? sender, EventArgs e)
        {
            // Stopped first so the debounced session save cannot fire while the window is closing.
            _saveDelayTimer?.Stop();

            // Save window position for next run and save user settings
            if (vm is not null) vm.Settings.WindowX = Position.X;
            if (vm is not null) vm.Settings.WindowY = Position.Y;
            vm?._settings.SaveAsync();
        }

        private void FocusQuickProfileName()
        {
            QuickProfileName.Focus();
            // Puts the caret after the last character; a null Text gives index 0.
            QuickProfileName.CaretIndex = QuickProfileName.Text?.Length ?? 0;
        }
    }
}
