/*
 * Manages the pod cells of the main window's grid. Each cell is a Grid whose second child is a
 * ContentControl hosting a Pods control, and every method walks PodContentGrid.Children with that
 * same shape test, skipping anything else. Setup and the reset menu clear configured pods that
 * hold no ShowerTimer. The start button configures pods that have a selected room, saves each
 * pod's shower order into shared settings by pod letter, and clears the history flag. The
 * visibility handlers show or hide one pod's cell, clear grid placement on every cell, and then
 * call ReloadPodGrid to lay the cells out again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using ShowerManager3.ViewModels;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// A caller that awaits this resumes only after a 50 ms pause for each pod reset and a further
    /// 1000 ms, so resetting three pods takes about 1150 ms.
    /// </summary>
    private async Task SetupPodGrid()
    {
        CheckForPodHistory();

        // Each pod reset below counts itself off, so a pod left running stays counted.
        if (vm != null)
            vm.IsStartBtnEnabled = false;

        foreach (var child in PodContentGrid.Children)
        {
            if (child is not Grid podGrid) continue;

            // Each cell must hold at least two children, because the indexer throws on a shorter
            // grid and this method has no catch.
            if (podGrid.Children[1] is not ContentControl contentControl) continue;

            var pod = contentControl.Content as Pods;
            // Content that is not a Pods gives null and passes both checks; the null-conditional
            // calls then do nothing, but the 50 ms pause still runs.
            if (pod != null && !pod.IsPodConfigured) continue;
            
            // Any timer object, even a stopped one, keeps the pod from being reset.
            if(pod?.ShowerTimer != null)  continue;
            
            if(pod?.DataContext is PodsViewModel pvm)
                pvm.IsPodConfigured = false;
            
            pod?.ResetPod();
            pod?.HardResetRoomsVisualOrder();
            await Task.Delay(50);
        }

        await Task.Delay(1000);
    }

    /// <summary>
    /// Resets every configured pod that has no running timer (see SetupPodGrid).
    /// </summary>
    private Task ResetPods() => SetupPodGrid();

    internal async Task SaveShowerOrders()
    {
        var current = vm?._settings.Current;
        var shared = vm?._settings.Shared;
        if (current == null || shared == null) return;

        string? pod1Order = null;
        string? pod2Order = null;
        string? pod3Order = null;
        string? pod4Order = null;
        string? pod5Order = null;

        for (var i = 0; i < PodContentGrid.Children.Count; i++)
        {
            if (PodContentGrid.Children[i] is not Grid podGrid) continue;

            if (podGrid.Children[1] is not ContentControl contentControl) continue;

            if (contentControl.Content is not Pods pod) continue;

            var pvm = pod.vm;
            var order = pod._showerOrder;

            // For example, an order of 3, 1, 2 is joined as "3,1,2".
            string joined;
            // The live shower order takes priority over the stored history and becomes the pod's
            // history; a pod with neither gets a null order below.
            if (order is { Length: > 0 })
                joined = pvm.ShowerOrderHistory = string.Join(",", order);
            else if (pvm?.ShowerOrderHistory != null)
                joined = pvm.ShowerOrderHistory;
            else
                continue;

            // The slot is picked by pod letter, as LoadPodContent reads it, so a pod dragged to
            // another cell keeps its own history.
            switch (pvm.PodLetter)
            {
                // Letters A to D fill slots 1 to 4 and O fills slot 5, and any other letter is
                // dropped. If two pods share a letter, the one later in Children wins.
                case 'A':
                    pod1Order = joined;
                    break;
                case 'B':
                    pod2Order = joined;
                    break;
                case 'C':
                    pod3Order = joined;
                    break;
                case 'D':
                    pod4Order = joined;
                    break;
                case 'O':
                    pod5Order = joined;
                    break;
            }
        }

        // All five slots are written even when null, so a pod with no order, or one absent from
        // the grid, erases its stored value.
        shared.Pod1ShowerOrder = pod1Order;
        shared.Pod2ShowerOrder = pod2Order;
        shared.Pod3ShowerOrder = pod3Order;
        shared.Pod4ShowerOrder = pod4Order;
        shared.Pod5ShowerOrder = pod5Order;

        // vm is known to be non-null here, because current and shared were read through it and the
        // method returned if either was null.
        await vm!._settings.SaveAsync();
    }

    /// <summary>
    /// The AutoHide check sits inside the loop, so HideUnconfiguredPods is called once for each
    /// Pods cell, after that cell's pod has been configured.
    /// </summary>
    private async void StartBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (vm != null)
                vm.IsStartBtnEnabled = false;
            
            foreach (var child in PodContentGrid.Children)
            {
                if (child is not Grid podGrid) continue;

                if (podGrid.Children[1] is not ContentControl contentControl) continue;

                if (contentControl.Content is not Pods pod) continue;

                if (pod is { IsAtLeastOneRoomSelected: true, IsPodSaved: false })
                    await pod.SetPodAsConfigured();

                if (AutoHidePodsOnBegin.IsChecked!.Value)
                {
                    isLayoutChanged = true;
                    HideUnconfiguredPods();
                }
            }

            StartBtn?.Flyout?.Hide();
            // Orders are saved only after the configuration pass. An exception anywhere before
            // this skips both the save and the clearing of the history flag, and is only logged.
            await SaveShowerOrders();

            if (vm != null) vm.DoesAnyPodHaveHistory = false;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"{DateTime.Now} Error starting shower: {exception.Message}");
        }
    }

    /// <summary>
    /// The pod is chosen by letter rather than by cell position. VisiblePodCount receives the count
    /// taken before hiding, for example "4" when four cells are enabled.
    /// </summary>
    private async void HidePod(char podLetter)
    {
        try
        {
            Console.WriteLine($"Toggling pod visibility for {podLetter}");
            var visibleGrids = PodContentGrid.Children
                .OfType<Grid>()
                .Where(c => c.IsEnabled)
                .ToList();

            // Enabled cells are counted, not visible ones. With a single enabled cell, nothing is
            // hidden and the layout is not reloaded.
            if (visibleGrids.Count == 1)
            {
                ShowWarningToast("Cannot hide all pods. At least one pod must remain visible.");
                return;
            }

            if (vm != null)
                vm.VisiblePodCount = visibleGrids.Count.ToString();

            isLayoutChanged = true;

            foreach (var child in PodContentGrid.Children)
            {
                if (child is not Grid podGrid) continue;

                if (podGrid.Children[1] is not ContentControl contentControl) continue;

                if (contentControl.Content is not Pods pod) continue;

                var pvm = pod.DataContext as PodsViewModel;

                // Placement is cleared on every cell, including those skipped by letter, so
                // ReloadPodGrid must assign a row and column to all of them.
                podGrid.ClearValue(Grid.ColumnProperty);
                podGrid.ClearValue(Grid.RowProperty);
                podGrid.ClearValue(Grid.RowSpanProperty);

                if (podLetter != pvm!.PodLetter) continue;

                // A pod with a stopped timer may be hidden. A running timer leaves the cell shown
                // without a warning, although the layout is still reloaded.
                if (pod.ShowerTimer == null || !pod.ShowerTimer.IsEnabled)
                {
                    podGrid.IsHitTestVisible = false;
                    podGrid.IsVisible = false;
                    podGrid.IsEnabled = false;
                }
            }

            await ReloadPodGrid();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error resetting pod visibility: " + ex.Message);
        }
    }

    /// <summary>
    /// The toggle's Tag supplies the pod letter and its IsChecked state gives the wanted
    /// visibility.
    /// </summary>
    private async void PodVisibilityToggle_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not ToggleButton toggleButton) return;

            var visibleGrids = PodContentGrid.Children
                .OfType<Grid>()
                .Where(c => c.IsEnabled)
                .ToList();

            // The count is taken before this toggle is applied, so hiding is refused while only
            // one pod is shown.
            if (visibleGrids.Count < 2 && toggleButton.IsChecked == false)
            {
                toggleButton.IsChecked = true;
                ShowWarningToast("Cannot hide all pods. At least one pod must remain visible.");
                return;
            }

            if (vm != null)
                vm.VisiblePodCount = visibleGrids.Count.ToString();

            isLayoutChanged = true;

            // A Tag of "B" gives 'B'. A null or empty Tag gives null, which matches no pod, but
            // every cell's placement is still cleared and the grid reloaded.
            var podLetter = toggleButton.Tag?.ToString()?.FirstOrDefault();
            var showPod = toggleButton.IsChecked!.Value;

            foreach (var child in PodContentGrid.Children)
            {
                if (child is not Grid podGrid) continue;

                if (podGrid.Children[1] is not ContentControl contentControl) continue;

                if (contentControl.Content is not Pods pod) continue;

                var letter = (pod.DataContext as PodsViewModel)!.PodLetter;

                podGrid.ClearValue(Grid.ColumnProperty);
                podGrid.ClearValue(Grid.RowProperty);
                podGrid.ClearValue(Grid.RowSpanProperty);

                if (letter != podLetter) continue;

                if (pod.ShowerTimer is { IsEnabled: true })
                {
                    ShowWarningToast("Cannot hide pod with active timer");
                    // Flipping the toggle back keeps it in step with the cell, which stays as it
                    // was.
                    toggleButton.IsChecked = !toggleButton.IsChecked;
                }
                else
                {
                    podGrid.IsHitTestVisible = showPod;
                    podGrid.IsVisible = showPod;
                    podGrid.IsEnabled = showPod;
                }
            }

            await ReloadPodGrid();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error resetting pod visibility: " + ex.Message);
        }
    }

    /// <summary>
    /// Resets the single configured pod whose letter is the first character of the menu item's
    /// CommandParameter. It follows the same skip rules as SetupPodGrid but without the pauses or
    /// disabling Start.
    /// </summary>
    private async void MenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not MenuItem menuItem) return;

            var podLetter = menuItem.CommandParameter!.ToString()![0];
            Console.WriteLine($"Resetting pods for letter: {podLetter}");
            foreach (var child in PodContentGrid.Children)
            {
                if (child is not Grid podGrid) continue;

                if (podGrid.Children[1] is not ContentControl contentControl) continue;

                // ReSharper disable once UseNegatedPatternInStatement
                if (contentControl.Content is not Pods pod) continue;
                // Only pods marked configured and holding no timer object are reset.
                if (pod is { IsPodConfigured: false }) continue;

                if(pod.ShowerTimer != null)  continue;

                if (pod.DataContext is not PodsViewModel { } pvm) continue;

                if (pvm.PodLetter != podLetter) continue;

                pvm.IsPodConfigured = false;
                pod.ResetPod();
                pod.HardResetRoomsVisualOrder();
                // Returning here stops at the first match, so at most one pod is reset even if
                // several share the letter.
                return;
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception);
        }
    }
}
