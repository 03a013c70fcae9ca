using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using ShowerManager3.ViewModels;

namespace ShowerManager3.Views;

public partial class Pods : UserControl, INotifyPropertyChanged
{
    public void NextRoom()
    {
        // Any forward move makes going back possible again.
        if (!PreviousRoomBtn.IsEnabled) PreviousRoomBtn.IsEnabled = true;

        var endTime = DateTime.Now;
        RestartTimerBtn.IsVisible = false;
        StartTimerBtn.IsVisible = true;
        AddTimeBtn.IsEnabled = false;
        _showerDone = false;
        ToggleShowerDoneBtn.IsChecked = _showerDone;
        
        // Stop current shower timer and Warning timers.
        StopShowerTimer();
        
        // Update end time for current index value, as we may have been using the previous button.
        // Add 1 to index as we are using the sections display positions for item index in Grid.
        UpdateEndTimeBindings(_currentRoom + 1, endTime.ToString("hh:mm"));
        // Add Showered class to current room before starting the next.
        if (RoomGridContainer.Children[_currentRoom] is Grid currentRoomGrid)
        {   
            currentRoomGrid.Classes.Clear();
            currentRoomGrid.Classes.Add("RoomGrid");
            currentRoomGrid.Classes.Add("Showered");
        }
        
        // If we have completed all rooms, find what rooms that have not yet showered.
        var roomPos = FindRoomPos(_currentRoom);
        // -1 means no room is left to shower. In that case the current room stays marked Showered
        // and none of the reset steps below run.
        if (roomPos == -1) return;

        _currentRoom = roomPos;
        // This is for when we pass _currentRoom value into StopPodTimer and need it to add it to headerText.
        _currentRoomPos = _currentRoom + 1;
        
        // Mark specific _currentRoom as Showered.
        _hasShowered[roomPos] = true;

        ClearShoweringClasses();
        
        ProgressCircleForeground.SweepAngle = 0;        
        
        if (vm is not null)
            vm.StatusText = "Idle";

        ToggleShowerDoneBtn.IsEnabled = false;
        
        ResetProgressCircle();
        
        // Warnings are stopped and their icons reset only after the progress circle is cleared.
        // SweepAngle is set to zero again afterwards in case either reset changed it.
        StopAllWarnings();
        ResetWarningIcons();
        ProgressCircleForeground.SweepAngle = 0;

        // roomPos becomes the next position in _showerOrder. The Next button turns off once
        // that position reaches the last index of _hasShowered, so the final room cannot be
        // skipped past.
        roomPos += 1;
        if (roomPos >= _hasShowered.Length - 1) NextRoomBtn.IsEnabled = false;


        // If there are still rooms left to shower set the current visual room (_currentRoom) to _showerOrder[_currentRoom next item after break statement].
        var nextRoom = _showerOrder[roomPos];
        _currentRoom = nextRoom;
        
        // Clear all TextBlock bindings to current.
        ClearCurrentTextBindings();
        
        // Mark current room as Showering in code behind so that we can set _currentRoom to new room if we navigate.
        if (RoomGridContainer.Children[nextRoom] is not Grid { } grid) return;
        grid.Classes.Add("Showering");
        
        _isPodDone = false;

        _mainWindow?.SaveSessionData();
    }

    private void ClearCurrentTextBindings()
    {
        if (vm is null) return;
        vm.CurrentRoomTotalTime = "--:--";
        vm.CurrentRoomRemainingTime = "--:--";
        vm.CurrentRoomStartTime = "--:--";
        vm.CurrentRoomEndTime = "--:--";
    }

    private void ClearShoweringClasses()
    {
        foreach (var child in RoomGridContainer.Children)
        {
            if (child is Grid grid)
                grid.Classes.Remove("Showering");
        }
    }
    
    private void StopTimerBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        StopTimer();

        // Show Pod Stats when finished, if settings is on.
        if (vm?.ShowPodStatsWhenFinished != true)
            return;

        // Show Pod Stats graph flyout.
        if (_currentRoom != _showerOrder?[^1]) return;
        InfoSplitView.IsPaneOpen = true;
        _isPodDone = true;
    }

    private void StopTimer()
    {
        _showerDone = false;
        _blinkProgressCircle = false;
        ToggleShowerDoneBtn.IsChecked = _showerDone;
        RestartTimerBtn.IsVisible = false;
        StartTimerBtn.IsVisible = true;
        AddTimeBtn.IsEnabled = false;
        
        StopAllWarnings();
        ResetWarningIcons();
        
        StopShowerTimer();

        var endTime = DateTime.Now;
        
        ToggleShowerDoneBtn.IsEnabled = false;
        
        if (vm is not null)
            vm.StatusText = "Idle";
        
        ProgressCircleForeground.SweepAngle = 0;
        ProgressCircleForeground.Classes.Remove("Done");
        
        // Update end time for current index value, as we may have been using the previous button.
        // Add 1 to index as we are using the sections display positions for item index in Grid.
        UpdateEndTimeBindings(_currentRoom + 1, endTime.ToString("hh:mm"));
        
        _mainWindow?.SaveSessionData();
    }

    private void StopShowerTimer()
    {
        // With no timer running, only the running flag is cleared.
        if (ShowerTimer is null)
        {
            SetShowerTimerRunning(false);
            return;
        }
        // Unsubscribe ShowerTimerTick event.
        ShowerTimer.Tick -= ShowerTimerTick;
        ShowerTimer?.Stop();
        ShowerTimer = null;
        
        SetShowerTimerRunning(false);
    }
    
    private void ToggleShowerDoneBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton btn) return;
        // The toggle is two-state here, so IsChecked always holds a value.
        _showerDone = btn.IsChecked!.Value;
        
        if (_showerDone)
        {
            FirstWarningBtn.Classes.Add("Done");
            SecondWarningBtn.Classes.Add("Done");
            _blinkFirstWarning = false;
        }

        _mainWindow?.SaveSessionData();
    }
    
    private int?[] GetShowerTimes() => vm!.GetShowerTimes();

    private void SettingsSaveBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        _showerTimes = GetShowerTimes();
        SettingsContainer.IsVisible = false;
    }

    /// <summary>
    /// The open pane is raised above the rooms, and it drops behind them when closed so it does not
    /// take clicks.
    /// </summary>
    private void InfoSplitView_OnPaneOpened(object? sender, RoutedEventArgs e) => InfoSplitView.ZIndex = 100;

    private void InfoSplitView_OnPaneClosed(object? sender, RoutedEventArgs e) => InfoSplitView.ZIndex = -1;
    
    private async void StopWarningTimerBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Button btn) return;
            // CommandParameter must be 1, 2 or 3 to mark a warning as given. Any other number is
            // still passed to StopWarningTimer. Text that is not a number throws and is only
            // logged.
            var warningNumber = int.Parse(btn.CommandParameter!.ToString()!);
            switch (warningNumber)
            {
                case 1:
                    _firstWarningGiven = true;
                    break;
                case 2:
                    _secondWarningGiven = true;
                    break;
                case 3:
                    _thirdWarningGiven = true;
                    break;
            }
            StopWarningTimer(warningNumber);
            
            // When _mainWindow is null, awaiting a null task throws, and the catch only logs it.
            await _mainWindow.SaveSessionData();
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception);
        }
    }

    private void SettingsResetBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        vm?.ResetRoomNames();
        vm?.ResetShowerTimes();
    }

    public void ResizeEvent()
    {
        // The warning buttons are capped at two thirds of the progress circle's width. A 300 wide
        // circle gives a 200 maximum.
        WarningBtnCont.MaxWidth = ProgressCircleCont.Bounds.Width / 1.5;

        // The stats pane and the rooms shown in shower order follow the pod's new size.
        InfoSplitView.OpenPaneLength = InfoSplitViewBg.Bounds.Height;
        if (ShowRoomsInOrderOfShower is true)
            RearrangeRooms();
    }


    private void PodHideBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        if (PodSettingsBtn.Flyout is Flyout { } flyout) flyout.Hide();
        
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { } desktop ||
            desktop.MainWindow is not MainWindow mainWindow)
            return;
        
        mainWindow.TogglePodVisibility(vm!.PodLetter);                
    }

    private void AddSecondsBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // The parameter is negated, so a positive value moves the start and end earlier. A value
        // of 30 shifts both times back by 30 seconds, which leaves less time remaining.
        var numOfSeconds = int.Parse(btn.CommandParameter!.ToString()!) * -1;

        var newStartTime = _startTime.AddSeconds(numOfSeconds);
        var newEndTime = _endTime.AddSeconds(numOfSeconds);
       

        _startTime = newStartTime;
        _endTime = newEndTime;
        ShowerTimerStartTime = _startTime;
        
        
        // If the shift pushes the end time to now or earlier, the shower is shown as out of time
        // ("OOT"). Warnings are stopped, the circle is filled and blinks, and every warning is
        // marked Done.
        if (newEndTime <= DateTime.Now)
        {
            _showerDone = false;
            ToggleShowerDoneBtn.IsChecked = _showerDone;
            AddTimeBtn.IsEnabled = false;
            StopAllWarnings();
                
            ToggleShowerDoneBtn.IsEnabled = false;

            if (vm is not null)
                vm.StatusText = "OOT";
            
            ProgressCircleForeground.SweepAngle = 360;
            if (!ProgressCircleForeground.Classes.Contains("Done"))
                ProgressCircleForeground.Classes.Add("Done");

            if (!FirstWarningBtn.Classes.Contains("Done"))
                FirstWarningBtn.Classes.Add("Done");
            if (!SecondWarningBtn.Classes.Contains("Done"))
                SecondWarningBtn.Classes.Add("Done");
            if (!ThirdWarningBtn.Classes.Contains("Done"))
                ThirdWarningBtn.Classes.Add("Done");
            BlinkProgressCircle();            
        }

        UpdateStartTimeBindings(_currentRoom + 1,_startTime.ToString("hh:mm"));

        PodControls.Classes.Remove("active");
        
        _mainWindow?.SaveSessionData();        
    }

    // Start the timer, we will also StopTimer before we begin 
    // so that we can use this for both start and reset times.        
    private void RestartTimerBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        RestartTimer();
    }

    private void RestartTimer()
    {
        // RestartTimer, Time has changed outside of expected parameters (started showering from a different room).
        StopTimer();
        // StopTimer records an end time for the current room before the new start is set to now.
        StartTimer(DateTime.Now, true);
    }


    private void PreviousRoomBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        var previousRoomPos = GetPrevious(_currentRoom);
        // If we have moved back one then hasShowered[i] is this item.
        // If we have moved back 2 then hasShowered[i - 1] has to become false as we have passed over it.
        switch (previousRoomPos)
        {
            // A negative result means there is no earlier room, so nothing changes.
            case < 0: return;
            // Position 0 is the first room in the order, so the Previous button is turned off.
            case 0:
                PreviousRoomBtn.IsEnabled = false;
                break;
        }

        _currentRoom = previousRoomPos;
        _currentRoomPos = previousRoomPos;

        if (RoomGridContainer.Children[_showerOrder[previousRoomPos]] is not Grid grid)
            return;
        
        grid.Classes.Clear();
        grid.Classes.Add("RoomGrid");
        grid.Classes.Add("Showering");
        grid.Classes.Add("Active");

        // The grid index is the room number stored at that position.
        var newCurrentRoom = _showerOrder[previousRoomPos];

        RestartTimerBtn.IsVisible = false;
        StartTimerBtn.IsVisible = true;
        NextRoomBtn.IsEnabled = true;
        AddTimeBtn.IsEnabled = false;
        _showerDone = false;
        ToggleShowerDoneBtn.IsChecked = _showerDone;
        
        // Stop current shower timer but not warning timers.
        // This is because we want to keep any warning time left and resume it if we return to this room.
        StopShowerTimer();
        // The room returned to is marked as not showered, so FindRoomPos will offer it again.
        _hasShowered[previousRoomPos] = false;

        ClearShoweringClasses();
        
        ProgressCircleForeground.SweepAngle = 0;        
        
        if (vm is not null)
            vm.StatusText = "Idle";

        ToggleShowerDoneBtn.IsEnabled = false;
        
        ResetProgressCircle();
        
        StopAllWarnings();
        ResetWarningIcons();
        ProgressCircleForeground.SweepAngle = 0;
        
        _currentRoom = newCurrentRoom;

        // Clear all TextBlock bindings to current.
        ClearCurrentTextBindings();
        
        // Mark current room as Showering in code behind so that we can set _currentRoom to new room if we navigate.
        if (RoomGridContainer.Children[newCurrentRoom] is not Grid gridCurrent)
            return;
        
        gridCurrent.Classes.Add("Showering");
        
        _isPodDone = false;
        
        _mainWindow?.SaveSessionData();
    }
    
    private void FlyoutBase_OnClosed(object? sender, EventArgs e)
    {
        // Remove active class from ShowerControls.cs so that we can extend the background when active.
        PodControls.Classes.Remove("active");
    }

    private void ShowerOrderHistoryBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        ApplyShowerHistory();
    }

    public async void ApplyShowerHistory()
    {
        try
        {
            // The pod is reset first, so the replayed toggles build a fresh order rather than
            // adding to the current one.
            await ResetPod();
        
            // The history is a comma separated list of room indices, replayed in the order they
            // were picked. An empty or non-numeric entry makes int.Parse throw, and a null history
            // fails at Split. Both end in the catch.
            var showerOrderHistory = vm?.ShowerOrderHistory
                .Split(',')
                .Select(int.Parse)
                .ToArray();
            
            // Replay stops at the first entry whose child is not a Grid holding a ToggleButton at
            // index 0. Rooms already toggled keep their state. An entry outside the child range
            // throws and is reported by the toast in the catch below.
            foreach (var item in showerOrderHistory!)
            {
                if (RoomGridContainer.Children[item] is not Grid currentGrid) return;
                if (currentGrid.Children[0] is not ToggleButton toggleButton) return;
            
                toggleButton.IsChecked = true;
            
                RoomToggleBtn(toggleButton, null);
            }
        }
        catch (Exception e)
        {
            _mainWindow?.ShowWarningToast(e.Message);
        }
    }
    
    private async void RearrangeRooms()
    {
        try
        {
            if (_showerOrder is null || _showerOrder.Length == 0) return;

            // Hide all rooms visually non-destructive.
            foreach (var child in RoomGridContainer.Children)
            {
                if (child is Grid grid)
                {
                    // Assuming these classes are not styled for animations
                    if (!grid.Classes.Contains("Active") && !grid.Classes.Contains("Showered"))
                    {
                        grid.Opacity = 0;
                    }
                }
            }
    
            // Ensure the layout updates to removed opacity being null.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

            // Layout bounds leave out render transforms, so these are the rooms' own slots even
            // after an earlier rearrange.
            _originalRoomBounds = RoomGridContainer.Children.Select(c => c.Bounds).ToArray();

            // Animation Logic
            var animationTasks = new List<Task>();

            for (var i = 0; i < _showerOrder.Length; i++)
            {
                var originalIndex = _showerOrder[i];

                if (RoomGridContainer.Children[originalIndex] is not Grid gridToMove)
                    continue;

                // Calculate the translation needed
                var deltaX = _originalRoomBounds[i].X - _originalRoomBounds[originalIndex].X;
                var deltaY = _originalRoomBounds[i].Y - _originalRoomBounds[originalIndex].Y;

                // Apply the initial translation transform
                gridToMove.RenderTransform = new TranslateTransform(deltaX, deltaY);

                // Create an animation to move the grid from its original position (0, 0) to its new slot
                var translationAnimation = new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(500), // Adjust animation duration as needed
                    Easing = new QuadraticEaseOut(), // Adjust easing as needed
                    Children =
                    {
                        new KeyFrame
                        {
                            // The animation runs from zero offset to the full delta, so the room
                            // slides from its laid-out place into its ordered slot.
                            Cue = new Cue(0d),
                            Setters =
                            {
                                new Setter(TranslateTransform.XProperty, 0.0),
                                new Setter(TranslateTransform.YProperty, 0.0)
                            }
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1d),
                            Setters =
                            {
                                new Setter(TranslateTransform.XProperty, deltaX),
                                new Setter(TranslateTransform.YProperty, deltaY)
                            }
                        }
                    }
                };

                // Run the animation asynchronously and add the task to the list
                animationTasks.Add(translationAnimation.RunAsync(gridToMove));
            }

            // Wait for all animations to complete before proceeding
            await Task.WhenAll(animationTasks);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }

    }
    
    private async Task ResetRoomsVisualOrder()
    {
        if (_showerOrder is null || _showerOrder.Length == 0) return;

        // Ensure the layout updates to removed opacity being null.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

        // Animation Logic
        var animationTasks = new List<Task>();

        foreach (var child in RoomGridContainer.Children)
        {
            if (child is Grid gridToMove)
            {
                gridToMove.ClearValue(OpacityProperty);

                // Only grids already moved by a TranslateTransform are animated back. Other grids
                // just get their opacity cleared.
                if (gridToMove.RenderTransform is not TranslateTransform { } translation)
                    continue;
                
                // Target deltas X and Y, the grid's original location.
                var deltaX = 0;
                var deltaY = 0;

                // Apply the initial translation transform (This time we do the opposite of before
                // Apply it to the grid we want to move back to its original location)
                gridToMove.RenderTransform = new TranslateTransform(deltaX, deltaY);

                // Create an animation to move the grid back to its original position (0, 0)
                var translationAnimation = new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(500), // Adjust animation duration as needed
                    Easing = new QuadraticEaseOut(), // Adjust easing as needed
                    Children =
                    {
                        new KeyFrame
                        {
                            // The animation starts from the grid's current offset and ends at
                            // zero, reversing the slide done in RearrangeRooms.
                            Cue = new Cue(0d),
                            Setters =
                            {
                                new Setter(TranslateTransform.XProperty, translation.X),
                                new Setter(TranslateTransform.YProperty, translation.Y)
                            }
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1d),
                            Setters =
                            {
                                new Setter(TranslateTransform.XProperty, (double)deltaX),
                                new Setter(TranslateTransform.YProperty, (double)deltaY)
                            }
                        }
                    }
                };

                // Run the animation asynchronously and add the task to the list
                animationTasks.Add(translationAnimation.RunAsync(gridToMove));
            }
        }

        // Wait for all animations to complete before proceeding
        await Task.WhenAll(animationTasks);
    }

    /// <summary>
    /// Unlike ResetRoomsVisualOrder, this snaps every moved grid back without animation, and it
    /// runs even when there is no shower order.
    /// </summary>
    public async Task HardResetRoomsVisualOrder()
    {
        // Ensure the layout updates to removed opacity being null.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
        
        foreach (var child in RoomGridContainer.Children)
        {
            
            if (child is Grid gridToMove)
            {
                gridToMove.ClearValue(OpacityProperty);
                if (gridToMove.RenderTransform is not TranslateTransform)
                    continue;

                // Move the grid straight back to its original location.
                gridToMove.RenderTransform = new TranslateTransform(0, 0);
            }
        }
    }

    private async void HideOtherPodsBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not MenuItem menuItem) return;
            // Only the first character of the parameter is used as the pod letter. An empty
            // parameter throws and is logged.
            var podLetter = menuItem.CommandParameter!.ToString()![0];
            await _mainWindow?.FocusPodAsync(podLetter);
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception);
        }
    }
    
    private void ShowAllPodData_OnClick(object? sender, RoutedEventArgs e)
    {
        // A parameter that is missing or not a number falls back to 0, as does any sender other
        // than a Button or MenuItem.
        var selectedIndex =
            sender is Button btn ? (int.TryParse(btn.CommandParameter?.ToString(), out var val) ? val : 0) :
            sender is MenuItem item ? (int.TryParse(item.CommandParameter?.ToString(), out var itemVal) ? itemVal : 0) :
            0;

        _mainWindow?.ShowAllPodData(selectedIndex);                
    }

    private void PodClearHistoryBtn_OnClickBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        ClearPodHistory();
    }

    public void ClearPodHistory()
    {
        ShowerOrderHistoryBtn.IsVisible = false;

        if (vm is not null)
            vm.ShowerOrderHistory = null;
        // The settings are written again, so the cleared history stays gone in the next run; a pod
        // that is set up keeps its current order as its history.
        _mainWindow?.SaveShowerOrders();

        _mainWindow?.ShowWarningToast($"{vm?.PodName} Pod Shower History Cleared");
    }
}
