/*
 * Runs one pod's shower session. It turns the room toggles into a shower order, times the current
 * room on a quarter-second timer, raises three warnings as the time passes set fractions of its
 * allowance, and pushes time strings into per-room view-model properties. SetPodAsConfigured fills
 * the order arrays. StartTimer then builds a DispatcherTimer whose tick works out progress from
 * the wall clock against _startTime, fires each warning once through its flag, and updates the
 * progress arc and bindings. Warning blinking runs on a separate 500 ms timer that flips _blinkOn
 * and toggles Active on any button whose blink flag is set. The binding helpers take one-based
 * room numbers, while the other methods use zero-based room indices.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ShowerManager3.Services;
using ShowerManager3.ViewModels;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Animation.Easings;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using Avalonia.Controls.Shapes;

namespace ShowerManager3.Views;

public partial class Pods : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Completes synchronously: anything thrown inside comes back as a faulted task rather than as
    /// an exception at the call site. It reads the room toggles in two passes. The first counts
    /// checked rooms and finds the starting room. The second uses each toggle's Tag as that room's
    /// position in the order.
    /// </summary>
    public Task SetPodAsConfigured() 
    {
        try 
        {
            _mainWindow?.SessionData?.HasActiveSession = true;
            
            PodSettingsBtn?.Flyout?.Hide();

            IsPodConfigured = true;
            IsPodSaved = true;
            _isPodDone = false;
            ShowerOrderHistoryBtn.IsVisible = false;

            int roomsActive = 0;
            // Children are read by position, so RoomGridContainer must hold at least roomCount
            // children.
            int roomCount = vm.IsFiveRooms ? 5 : 4;
            _roomNames = vm.GetRoomNames();
            
            for (int i = 0; i < roomCount; i++)
            {
                if (RoomGridContainer.Children[i] is Grid roomGrid)
                {
                    if (roomGrid.Children[0] is ToggleButton activator)
                    {
                        // Only an explicit false skips a room; a null IsChecked counts as active.
                        if (activator.IsChecked == false)
                        {
                            roomGrid.Classes.Add("Inactive");
                            continue;
                        }

                        // If no checked toggle carries IsFirst, _currentRoom keeps whatever value
                        // it already had.
                        if (activator.Classes.Contains("IsFirst"))
                        {
                            _currentRoom = i;
                            roomGrid.Classes.Add("Showering");
                        }
                        roomsActive++;
                    }
                }
            }

            // With no active rooms this returns after IsPodConfigured, IsPodSaved and the Inactive
            // classes are already set, and before the order arrays are built.
            if (roomsActive < 1) return Task.CompletedTask;

            var showerTimes = GetShowerTimes();
            // All three arrays are indexed by order position, not by room index.
            _showerOrder = new int[roomsActive];
            _hasShowered = new bool[roomsActive];
            _showerTimes = new int?[roomsActive];
            
            for (int i = 0; i < roomCount; i++)
            {
                if (RoomGridContainer.Children[i] is Grid roomGrid)
                {
                    if (roomGrid.Children[0] is ToggleButton activator)
                    {
                        // This pass does not check IsChecked, so a room joins the order exactly
                        // when its Tag is an int. The Tag must lie in 0 to roomsActive-1, or the
                        // write below throws and the task faults. Example: rooms 0, 2 and 3 tagged
                        // 1, 0 and 2 give _showerOrder = [2, 0, 3].
                        if (activator.Tag is not int order)
                        {
                            roomGrid.Opacity = 0.1;
                            continue;
                        }
                        
                        roomGrid.Classes.Add("Active");
                        _showerOrder[order] = i;
                        // showerTimes is indexed by room, so its value is moved into the slot for
                        // that room's order position.
                        _showerTimes[order] = showerTimes[i];
                    }
                }
            }
            
            if (_showerOrder.Length > 1)
            {
                NextRoomBtn.IsEnabled = true;
            }
            else
            {
                vm._showerOrder = _showerOrder;
            }
            
            // This gives -1 if the starting room received no Tag position.
            _currentRoomPos = GetCurrentRoomPos(_currentRoom);

            // Once the order is captured, the toggles in every grid are cleared and locked; the
            // selection now lives only in the arrays.
            foreach (var child in RoomGridContainer.Children)
            {
                if (child is Grid grid)
                {
                    if (grid.Children[0] is ToggleButton activator)
                    {
                        activator.IsChecked = false;
                        activator.IsEnabled = false;
                    }
                }
            }

            vm.IsPodConfigured = true;
            StartTimerBtn.IsEnabled = true;

            PodSaveBtn.IsEnabled = false;
            
            // Rooms are rearranged only when shown in shower order; the session is saved either way.
            if (ShowRoomsInOrderOfShower != false) RearrangeRooms();
            _mainWindow?.SaveSessionData();

            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Callers that neither await nor inspect the returned task never see this exception.
            return Task.FromException(ex);
        }
    }

    /// <summary>
    /// Returns the order position of the room, or -1 if it is not in the order. The loop bound is the
    /// length of _hasShowered, which matches _showerOrder only because both are sized to the active
    /// room count together.
    /// </summary>
    private int FindRoomPos(int room)
    {
        for (var i = 0; i < _hasShowered.Length; i++)
        {
            if (_showerOrder[i] == room)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the order position of the room, or -1 when the room is not in the order.
    /// </summary>
    private int GetCurrentRoomPos(int room)
    {
        for (var i = 0; i < _showerOrder.Length; i++)
        {
            if (_showerOrder[i] == room)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the order position just before the room. The first room in the order gives -1, the
    /// same value as a room that is not found, so callers cannot tell these two cases apart.
    /// </summary>
    private int GetPrevious(int room)
    {
        // Searches from the end, so if a room appears twice, the position before its last
        // occurrence is returned.
        for (var i = _showerOrder.Length - 1; i >= 0; i--)
        {
            if (_showerOrder[i] == room)
            {
                return i - 1;
            }
        }

        return -1;
    }

    private void OpenSettingsBtn_OnClick(object sender, RoutedEventArgs e)
    {
        PodSettingsBtn?.Flyout?.Hide();
        // Closes the flyout first, then flips the settings panel between shown and hidden.
        SettingsContainer.IsVisible = !SettingsContainer.IsVisible;
    }
    
    private void ToggleInfoBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        // A missing or non-numeric CommandParameter falls back to index 0.
        var index = sender switch
        {
            Button button => int.TryParse(button.CommandParameter?.ToString(), out var i) ? i : 0,
            MenuItem menuItem => int.TryParse(menuItem.CommandParameter?.ToString(), out var i) ? i : 0,
            _ => 0
        };

        if (PodSettingsBtn.Flyout is Flyout { IsOpen: true } flyout) {
            flyout.Hide();
        }
        PodStats.SelectedIndex = index;
        // The selected index changes on every click, but the pane toggles, so clicking while it is
        // open closes it even when a different tab was requested.
        InfoSplitView.IsPaneOpen = !InfoSplitView.IsPaneOpen;
    }
    
    /// <summary>
    /// Keeps the view-model flag and this control's field in step, and raises IsShowerTimerActive
    /// for bindings on the control.
    /// </summary>
    private void SetShowerTimerRunning(bool isRunning)
    {
        if (vm != null)
        {
            vm.IsShowerTimerRunning = isRunning;
        }

        _isShowerTimerActive = isRunning;
        OnPropertyChanged(nameof(IsShowerTimerActive));
    }

    private void StartTimerBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        StartTimer(DateTime.Now);
    }

    /// <summary>
    /// Does nothing while a timer exists, so a second start cannot stack tick handlers. The start
    /// time is a parameter so a saved session can be resumed from its original start. resetWarnings
    /// set to false keeps warnings already given from firing again.
    /// </summary>
    public void StartTimer(DateTime startTime, bool? resetWarnings = true) {
        
        if (ShowerTimer != null) return;
        
        _isPodDone = false;
        StartTimerBtn.IsVisible = false;
        RestartTimerBtn.IsVisible = true;
        AddTimeBtn.IsEnabled = true;

        _startTime = startTime;
        // Replaces the order-indexed array from SetPodAsConfigured with a room-indexed one, which
        // matches the lookup by _currentRoom below. The current room's value must be non-null,
        // because casting a null int? throws.
        _showerTimes = GetShowerTimes();
        // Minutes become seconds: an allowance of 5 gives _showerTime 300 and an end time 300 s
        // after startTime.
        _showerTime = (int)(_showerTimes[_currentRoom] * 60);
        _currentRoomPos = GetCurrentRoomPos(_currentRoom);
        _currentRoomShowerTime = _showerTime;
        _endTime = _startTime.AddSeconds(_showerTime);

        // Each tick recomputes progress from DateTime.Now, so late or missed ticks do not make the
        // display drift.
        ShowerTimer = new DispatcherTimer
        {
            Interval = new TimeSpan(0, 0, 0, 0, 250)
        };
        
        ShowerTimer.Tick += ShowerTimerTick;
        ShowerTimer.Start();
        SetShowerTimerRunning(true);

        ShowerTimerStartTime = startTime;
        FirstWarningBtn.IsEnabled = true;
        SecondWarningBtn.IsEnabled = true;
        ThirdWarningBtn.IsEnabled = true;
        ToggleShowerDoneBtn.IsEnabled = true;

        // A null or false argument leaves the existing warning flags untouched.
        if (resetWarnings == true)
        {
            ResetWarningVariables();
        }        

        // "hh" is the 12-hour hour with no AM/PM marker, so a 13:05 start is shown as 01:05.
        UpdateStartTimeBindings(_currentRoom+1, _startTime.ToString("hh:mm"));
        
        StopTimerBtn.IsEnabled = true;
        // If the current room's child is not a Grid, this returns before the Showering class is
        // added and before the session is saved.
        if (RoomGridContainer.Children[_currentRoom] is not Grid grid) return;
        grid.Classes.Add("Showering");
        _mainWindow?.SaveSessionData();
    }

    private void ResetWarningVariables()
    {
        _firstWarningGiven = false;
        _secondWarningGiven = false;
        _thirdWarningGiven = false;
    }
    
    private void ShowerTimerTick(object? sender, EventArgs e)
    {
        if (ShowerTimer == null) return;

        double totalTime = (DateTime.Now - _startTime).TotalSeconds;
        
        // The unrounded value drives the warnings and the arc. Example: _showerTime 300 and 100 s
        // elapsed give 33.33%, which passes the first threshold, and a sweep of 120 degrees.
        double percentageFloat = (totalTime / _showerTime) * 100;
        // The floored value drives the status text and the out-of-time case below; 299.9 s of 300
        // floors to 99.
        double percentage = Math.Floor((totalTime / _showerTime) * 100);

        double sweepAngle = percentageFloat * 3.6;
        
        var remainingTime = _endTime - DateTime.Now;
        var remainingTimeString = remainingTime.ToString(@"mm\:ss");
        
        // The start is moved back one second, so the first tick, about 0.25 s in, already shows
        // 00:01.
        var elapsedTime = DateTime.Now - _startTime.AddSeconds(-1);
        var elapsedTimeString = elapsedTime.ToString(@"mm\:ss");

        // Cases are tested top-down, and each guard requires the later stages to be unset, so a
        // tick fires at most one stage. A session resumed at 120% with no flags set gets the first
        // warning on one tick, the second on the next, and the third on the one after.
        switch (percentageFloat)
        {
            case >= 33.25 when _firstWarningGiven is not true && _secondWarningGiven is not true &&
                               _thirdWarningGiven is not true:
                _firstWarningGiven = true;

                // Only this stage starts the blink timer; the later stages just set their blink
                // flags and depend on it already running.
                StartWarningIconAnimation();
                
                // When the shower is already done, the stage is marked finished silently, with no
                // flash or sound.
                if (_showerDone == false)
                {
                    FirstWarningBtn.Classes.Add("Active");
                    _blinkFirstWarning = true;
                    FlashPod(1);
                    PlayNotification(1, _roomNames[_currentRoom]);
                    ActivateMiniWarningIcons(_currentRoom, 0);
                }
                else
                {
                    StopWarningTimer(1);
                }

                break;

            case >= 66.6 when _secondWarningGiven is not true && _thirdWarningGiven is not true:
                _secondWarningGiven = true;
                if (_showerDone == false)
                {
                    SecondWarningBtn.Classes.Add("Active");
                    _blinkSecondWarning = true;
                    FlashPod(2);
                    PlayNotification(2, _roomNames[_currentRoom]);
                    ActivateMiniWarningIcons(_currentRoom, 1);
                }
                else
                {
                    StopWarningTimer(2);
                }

                break;

            // This stage runs regardless of _showerDone and marks the earlier two buttons Done
            // along with it.
            case >= 100 when _thirdWarningGiven is not true:
                _thirdWarningGiven = true;
                _firstWarningGiven = true;
                _secondWarningGiven = true;

                FirstWarningBtn.Classes.Add("Done");
                SecondWarningBtn.Classes.Add("Done");
                ThirdWarningBtn.Classes.Add("Active");
                _blinkThirdWarning = true;
                FlashPod(3);

                PlayNotification(3, _roomNames[_currentRoom]);
                ActivateMiniWarningIcons(_currentRoom, 2);
                break;
        }

        UpdateChartData(elapsedTime);

        // A floored 100 covers the whole range from 100.0% to just under 101%, which is about 3 s,
        // or roughly 12 ticks, for a 300 s shower. This case returns early, so the remaining-time
        // bindings stop updating from here on.
        switch (percentage)
        {
            case 100:
                StopAllWarnings();
                AddTimeBtn.IsEnabled = false;
                ToggleShowerDoneBtn.IsEnabled = false;
                if (vm != null) vm.StatusText = "OOT";
                ProgressCircleForeground.SweepAngle = 360;
                ProgressCircleForeground.Classes.Add("Done");
                // BlinkProgressCircle sets this flag itself, so the repeated ticks at 100% start
                // the blink only once.
                if (!_blinkProgressCircle)
                {
                    BlinkProgressCircle();
                }
                return;
            // Reached below 100%, including a negative percentage when the clock is earlier than
            // the start. This updates both time strings and then falls through to set the arc.
            case <= 100:
                UpdateElapsedAndRemainingTimeBindings(_currentRoom+1, elapsedTimeString ,remainingTimeString);
                break;
            default:
                // Past 101% only the elapsed time keeps updating; the arc stays full and the
                // status stays OOT.
                UpdateElapsedTimeBindings(_currentRoom + 1, elapsedTimeString);
                return;
        }
        
        ProgressCircleForeground.SweepAngle = sweepAngle;
        if (vm != null) vm.StatusText = percentage + "%";
    }

    /// <summary>
    /// Writes a new one-element array only when the whole elapsed minute changes, so at four ticks
    /// a second each chart property changes at most once a minute. The elapsed value already
    /// includes the one-second offset. The existing array must be non-empty, and rooms beyond index
    /// 4 are ignored.
    /// </summary>
    private void UpdateChartData(TimeSpan elapsedTime)
    {
        var elapsedMinutesInt = (int)elapsedTime.TotalMinutes;

        switch (_currentRoom)
        {
            case 0 when vm?.ChartTime1[0] != elapsedMinutesInt:
                if (vm != null) vm.ChartTime1 = [elapsedMinutesInt];
                break;

            case 1 when vm?.ChartTime2[0] != elapsedMinutesInt:
                if (vm != null) vm.ChartTime2 = [elapsedMinutesInt];
                break;

            case 2 when vm?.ChartTime3[0] != elapsedMinutesInt:
                if (vm != null) vm.ChartTime3 = [elapsedMinutesInt];
                break;

            case 3 when vm?.ChartTime4[0] != elapsedMinutesInt:
                if (vm != null) vm.ChartTime4 = [elapsedMinutesInt];
                break;

            case 4 when vm?.ChartTime5[0] != elapsedMinutesInt:
                if (vm != null) vm.ChartTime5 = [elapsedMinutesInt];
                break;
        }
    }

    private void PlayNotification(int warningStage, string? roomName = null)
    {
        var podName = vm?.PodName;
        // An unknown stage throws here, before the audio setting is checked.
        var audioFile = warningStage switch
        {
            1 => "5minutewarning",
            2 => "showertimeisup",
            3 => "outoftime",
            _ => throw new ArgumentOutOfRangeException(nameof(warningStage), warningStage, null)
        };

        // Pods with audio notifications turned off in the user's settings stay silent.
        if (vm?.AudioNotificationsEnabled == false) return;

        if (podName is "Alpha" or "Bravo" or "Charlie" or "Delta")
        {
            // Pod Bravo at stage 2 plays tts/female/type1/Bravo/showertimeisup.mp3.
            HostWindow?.PlayMp3(System.IO.Path.Combine("tts", "female", "type1", podName, $"{audioFile}.mp3"));
            return;
        }
        // Adds the upper-cased room name as a folder, so roomName must not be null; room "b" at
        // stage 3 plays .../Other/B/outoftime.mp3. A pod with any other name plays nothing.
        if (podName == "Other")
        {
            HostWindow?.PlayMp3(System.IO.Path.Combine("tts", "female", "type1", podName, roomName!.ToUpper(), $"{audioFile}.mp3"));
        }
    }
    
    private void ActivateMiniWarningIcons(int room, int stage)
    {
        Grid? container = room switch
        {
            0 => MiniWarningContainer1,
            1 => MiniWarningContainer2,
            2 => MiniWarningContainer3,
            3 => MiniWarningContainer4,
            4 => MiniWarningContainer5,
            _ => null
        };
        
        // A room outside 0-4 gives a null container and throws here; stage must be 0-2 to match
        // the three icons.
        if (container!.Children[stage] is not Border border) return;
        border.Classes.Add("Active");
    }
    
    /// <summary>
    /// Fire-and-forget: four off/on cycles of 500 ms each, about 4 s in all. Nothing in this method
    /// clears _blinkProgressCircle, so it runs once until some other code resets that flag.
    /// </summary>
    public async void BlinkProgressCircle()
    {
        try
        {
            _blinkProgressCircle = true;
            await Task.Delay(500);
            ProgressCircleForeground.Opacity = 0.0;
            await Task.Delay(500);
            ProgressCircleForeground.Opacity = 1.0;
 
            await Task.Delay(500);
            ProgressCircleForeground.Opacity = 0.0;
            await Task.Delay(500);
            ProgressCircleForeground.Opacity = 1.0;
            
            await Task.Delay(500);
            ProgressCircleForeground.Opacity = 0.0;
            await Task.Delay(500);
            ProgressCircleForeground.Opacity = 1.0;
            
            await Task.Delay(500);
            ProgressCircleForeground.Opacity = 0.0;
            await Task.Delay(500);
            ProgressCircleForeground.Opacity = 1.0;
        }
        catch
        {
            // ignored
        }
    }

    private void ResetWarningIcons()
    {
        // Setting the field to null lets StartWarningIconAnimation build a fresh timer later.
        _warningBlinkTimer?.Stop();
        _warningBlinkTimer = null;

        // First Warning Icon
        FirstWarningBtn.Classes.Clear();
        FirstWarningBtn.Classes.Add("First");

        // Second Warning Icon
        SecondWarningBtn.Classes.Clear();
        SecondWarningBtn.Classes.Add("Second");

        // Third Warning Icon
        ThirdWarningBtn.Classes.Clear();
        ThirdWarningBtn.Classes.Add("Third");
        
        FirstWarningBtn.IsEnabled = false;
        SecondWarningBtn.IsEnabled = false;
        ThirdWarningBtn.IsEnabled = false;
    }
    
    private void ResetPercentageText()
    {
        if (vm == null) return;
        vm.StatusText = "Idle";
    }
    
    /// <summary>
    /// Stops the blink timer but keeps the instance, so StartWarningIconAnimation returns early
    /// until ResetWarningIcons sets it to null. Buttons keep whatever Active state the last blink
    /// left.
    /// </summary>
    private void StopAllWarnings()
    {
        _warningBlinkTimer?.Stop();

        _blinkFirstWarning = false;
        _blinkSecondWarning = false;
        _blinkThirdWarning = false;
    }
    
    /// <summary>
    /// One timer serves all three buttons, and _blinkOn flips once per tick, so every blinking
    /// button blinks in phase.
    /// </summary>
    public void StartWarningIconAnimation()
    {
        if (_warningBlinkTimer != null)
            return;

        _warningBlinkTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };

        _warningBlinkTimer.Tick += (_, _) =>
        {
            _blinkOn = !_blinkOn;

            if (_blinkFirstWarning)
                ToggleWarningButton(FirstWarningBtn);

            if (_blinkSecondWarning)
                ToggleWarningButton(SecondWarningBtn);

            if (_blinkThirdWarning)
                ToggleWarningButton(ThirdWarningBtn);
        };

        _warningBlinkTimer.Start();
    }

    private void ToggleWarningButton(Button warningBtn)
    {
        try
        {
            if (_blinkOn)
            {
                warningBtn.Classes.Add("Active");
            }
            else
            {
                warningBtn.Classes.Remove("Active");
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Error toggling warning button " + e.Message);
        }
    }

    /// <summary>
    /// Clears one stage's blink flag and marks its button Done; the shared blink timer keeps
    /// running. Any value outside 1 to 3 changes nothing.
    /// </summary>
    public void StopWarningTimer(int warning)
    {
        Button? warningBtn = null;
        
        switch (warning)
        {
            case 1:
                _blinkFirstWarning = false;
                warningBtn = FirstWarningBtn;
                break;
            case 2:
                _blinkSecondWarning = false;
                warningBtn = SecondWarningBtn;
                break;
            case 3:
                _blinkThirdWarning = false;
                warningBtn = ThirdWarningBtn;
                break;
        }

        if (warningBtn == null) return;

        warningBtn.Classes.Remove("Active");
        warningBtn.Classes.Add("Done");
    }
    
 
    /// <summary>
    /// roomNumber is one-based, room index + 1. Values outside 1-5 still set the current-room field.
    /// </summary>
    private void UpdateStartTimeBindings(int roomNumber, string startTime)
    {
        if (vm == null) return;

        switch (roomNumber)
        {
            case 1: vm.Room1StartTime = startTime; break;
            case 2: vm.Room2StartTime = startTime; break;
            case 3: vm.Room3StartTime = startTime; break;
            case 4: vm.Room4StartTime = startTime; break;
            case 5: vm.Room5StartTime = startTime; break;
        }
        vm.CurrentRoomStartTime = startTime;
    }

    /// <summary>
    /// Uses the same one-based room numbering as the start-time helper, and also mirrors the value
    /// into the current-room end time.
    /// </summary>
    private void UpdateEndTimeBindings(int roomNumber, string endTime)
    {
        if (vm == null) return;
        switch (roomNumber)
        {
            case 1: vm.Room1EndTime = endTime; break;
            case 2: vm.Room2EndTime = endTime; break;
            case 3: vm.Room3EndTime = endTime; break;
            case 4: vm.Room4EndTime = endTime; break;
            case 5: vm.Room5EndTime = endTime; break;
        }
        vm.CurrentRoomEndTime = endTime;
    }

    private void UpdateElapsedAndRemainingTimeBindings(int roomNumber, string elapsedTime, string remainingTime)
    {
        if (vm == null) return;
        switch (roomNumber)
        {
            case 1: vm.Room1TotalTime = elapsedTime; vm.Room1RemainingTime = remainingTime; break;
            case 2: vm.Room2TotalTime = elapsedTime;  vm.Room2RemainingTime = remainingTime; break;
            case 3: vm.Room3TotalTime = elapsedTime;  vm.Room3RemainingTime = remainingTime; break;
            case 4: vm.Room4TotalTime = elapsedTime;  vm.Room4RemainingTime = remainingTime; break;
            case 5: vm.Room5TotalTime = elapsedTime;  vm.Room5RemainingTime = remainingTime; break;
        }
        vm.CurrentRoomTotalTime = elapsedTime;
        vm.CurrentRoomRemainingTime = remainingTime;
    }

    private void UpdateElapsedTimeBindings(int roomNumber, string elapsedTime)
    {
        if (vm == null) return;

        switch (roomNumber)
        {
            case 1: vm.Room1TotalTime = elapsedTime; break;
            case 2: vm.Room2TotalTime = elapsedTime; break;
            case 3: vm.Room3TotalTime = elapsedTime; break;
            case 4: vm.Room4TotalTime = elapsedTime; break;
            case 5: vm.Room5TotalTime = elapsedTime; break;
        }
        vm.CurrentRoomTotalTime = elapsedTime;
    }

    /// <summary>
    /// Puts the "--:--" placeholder in all four fields for the current room and for each of the
    /// five rooms.
    /// </summary>
    private void ResetAllTimeBindings()
    {
        if (vm == null) return;
        vm.CurrentRoomStartTime = "--:--";
        vm.CurrentRoomTotalTime = "--:--";
        vm.CurrentRoomRemainingTime = "--:--";
        vm.CurrentRoomEndTime = "--:--";
        vm.Room1StartTime = "--:--";
        vm.Room1TotalTime = "--:--";
        vm.Room1RemainingTime = "--:--";
        vm.Room1EndTime = "--:--";
        vm.Room2StartTime = "--:--";
        vm.Room2TotalTime = "--:--";
        vm.Room2RemainingTime = "--:--";
        vm.Room2EndTime = "--:--";
        vm.Room3StartTime = "--:--";
        vm.Room3TotalTime = "--:--";
        vm.Room3RemainingTime = "--:--";
        vm.Room3EndTime = "--:--";
        vm.Room4StartTime = "--:--";
        vm.Room4TotalTime = "--:--";
        vm.Room4RemainingTime = "--:--";
        vm.Room4EndTime = "--:--";
        vm.Room5StartTime = "--:--";
        vm.Room5TotalTime = "--:--";
        vm.Room5RemainingTime = "--:--";
        vm.Room5EndTime = "--:--";
    }

    private void NextRoomBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        NextRoom();
    }
}
