/*
 * Builds and manages the main window's five pod panels and the window controls around them.
 * LoadPodContent creates one Pods view per slot from shared settings. After that,
 * SetPodVisibility, TogglePodVisibility and HideOtherPods change visibility by flipping a pod
 * Grid's IsEnabled, IsVisible and hit testing and then calling ReloadPodGrid; a refused hide falls
 * back to the full reset path, which shows every pod again and puts the views back in A, B, C, D,
 * O order. Each pod is found by walking PodContentGrid and taking the ContentControl at index 1 of
 * each child Grid. Sounds go through a channel drained by a single background worker, and the
 * remaining handlers minimize, maximize, close and open or close the welcome box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives; 
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using LiveChartsCore.Kernel;
using NAudio.Wave;
using ShowerManager3.Services;
using ShowerManager3.ViewModels;
using Timer = System.Timers.Timer;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the five pod views, each with its own view model. Every pod gets the audio and flash
    /// settings. Pod 'O' has five rooms and, depending on HideOtherPod, starts hidden.
    /// </summary>
    private void LoadPodContent()
    {
        // Shared holds the stored per-pod shower orders and the default shower time; when vm is
        // null, localSettings is null and every value read from it below is null too.
        var localSettings = vm?._settings.Shared;
        
        // A pod counts as having history when its stored order string is neither null nor empty;
        // without a view model all five flags are skipped.
        if (vm is not null) vm.DoesPod1HaveHistory = !string.IsNullOrEmpty(localSettings?.Pod1ShowerOrder);
        if (vm is not null) vm.DoesPod2HaveHistory = !string.IsNullOrEmpty(localSettings?.Pod2ShowerOrder);
        if (vm is not null) vm.DoesPod3HaveHistory = !string.IsNullOrEmpty(localSettings?.Pod3ShowerOrder);
        if (vm is not null) vm.DoesPod4HaveHistory = !string.IsNullOrEmpty(localSettings?.Pod4ShowerOrder);
        if (vm is not null) vm.DoesPod5HaveHistory = !string.IsNullOrEmpty(localSettings?.Pod5ShowerOrder);
        
        // Every pod takes the same audio, stats, ordering and flash settings from Settings; only
        // the order history, letter, name and room names differ, and HostWindow gives the view a
        // reference back to this window.
        Pod1Content.Content = new Pods
        {
            DataContext = new PodsViewModel
            {
                AudioNotificationsEnabled = Settings?.PodAudioNotificationsEnabled,
                ShowPodStatsWhenFinished = Settings?.ShowPodStatsWhenDone,
                ShowRoomsInOrderOfShower = Settings?.ShowRoomsInOrderOfShower,
                ShowerOrderHistory = localSettings?.Pod1ShowerOrder,
                DefaultShowerTime = localSettings?.DefaultShowerTime,
                FlashEnabled = Settings?.PodFlashEnabled,
                FlashInterval = Settings?.PodFlashInterval,
                FlashCount = Settings?.PodFlashCount,
                FlashOpacity = Settings?.PodFlashOpacity,
                PodLetter = 'A',
                PodName = "Alpha",
                RoomName1 = "A1",
                RoomName2 = "A2",
                RoomName3 = "A3",
                RoomName4 = "A4",
            },
            HostWindow = this
        };

        Pod2Content.Content = new Pods
        {
            DataContext = new PodsViewModel
            {
                AudioNotificationsEnabled = Settings?.PodAudioNotificationsEnabled,
                ShowPodStatsWhenFinished = Settings?.ShowPodStatsWhenDone,
                ShowRoomsInOrderOfShower = Settings?.ShowRoomsInOrderOfShower,
                ShowerOrderHistory = localSettings?.Pod2ShowerOrder,
                DefaultShowerTime = localSettings?.DefaultShowerTime,
                FlashEnabled = Settings?.PodFlashEnabled,
                FlashInterval = Settings?.PodFlashInterval,
                FlashCount = Settings?.PodFlashCount,
                FlashOpacity = Settings?.PodFlashOpacity,
                PodLetter = 'B',
                PodName = "Bravo",
                RoomName1 = "B1",
                RoomName2 = "B2",
                RoomName3 = "B3",
                RoomName4 = "B4",
            },
            HostWindow = this
        };

        Pod3Content.Content = new Pods
        {
            DataContext = new PodsViewModel
            {
                AudioNotificationsEnabled = Settings?.PodAudioNotificationsEnabled,
                ShowPodStatsWhenFinished = Settings?.ShowPodStatsWhenDone,
                ShowRoomsInOrderOfShower = Settings?.ShowRoomsInOrderOfShower,
                ShowerOrderHistory = localSettings?.Pod3ShowerOrder,
                DefaultShowerTime = localSettings?.DefaultShowerTime,
                FlashEnabled = Settings?.PodFlashEnabled,
                FlashInterval = Settings?.PodFlashInterval,
                FlashCount = Settings?.PodFlashCount,
                FlashOpacity = Settings?.PodFlashOpacity,
                PodLetter = 'C',
                PodName = "Charlie",
                RoomName1 = "C1",
                RoomName2 = "C2",
                RoomName3 = "C3",
                RoomName4 = "C4",
            },
            HostWindow = this
        };

        Pod4Content.Content = new Pods
        {
            DataContext = new PodsViewModel
            {
                AudioNotificationsEnabled = Settings?.PodAudioNotificationsEnabled,
                ShowPodStatsWhenFinished = Settings?.ShowPodStatsWhenDone,
                ShowRoomsInOrderOfShower = Settings?.ShowRoomsInOrderOfShower,
                ShowerOrderHistory = localSettings?.Pod4ShowerOrder,
                DefaultShowerTime = localSettings?.DefaultShowerTime,
                FlashEnabled = Settings?.PodFlashEnabled,
                FlashInterval = Settings?.PodFlashInterval,
                FlashCount = Settings?.PodFlashCount,
                FlashOpacity = Settings?.PodFlashOpacity,
                PodLetter = 'D',
                PodName = "Delta",
                RoomName1 = "D1",
                RoomName2 = "D2",
                RoomName3 = "D3",
                RoomName4 = "D4",
            },
            HostWindow = this
        };

        // The fifth slot is pod 'O', the only one with a fifth room and IsFiveRooms set, and the
        // one the HideOtherPod setting and the hide limits treat specially.
        Pod5Content.Content = new Pods
        {
            DataContext = new PodsViewModel
            {
                AudioNotificationsEnabled = Settings?.PodAudioNotificationsEnabled,
                ShowPodStatsWhenFinished = Settings?.ShowPodStatsWhenDone,
                ShowRoomsInOrderOfShower = Settings?.ShowRoomsInOrderOfShower,
                ShowerOrderHistory = localSettings?.Pod5ShowerOrder,
                DefaultShowerTime = localSettings?.DefaultShowerTime,
                FlashEnabled = Settings?.PodFlashEnabled,
                FlashInterval = Settings?.PodFlashInterval,
                FlashCount = Settings?.PodFlashCount,
                FlashOpacity = Settings?.PodFlashOpacity,
                PodLetter = 'O',
                PodName = "Other",
                RoomName1 = "OBS",
                RoomName2 = "MP1",
                RoomName3 = "MP2",
                RoomName4 = "V41",
                RoomName5 = "HLD",
                IsFiveRooms = true
            },
            HostWindow = this
        };
        
        // 1: hide the 'Other' pod when it has no configuration
        // 2: always hide the 'Other' pod
        if (vm?.HideOtherPod > 0)
        {
            // Mode 1 hides 'Other' when it has no stored order, null or empty.
            if (vm?.HideOtherPod == 1 && string.IsNullOrEmpty(localSettings?.Pod5ShowerOrder))
                TogglePodVisibility('O');
            // Mode 2 hides 'O' whatever its stored order; TogglePodVisibility returns void, so it
            // is started here without being awaited.
            if (vm?.HideOtherPod == 2)
                TogglePodVisibility('O');
        }
    }
    
    private void MaximizeBtnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only a Button sender is handled, because its content is read below to relabel it.
        if (sender is not Button button) return;
        
        // The settings flyout is closed first; if the settings button is missing or its flyout is
        // not a Flyout, the click returns here and the window state does not change.
        var settingsBtnElement = this.SettingsBtn;
        if (settingsBtnElement is null) return;
        
        if (settingsBtnElement.Flyout is not Flyout settingsBtnFlyout) return;
        settingsBtnFlyout.Hide();

        if (button.Content is StackPanel stackPanel)
        {
            // The icon is expected as the first TextBlock and the label as the second;
            // ElementAtOrDefault gives null for a missing one, so either can be absent without
            // throwing.
            var textElements = stackPanel.Children.OfType<TextBlock>().ToList();

            var iconText = textElements.ElementAtOrDefault(0);
            var labelText = textElements.ElementAtOrDefault(1);

            // A minimized window matches neither case and is left as it is.
            switch (WindowState)
            {
                // Maximized and full screen both return to Normal, the button again offers to
                // maximize, and the outer container gets back its corner radius of 10.
                case WindowState.Maximized or WindowState.FullScreen:
                    if (iconText is not null) iconText.Text = "compress";    
                    if (labelText is not null) labelText.Text = "Maximize";
                    
                    WindowState = WindowState.Normal;
                    
                    ParentCont.CornerRadius = new Avalonia.CornerRadius(10);
                    break;
                
                // From Normal the window maximizes, the button switches to a restore label, and
                // the container's corner radius drops to 0.
                case WindowState.Normal:
                    if (iconText is not null) iconText.Text = "up-down-left-right";    
                    
                    if (labelText is not null) labelText.Text = "Restore";
                    
                    WindowState = WindowState.Maximized;
                    
                    ParentCont.CornerRadius = new Avalonia.CornerRadius(0);
                    break;
            }
        }
    }
    
    private void MinimizeBtnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The app menu flyout is hidden before minimizing; without an AppMenuBtn carrying a
        // Flyout, the window is not minimized.
        var appMenuBtnElement = this.AppMenuBtn;
        if (appMenuBtnElement is null) return;
        
        if (appMenuBtnElement.Flyout is not Flyout appMenu) return;
        appMenu.Hide();
        
        WindowState = WindowState.Minimized;
    }
    
    private async void NewCloseBtn_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The body is wrapped in try/catch because this is an async void handler, so no caller
        // could catch an exception escaping it.
        try
        {
            var appMenuBtnElement = this.AppMenuBtn;
            if (appMenuBtnElement is null) return;
        
            if (appMenuBtnElement.Flyout is not Flyout appMenu) return;
            appMenu.Hide();
            
            // CanCloseApp set to false blocks closing; a null view model does not.
            if (vm?.CanCloseApp == false) return;

            // Confirmation is asked only while some pod is configured and fewer than all five
            // report done; with all five done, or none configured, the app closes without asking.
            if (vm?.IsAnyPodConfigured == true && HowManyPodsDone() < 5)
                if (!await ConfirmAsync("Some Pods are configured or are in use. Do you still want to close app?",
                        "Confirm Close App")) return;

            // The main content fades first, then after a one second pause the whole window turns
            // transparent and closes.
            MainContent.Opacity = 0;
            await Task.Delay(1000);
            Opacity = 0;
            Close();
        }
        catch
        {
            Console.WriteLine("Error closing app");
        }
    }
    
    /// <summary>
    /// Counts the pod views whose _isPodDone is set, so the result runs from 0 to the number of pod
    /// slots; each child Grid must have at least two children.
    /// </summary>
    private int HowManyPodsDone()
    {
        var podsDone = 0;
        
        foreach (var item in PodContentGrid.Children)
        {
            if (item is Grid podGrid)
            {
                if (podGrid.Children[1] is ContentControl innerContentControl)
                {
                    if (innerContentControl.Content is Pods podContent)
                        if (podContent._isPodDone)
                            podsDone++;
                }
            }
        }

        return podsDone;
    }
    
    private async void PodVisibilityResetBtn_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // Nothing is done when no layout change was recorded and all five pods are visible. A
            // refused hide calls this with null arguments after putting its pod back, and still
            // passes this check because two or four pods are then visible, not five.
            if (!isLayoutChanged && GetVisiblePodCount() == 5) return;
            
            // The toggles are checked to match the five pods that ResetPodVisibility is about to
            // show, and UpdatePodVisibilityControls runs last, after the grid is laid out again.
            SettingsBox.IsVisible = false;
            isLayoutChanged = false;
            
            ResetPodVisibilityToggleBtns();
            await ResetPodVisibility();
            await ReloadPodGrid();
            UpdatePodVisibilityControls();
        }
        catch(Exception exp)
        {
            Console.WriteLine("Error resetting pod visibility: " + exp.Message);
        }
    }
    
    /// <summary>
    /// Counts by IsVisible, while the toggle and hide code reads IsEnabled; the setters in this
    /// class always change the two together.
    /// </summary>
    private int GetVisiblePodCount()
    {
        return PodContentGrid.Children
            .OfType<Grid>()
            .Where(grid => grid.IsVisible)
            .ToList().Count;
    }
    
    private async void PodVisibilityShowConfiguredBtn_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // With all five pods visible there is nothing left to show, so only a warning toast
        // appears.
        if (GetVisiblePodCount() == 5)
        {
            ShowWarningToast("All pods are visible.");
            return;
        }
        
        // Marking the layout as changed lets the reset button act later even if all five pods end
        // up visible.
        isLayoutChanged = true;
        // The grid fades out for half a second while pods are shown, then fades back in after a
        // final reload.
        PodContentGrid.Opacity = 0;
        await Task.Delay(500);
        foreach (var item in PodContentGrid.Children)
        {
            if (item is Grid podGrid)
            {
                if (podGrid.Children[1] is ContentControl innerContentControl)
                {
                    // Only configured pods are shown; unconfigured pods keep their current state,
                    // because SetPodVisibility is called with true here and never hides anything.
                    if (innerContentControl.Content is Pods { IsPodConfigured: true } podContent)
                    {
                        if (podContent.DataContext is PodsViewModel podsViewModel)
                        {
                            await SetPodVisibility(podsViewModel.PodLetter, true);
                        }
                    }
                }
            }
        }
        await ReloadPodGrid();
        UpdatePodVisibilityControls();
        PodContentGrid.Opacity = 1;
    }
    
    private void ResetPodVisibilityToggleBtns()
    {
        // Every ToggleButton in PodVisibilityGrid is checked, whichever pod it stands for, to
        // match the all-visible state the reset restores.
        foreach (var element in PodVisibilityGrid.Children)
        {
            if (element is ToggleButton btn)
            {
                btn.IsChecked = true;
            }
        }
    }
    
    /// <summary>
    /// Makes every pod visible, enabled and hit-testable again, and puts the pod views back into
    /// slots in A, B, C, D, O order behind a half-second fade.
    /// </summary>
    private async Task ResetPodVisibility()
    {
        try
        {
            PodContentGrid.Opacity = 0;
            await Task.Delay(500);
            
            // actualOrder and containerOrder are indexed by slot: slot i records the letter and
            // view found there, and a slot without a pod view keeps a null letter that matches no
            // expected letter.
            var expectedOrder = new char?[] { 'A', 'B', 'C', 'D', 'O' };
            var actualOrder = new char?[5];
            var containerOrder = new object[5];
            
            // Reset grid order
            for (int i = 0; i < PodContentGrid.Children.Count; i++)
            {
                if (PodContentGrid.Children[i] is Grid podGrid)
                {
                    if (podGrid.Children[1] is ContentControl podContainer)
                    {
                        if (podContainer.Content is Pods podContent)
                        {
                            if (podContent.DataContext is PodsViewModel podsViewModel)
                            {
                                actualOrder[i] = podsViewModel.PodLetter;
                                podContent.PodHidden = false;
                    
                                // Clearing Column, Row and RowSpan returns each slot Grid to its
                                // default placement, dropping whatever position the last grid
                                // reload gave it.
                                podGrid.ClearValue(Grid.ColumnProperty);
                                podGrid.ClearValue(Grid.RowProperty);
                                podGrid.ClearValue(Grid.RowSpanProperty);
                    
                                podGrid.IsVisible = true;
                                podGrid.IsEnabled = true;
                                podGrid.IsHitTestVisible = true;
                    
                                containerOrder[i] = podContent;
                                // Every view is detached before any is reattached, because an
                                // Avalonia control can have only one parent at a time.
                                podContainer.Content = null;
                            }
                        }
                    }
                }
            }

            // Re-attach to the grid
            for (int i = 0; i < expectedOrder.Length; i++)
            {
                // For each expected letter, the slots are searched for a match. With actualOrder
                // B, A, C, D, O, position 0 wants 'A', finds it at j = 1, and receives pod A's
                // view.
                for (int j = 0; j < actualOrder.Length; j++)
                {
                    if (actualOrder[j] == expectedOrder[i])
                    {
                        ((PodContentGrid.Children[i] as Grid).Children[1] as ContentControl).Content = containerOrder[j];
                    }
                }
            }
            
            PodContentGrid.Opacity = 1;
        }catch {}
    }
    
    
    public void PlayMp3(string fileName)
    {
        // Nothing plays in the designer.
        if (Design.IsDesignMode) return;

        // A clip is queued only when neither the app volume nor the system volume is zero; with no
        // view model both comparisons are null != 0, which counts as non-zero.
        if (vm?.Volume != 0 && vm?.SysVolume != 0)
        {
            // The worker is started, or found still running, before the name is written, so a
            // reader is there to drain the channel.
            StartSoundWorker();
            _soundQueue.Writer.TryWrite(fileName);
        }
    }
    
    private void StartSoundWorker()
    {
        // If worker already running, do nothing
        if (_soundWorkerTask is { IsCompleted: false }) return;

        // A completed worker's token source is cancelled and replaced, so the new loop gets a
        // fresh token.
        _soundWorkerCts?.Cancel();
        _soundWorkerCts = new CancellationTokenSource();

        // The loop runs on the thread pool, off the UI thread.
        _soundWorkerTask = Task.Run(() => SoundWorkerLoopAsync(_soundWorkerCts.Token));
    }
    
    private async Task SoundWorkerLoopAsync(CancellationToken token)
    {
        try
        {
            // WaitToReadAsync returns false once the channel is completed, which ends the loop.
            // Cancelling the token throws OperationCanceledException, which is treated as a normal
            // stop; any other error is logged and also ends the loop.
            while (await _soundQueue.Reader.WaitToReadAsync(token))
            {
                // Each waiting item is drained in arrival order, and PlayOneAsync is awaited
                // before the next item is read.
                while (_soundQueue.Reader.TryRead(out var file))
                {
                    await PlayOneAsync(file, token);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Console.WriteLine("Error in sound worker loop: " + e.Message);
        }
    }
    
    private async void WelcomeBoxCloseBtn_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // The handler is async void, so errors are caught and logged here instead of escaping.
            await CloseWelcomeBox();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error closing welcome box: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Runs synchronously and returns an already completed task; the outer catch turns anything
    /// thrown outside the inner block into a faulted task.
    /// </summary>
    private Task CloseWelcomeBox()
    {
        try
        {
            try
            {
                // Without a view model there is nothing to close; any error from setting
                // WelcomeBoxOpened is swallowed by the inner catch.
                if (vm is null) return Task.CompletedTask;
                vm.WelcomeBoxOpened = false;
            }
            catch { }
            
            return Task.CompletedTask;
        }
        catch (Exception exception)
        {
            return Task.FromException(exception);
        }   
    }
    
    private async void ShowWelcomeBoxBtn_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            await ShowWelcomeBox();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error showing welcome box: " + ex.Message);
        }
    }
    
    private Task ShowWelcomeBox()
    {
        try
        {
            try
            {
                if (vm is null) return Task.CompletedTask;
                // Unlike closing, a failure while opening is logged rather than dropped silently.
                vm.WelcomeBoxOpened = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error opening welcome box: " + exception.Message);
            }
            
            return Task.CompletedTask;
        }
        catch (Exception exception)
        {
            return Task.FromException(exception);
        }   
    }
    

    /// <summary>
    /// The chosen pod is shown first, then every other shown pod except 'O' is hidden one at a
    /// time, so the hide limits in SetPodVisibility apply to each step in turn and never
    /// meet fewer than two shown pods.
    /// </summary>
    public async Task HideOtherPods(char podLetter)
    {
        await SetPodVisibility(podLetter, true);
        foreach (var item in PodContentGrid.Children)
        {
            if (item is Grid podGrid)
            {
                if (podGrid.Children[1] is ContentControl innerContentControl)
                {
                    if (innerContentControl.Content is Pods podContent)
                    {
                        if (podContent.DataContext is PodsViewModel podsViewModel)
                        {
                            // The chosen pod stays, and a hidden one has nothing to hide
                            if (podsViewModel.PodLetter == podLetter || !podGrid.IsEnabled)
                                continue;
                            // If PodName is not 'Other' then hide it
                            if (podsViewModel.PodLetter != 'O')
                                await SetPodVisibility(podsViewModel.PodLetter, false);
                            else
                                PodHiddenMessage("The 'Other' pod cannot be hidden when 'Other' is visible.");
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Every visibility refusal reaches the user as a warning toast through this one method.
    /// </summary>
    private void PodHiddenMessage(string message) => ShowWarningToast(message);

    /// <summary>
    /// Finds the pod whose name is exactly "Other" and reports its IsEnabled state as its
    /// visibility; returns false when no such pod view is found.
    /// </summary>
    private bool IsOtherPodVisible()
    {
        foreach (var item in PodContentGrid.Children)
        {
            if (item is Grid podGrid)
            {
                if (podGrid.Children[1] is ContentControl innerContentControl)
                {
                    if (innerContentControl.Content is Pods podContent)
                    {
                        if (podContent.DataContext is PodsViewModel podsViewModel)
                            if (podsViewModel.PodName == "Other")
                                return podGrid.IsEnabled;
                    }
                }
            }
        }

        return false;
    }
    
    /// <summary>
    /// Walks every pod slot. The matching slot gets IsEnabled, IsHitTestVisible and IsVisible set
    /// to showPod and PodHidden set to the opposite. ReloadPodGrid is awaited once for every pod
    /// view walked, not only for the matching one.
    /// </summary>
    private async Task SetPodVisibility(char podLetter, bool showPod)
    {
        foreach (var element in PodContentGrid.Children)
        {
            if (element is Grid grid)
            {
                if (grid.Children[1] is ContentControl innerContentControl)
                {
                    if (innerContentControl.Content is Pods podContent)
                    {
                        if (podContent.DataContext is PodsViewModel podsViewModel)
                        {
                            // The count is taken before the change, so it still includes the pod
                            // about to be hidden.
                            var visiblePodQty = GetVisiblePodCount();

                            if (podsViewModel.PodLetter == podLetter)
                            {
                                grid.IsEnabled = showPod;
                                grid.IsHitTestVisible = showPod;
                                grid.IsVisible = showPod;
                                podContent.PodHidden = !showPod;

                                // A hide is refused when it would leave a single pod, meaning two
                                // were shown before, or when 'Other' would be hidden while four
                                // are shown. With A, B, D and O shown, hiding O is undone, but
                                // hiding A is allowed and leaves three.
                                switch (showPod)
                                {
                                    // Hide
                                    case false when (visiblePodQty == 2 ||
                                                     visiblePodQty == 4 && podsViewModel.PodName == "Other"):
                                        PodHiddenMessage("Cannot hide this pod.");
                                        
                                        // The changes made above are undone property by property
                                        // before the full reset starts.
                                        podContent.PodHidden = false;
                                        grid.IsEnabled = true;
                                        grid.IsHitTestVisible = true;
                                        grid.IsVisible = true;
                                        
                                        // The reset handler is async void and not awaited, so this
                                        // method returns while the reset is still running; the
                                        // reset shows all five pods in default order, not only the
                                        // one just put back.
                                        PodVisibilityResetBtn_OnClick(null, null);
                                        return;
                                    // [Un Hide] The grid is laid out again below, as for a hide
                                    case true:
                                        break;
                                }
                            }
                            
                            // [Hide] Pod other pod
                            await ReloadPodGrid();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Applies the same rules as SetPodVisibility, but the direction comes from the pod's current
    /// IsEnabled value: an enabled pod is hidden and a disabled one is shown. It returns void, so
    /// callers such as LoadPodContent cannot await it.
    /// </summary>
    public async void TogglePodVisibility(char podLetter)
    {
        foreach (var element in PodContentGrid.Children)
        {
            if (element is Grid grid)
            {
                if (grid.Children[1] is ContentControl innerContentControl)
                {
                    if (innerContentControl.Content is Pods podContent)
                    {
                        if (podContent.DataContext is PodsViewModel podsViewModel)
                        {
                            // isVisible and the visible count are read for each slot before
                            // anything changes, so only the matching slot's own value decides the
                            // flip.
                            var isVisible = grid.IsEnabled;
                            var visiblePodQty = GetVisiblePodCount();

                            if (podsViewModel.PodLetter == podLetter)
                            {
                                grid.IsEnabled = !isVisible;
                                grid.IsHitTestVisible = !isVisible;
                                grid.IsVisible = !isVisible;
                                podContent.PodHidden = isVisible;

                                // The refusal cases are the same as in SetPodVisibility: two
                                // shown, or 'Other' with four shown. In either case the pod is put
                                // back and the full reset is started.
                                switch (isVisible)
                                {
                                    // Hide
                                    case true when (visiblePodQty == 2 ||
                                                    visiblePodQty == 4 && podsViewModel.PodName == "Other"):
                                        PodHiddenMessage("Cannot hide this pod.");
                                        
                                        podContent.PodHidden = false;
                                        grid.IsEnabled = true;
                                        grid.IsHitTestVisible = true;
                                        grid.IsVisible = true;
                                        
                                        PodVisibilityResetBtn_OnClick(null, null);
                                        return;
                                    // [Un Hide] The grid is laid out again below, as for a hide
                                    case false:
                                        break;
                                }
                            }

                            // [Hide] Pod other pod
                            await ReloadPodGrid();
                        }
                    }
                }
            }
        }
    }
    
}
