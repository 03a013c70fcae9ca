/*
 * Handles pod show/hide, the order-of-shower toggle, the app self-update and the status-text
 * animation for the main window. ResetPodVisibility refuses to hide the last enabled pod grid,
 * clears grid placement on every pod, switches the matching pod on or off, then awaits
 * ReloadPodGrid. UpdateApp_Click asks for confirmation, blocks closing while the update downloads
 * and settings save, then allows closing again and applies the update with a restart.
 * UpdateStatusText fades the status line, writes a timestamped message, and holds an Active style
 * for three seconds.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView.Painting;
using ShowerManager3.ViewModels;
using Avalonia.Media;
using System.Linq;

namespace ShowerManager3.Views
{
    public partial class MainWindow : Window
    {
        private async Task ResetPodVisibility(bool showPod, char podLetter)
        {
            try
            {
                var grids = PodContentGrid.Children.OfType<Grid>().ToList();

                // Hiding is refused when fewer than two grids are enabled; with four grids and
                // only one enabled, the toast shows and nothing changes. The count reads
                // IsEnabled, which is set below together with visibility.
                if(!showPod && grids.Count(g => g.IsEnabled) < 2)
                {
                    ShowWarningToast("Cannot hide all pods. At least one pod must remain visible.");
                    return;
                }

                if (vm != null)
                {
                    // This is the total number of grid children, counted before this call changes
                    // any pod.
                    vm.VisiblePodCount = grids.Count.ToString();
                }

                isLayoutChanged = true;

                foreach (var element in PodContentGrid.Children)
                {
                    if (element is Grid podGrid)
                    {
                        // Each pod grid is expected to hold its ContentControl as the second
                        // child; a grid with fewer children throws, and the outer catch logs it.
                        var contentControl = podGrid.Children[1] as ContentControl;

                        if (contentControl?.Content is Pods pod)
                        {
                            var podVM = pod.DataContext as PodsViewModel;

                            // Placement is cleared on every pod, not only the matching one, before
                            // ReloadPodGrid runs after the loop.
                            podGrid.ClearValue(Grid.ColumnProperty);
                            podGrid.ClearValue(Grid.RowProperty);
                            podGrid.ClearValue(Grid.RowSpanProperty);

                            // If a pod's DataContext is not a PodsViewModel, this dereference
                            // throws and the rest of the loop and the reload are skipped.
                            if (podLetter == podVM!.PodLetter)
                            {
                                // A pod being shown while its ShowerTimer is enabled is left
                                // exactly as it is.
                                if (showPod && pod.ShowerTimer is {IsEnabled: true})
                                    continue;

                                // All three flags move together, so a hidden pod also stops
                                // counting as enabled for the guard above.
                                podGrid.IsHitTestVisible = showPod;
                                podGrid.IsVisible = showPod;
                                podGrid.IsEnabled = showPod;
                            }
                        }
                    }
                }

                await ReloadPodGrid();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error resetting pod visibility: {ex.Message}");
            }
        }

        private async void ShowRoomsInOrderOfShower_CheckedChanged(object? sender, RoutedEventArgs e)
        {
            try
            {
                // A null IsChecked is treated as unchecked when it is copied to each pod.
                if (sender is not ToggleButton toggleButton) return;

                // Get all pod grids
                var grids = PodContentGrid.Children.OfType<Grid>().ToList();

                // Loop through each grid to find Pod instances
                foreach (var grid in grids)
                {
                    if (grid.Children[1] is ContentControl contentControl && contentControl.Content is Pods pod)
                    {
                        // Update the ViewModel property
                        if (pod.DataContext is PodsViewModel podVM)
                        {
                            podVM.ShowRoomsInOrderOfShower = toggleButton.IsChecked ?? false;
                            // Pods are updated one at a time, each awaited before the next.
                            await pod.ToggleShowRoomsInOrderOfShower();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private async void UpdateApp_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Declining returns before any state changes.
                var confirmed = await ConfirmAsync("Updating will result in restarting the app. Pod configurations, active timers will not be saved. Do you want to continue?", "Confirm");
                if (!confirmed) return;

                if(SettingsBox.IsVisible)
                    CloseSettings();

                if (vm != null)
                {
                    // It stays false through the download and the settings save; the catch below
                    // resets it if either throws.
                    vm.CanCloseApp = false; // Disable closing the app
                }

                ShowWarningToast("Please wait, downloading update...");

                // Download the update
                await _updateManager.DownloadUpdatesAsync(_newVersion);

                if (vm != null)
                {
                    // The save ends before the restart.
                    await vm._settings.SaveAsync();
                }

                if (vm != null)
                {
                    vm.CanCloseApp = true; // Allow closing the app
                }

                // Add a delay to ensure all tasks are complete
                await Task.Delay(100);

                // Apply the update and restart the app
                _updateManager.ApplyUpdatesAndRestart(_newVersion);
            }
            catch(Exception ex)
            {
                // A failed download unblocks closing again.
                if (vm != null)
                    vm.CanCloseApp = true;

                // Only the message is logged, and the restart is not reached because it comes
                // after the failed step.
                Console.WriteLine($"Error updating app: {ex.Message}");
            }
        }

        private async void UpdateStatusText(string? status)
        {
            try
            {
                // The old text fades for 500 ms before the new text is written.
                AppStatusText.Classes.Add("Fade");

                await Task.Delay(500);

                if (vm != null)
                {
                    // The hh format is a 12-hour clock without AM or PM, so 14:05:09 shows as
                    // 02:05:09.
                    vm.AppStatusText = $"{DateTime.Now:hh:mm:ss} {status}";
                }

                // Clear removes every class on the element, not only Fade, so an overlapping call
                // can cut another call's three-second Active period short.
                AppStatusText.Classes.Clear();
                AppStatusText.Classes.Add("Active");

                await Task.Delay(3000);

                AppStatusText.Classes.Clear();
            }
            catch(Exception ex)
            {
                Console.WriteLine($"UpdateStatusText: {ex.Message}");
            }
        }
    }
}
