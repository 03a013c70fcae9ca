/*
 * Drives the main window headlessly through its pod controls by raising routed Click events, then
 * pumping the dispatcher through AppHarness so handlers, bindings, timers and animations run
 * before each assertion. Each test starts a fresh window with Start, takes a pod by index from
 * AppHarness.PodsOf, taps rooms with PickRooms and saves the pod before starting its timer. Time
 * is moved with Shift, which clicks the +/- flyout buttons instead of waiting, so minutes of a
 * shower pass in one step. Room positions, warning icons, alert files and rendered chart pixels
 * are read back through the private helpers at the end of the class.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using LiveChartsCore.SkiaSharpView.Avalonia;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using Xunit;

namespace ShowerManager3.Tests;

/// <summary>
/// A pod timing its showers: rooms picked in order, the timer, the three warnings, the stats pane
/// and chart when done, reset, and rooms shown in the order picked.
/// </summary>
public class PodTimingTests
{
    [AvaloniaFact]
    public void Configure_PickedOrderIsRecorded_SaveEnablesStart_SettingsPanelEditsAndResets()
    {
        var alpha = Pod(Start(), 0);

        // Room 2 is tapped first, so it is the one marked IsFirst.
        PickRooms(alpha, 2, 0, 1);
        Assert.Contains("IsFirst", Room(alpha, 2).Classes);
        // Tag holds the 0-based pick position: room 2 picked first gets 0, room 0 second gets 1,
        // room 1 third gets 2, and room 3, never picked, keeps null.
        Assert.Equal(new object?[] { 1, 2, 0, null }, Enumerable.Range(0, 4).Select(r => Room(alpha, r).Tag));

        // Saving copies the pick order into _showerOrder and makes the first picked room current,
        // which is marked Showering while the unpicked room becomes Inactive; Save then disables
        // itself and Start becomes usable.
        Click(alpha.PodSaveBtn);
        Assert.True(alpha.StartTimerBtn.IsEnabled);
        Assert.False(alpha.PodSaveBtn.IsEnabled);
        Assert.Equal([2, 0, 1], alpha._showerOrder);
        Assert.Equal(2, alpha._currentRoom);
        Assert.Contains("Showering", RoomGrid(alpha, 2).Classes);
        Assert.Contains("Inactive", RoomGrid(alpha, 3).Classes);

        Click(PodMenuItem(alpha, "Settings"));
        Assert.True(alpha.SettingsContainer.IsVisible);
        // The first TextBox and NumericUpDown in the settings grid are the first room's name and
        // time, as the assertion on RoomName1 and ShowerTime1 shows.
        alpha.SettingsGrid.Children.OfType<TextBox>().First().Text = "Lobby";
        alpha.SettingsGrid.Children.OfType<NumericUpDown>().First().Value = 2;
        Click(alpha.SettingsSaveBtn);
        Assert.False(alpha.SettingsContainer.IsVisible);
        Assert.Equal(("Lobby", 2), (alpha.vm.RoomName1, alpha.vm.ShowerTime1));

        Click(alpha.SettingsResetBtn);
        // Reset brings back the name "A1" and the 15-minute time, the values the later timing
        // tests rely on.
        Assert.Equal(("A1", 15), (alpha.vm.RoomName1, alpha.vm.ShowerTime1));
    }

    [AvaloniaFact]
    public void MainStart_ConfiguresEveryPodWithRoomsPicked_AndAutoHidesTheOthers()
    {
        var window = Start();
        // Pod 1 (bravo) gets no rooms, so it is the pod auto-hide should act on; pods 0 and 4 each
        // have rooms picked.
        var (alpha, bravo, other) = (Pod(window, 0), Pod(window, 1), Pod(window, 4));
        PickRooms(alpha, 1, 0);
        PickRooms(other, 4, 0, 1, 2, 3);
        window.AutoHidePodsOnBegin.IsChecked = true;

        // StartBtn is a SplitButton, so its own ClickEvent is raised rather than
        // Button.ClickEvent.
        window.StartBtn.RaiseEvent(new RoutedEventArgs(SplitButton.ClickEvent));

        // Hiding happens after the start handler returns, so the test waits for it.
        AppHarness.WaitUntil(() => Cell(bravo).IsVisible == false);
        Assert.Equal([1, 0], alpha._showerOrder);
        Assert.Equal([4, 0, 1, 2, 3], other._showerOrder);
        Assert.True(alpha.StartTimerBtn.IsEnabled && other.StartTimerBtn.IsEnabled);
        Assert.False(bravo.StartTimerBtn.IsEnabled);
        // Only the two pods with rooms stay visible: indexes 0 and 4 of the five pods.
        Assert.Equal([true, false, false, false, true], AppHarness.PodsOf(window).Select(p => Cell(p).IsVisible));
    }

    [AvaloniaFact]
    public void Time_StartShowsArcPercentAndTimes_PlusMinusRestartAndStopWork()
    {
        var alpha = Pod(Start(), 0);
        PickRooms(alpha, 0);
        Click(alpha.PodSaveBtn);

        Click(alpha.StartTimerBtn);
        AppHarness.WaitUntil(() => alpha.vm.StatusText == "0%");
        Assert.True(alpha.vm.IsShowerTimerRunning);
        Assert.True(alpha.RestartTimerBtn.IsVisible && alpha.StopTimerBtn.IsEnabled && alpha.AddTimeBtn.IsEnabled);
        Assert.Equal(DateTime.Now.ToString("hh:mm"), alpha.vm.CurrentRoomStartTime);
        // With 15 minutes set and under ten seconds gone, the time left reads 14:5x.
        Assert.StartsWith("14:5", alpha.vm.CurrentRoomRemainingTime);

        // -1:00 takes a minute off what is left: 60 s of 15 min is 6 %, 24 degrees of arc.
        Shift(alpha, 60);
        AppHarness.WaitUntil(() => alpha.vm.StatusText == "6%");
        // The range allows for the few seconds that pass on top of the shifted minute: 60 s is 24
        // degrees and each further second adds 0.4.
        Assert.InRange(alpha.ProgressCircleForeground.SweepAngle, 24, 26);
        Assert.StartsWith("01:0", alpha.vm.CurrentRoomTotalTime);
        Assert.StartsWith("13:5", alpha.vm.CurrentRoomRemainingTime);
        // +0:30 gives half a minute back: about 30 s of 900 s elapsed is 3.3 %, shown as "3%".
        Shift(alpha, -30);
        AppHarness.WaitUntil(() => alpha.vm.StatusText == "3%");

        // Restart brings progress back to 0 % but leaves the timer running.
        Click(alpha.RestartTimerBtn);
        AppHarness.WaitUntil(() => alpha.vm.StatusText == "0%");
        Assert.True(alpha.vm.IsShowerTimerRunning);

        // Stop resets the status and arc, writes the end time for the first room, and brings back
        // Start.
        Click(alpha.StopTimerBtn);
        Assert.False(alpha.vm.IsShowerTimerRunning);
        Assert.Equal("Idle", alpha.vm.StatusText);
        Assert.Equal(0, alpha.ProgressCircleForeground.SweepAngle);
        Assert.Equal(DateTime.Now.ToString("hh:mm"), alpha.vm.Room1EndTime);
        Assert.True(alpha.StartTimerBtn.IsVisible);
    }

    [AvaloniaFact]
    public void Warnings_BlinkFlashQueueTheAlertAndLightTheIcon_AcknowledgeAndShowerDone()
    {
        var other = Pod(Start(), 4);
        // Three minutes for the second room, so the warnings come at 60, 120 and 180 s.
        other.vm.ShowerTime2 = 3;
        PickRooms(other, 1);
        Click(other.PodSaveBtn);
        // Watches the folder the "Other" pod's alerts are read from, before the timer starts, so
        // no access is missed.
        using var alerts = new AlertWatch("Other", "MP1");
        Click(other.StartTimerBtn);

        // 60 s is a third of the 180 s time, which gives the first warning.
        Shift(other, 60);
        AppHarness.WaitUntil(() => other.FlashBorder.Classes.Contains("FirstWarning"));
        AppHarness.WaitUntil(() => alerts.Played("5minutewarning.mp3"));
        // MiniWarningContainer2 holds the second room's small icons; the first icon lights for the
        // first warning.
        Assert.Contains("Active", other.MiniWarningContainer2.Children[0].Classes);
        // Waiting for Active to go and then come back shows that the button blinks rather than
        // staying lit.
        AppHarness.WaitUntil(() => !other.FirstWarningBtn.Classes.Contains("Active"));
        AppHarness.WaitUntil(() => other.FirstWarningBtn.Classes.Contains("Active"));

        Click(other.FirstWarningBtn);
        // Waits out a blink cycle so a stray Active would show up in the checks below.
        AppHarness.Pump(600);
        Assert.Contains("Done", other.FirstWarningBtn.Classes);
        Assert.DoesNotContain("Active", other.FirstWarningBtn.Classes);

        // Marked done: the second warning is only marked, with no blink, flash or alert.
        Toggle(other.ToggleShowerDoneBtn);
        // 120 s in: the second warning's threshold.
        Shift(other, 60);
        AppHarness.WaitUntil(() => other.SecondWarningBtn.Classes.Contains("Done"));
        AppHarness.Pump(600);
        Assert.DoesNotContain("Active", other.SecondWarningBtn.Classes);
        Assert.DoesNotContain("SecondWarning", other.FlashBorder.Classes);
        Assert.DoesNotContain("Active", other.MiniWarningContainer2.Children[1].Classes);
        // The second warning's alert file was never read.
        Assert.False(alerts.Played("showertimeisup.mp3"));

        // Out of time still warns.
        Shift(other, 60);
        // At the full 180 s the status turns to "OOT" and the out-of-time alert is read even
        // though the shower is marked done.
        AppHarness.WaitUntil(() => other.vm.StatusText == "OOT" && alerts.Played("outoftime.mp3"));
        Assert.Contains("Active", other.MiniWarningContainer2.Children[2].Classes);
    }

    [AvaloniaFact]
    public void Done_StopOnTheLastRoomOpensTheStatsPane_WithTimesAndChartDrawn()
    {
        var window = Start();
        var alpha = Pod(window, 0);
        PickRooms(alpha, 0, 1);
        Click(alpha.PodSaveBtn);
        Click(alpha.StartTimerBtn);
        // Two minutes on the first room; ChartTime1 holds whole minutes, so it reaches 2.
        Shift(alpha, 120);
        AppHarness.WaitUntil(() => alpha.vm.ChartTime1[0] == 2);
        Click(alpha.NextRoomBtn);
        Click(alpha.StartTimerBtn);

        // Stopping on the second and last picked room finishes the pod, which opens the stats
        // pane.
        Click(alpha.StopTimerBtn);
        Assert.True(alpha.InfoSplitView.IsPaneOpen);
        Assert.True(alpha._isPodDone);
        Assert.StartsWith("02:0", alpha.vm.Room1TotalTime);
        Assert.NotEqual("N/A", alpha.vm.Room2EndTime);

        // The second stats tab holds the chart; its CartesianChart is found inside the ChartTest
        // content.
        alpha.PodStats.SelectedIndex = 1;
        var chart = ((ChartTest)alpha.ChartControl.Content!).GetLogicalDescendants().OfType<CartesianChart>().Single();
        AppHarness.WaitUntil(() => chart.Series.Count() == 4);
        // Room 1's two minutes are drawn as a red column in the pod's pane.
        AppHarness.Pump(1500);
        // More than 200 pixels close to pure red in the pod's area, read from the rendered frame
        // by CountPixels.
        Assert.True(CountPixels(window, alpha, Color.Parse("#ff0000")) > 200);
    }

    [AvaloniaFact]
    public void Reset_ReturnsThePodToItsStart()
    {
        var window = Start();
        var alpha = Pod(window, 0);
        PickRooms(alpha, 1, 0);
        Click(alpha.PodSaveBtn);
        Click(alpha.StartTimerBtn);
        // 300 s is a third of 15 minutes, so the first warning is active when the pod is reset
        // mid-run.
        Shift(alpha, 300);
        AppHarness.WaitUntil(() => alpha.FirstWarningBtn.Classes.Contains("Active"));
        Click(alpha.NextRoomBtn);

        Click(alpha.PodResetBtn);
        // Gives the reset's visual changes time to finish before the layout is checked.
        AppHarness.Pump(700);

        Assert.All(Enumerable.Range(0, 4), r =>
        {
            // Each room is unchecked, enabled and hit-testable again, with its pick tag cleared.
            Assert.Equal((false, true, true, null), (Room(alpha, r).IsChecked, Room(alpha, r).IsEnabled, Room(alpha, r).IsHitTestVisible, Room(alpha, r).Tag));
            // Only the base class is left: no Showering, Showered, Active or Inactive.
            Assert.Equal(new[] { "RoomGrid" }, RoomGrid(alpha, r).Classes);
            Assert.Equal(1, RoomGrid(alpha, r).Opacity);
        });
        // Every pod control is disabled again until rooms are picked anew.
        Assert.All(new Control[]
        {
            alpha.StartTimerBtn, alpha.StopTimerBtn, alpha.NextRoomBtn, alpha.PreviousRoomBtn, alpha.AddTimeBtn,
            alpha.ToggleShowerDoneBtn, alpha.FirstWarningBtn, alpha.SecondWarningBtn, alpha.ThirdWarningBtn,
            alpha.PodSaveBtn, alpha.PodResetBtn
        }, c => Assert.False(c.IsEnabled));
        Assert.True(alpha.StartTimerBtn.IsVisible);
        Assert.False(alpha.RestartTimerBtn.IsVisible);
        // The pod's view model is back to idle: no start time, not configured, and the first chart
        // value zeroed.
        Assert.Equal(("Idle", "--:--", false, 0), (alpha.vm.StatusText, alpha.vm.Room1StartTime, alpha.vm.IsPodConfigured, alpha.vm.ChartTime1[0]));
        Assert.False(alpha.vm.IsShowerTimerRunning);
        Assert.DoesNotContain(alpha.MiniWarningContainer2.Children, b => b.Classes.Contains("Active"));
        // With its only configured pod reset, the window counts no pod as configured.
        Assert.False(Vm(window).IsAnyPodConfigured);
    }

    [AvaloniaFact]
    public void ShowRoomsInOrder_LaysRoomsOutAsPicked_AndTheSettingPutsThemBack()
    {
        var window = Start();
        var alpha = Pod(window, 0);
        PickRooms(alpha, 3, 0, 2);
        Click(alpha.PodSaveBtn);

        // The room picked n-th stands in the n-th place; the room not picked is hidden.
        AppHarness.WaitUntil(() => Place(alpha, 3) == Slot(alpha, 0) && Place(alpha, 0) == Slot(alpha, 1)
                                   && Place(alpha, 2) == Slot(alpha, 2));
        // Room 1 was not picked, so it is hidden with opacity 0 while the order is shown.
        Assert.Equal(0, RoomGrid(alpha, 1).Opacity);

        // Hiding a pod resizes the others: the order and the stats pane follow the new size.
        var size = alpha.Bounds.Size;
        // Hiding pod B gives the remaining pods more room, so alpha's size changes.
        window.TogglePodVisibility('B');
        AppHarness.WaitUntil(() => alpha.Bounds.Size != size);
        AppHarness.WaitUntil(() => Place(alpha, 3) == Slot(alpha, 0) && Place(alpha, 0) == Slot(alpha, 1)
                                   && Place(alpha, 2) == Slot(alpha, 2));
        // The open pane's length matches the height of the pane background after the resize.
        Assert.Equal(alpha.InfoSplitViewBg.Bounds.Height, alpha.InfoSplitView.OpenPaneLength);
        // Showing it again lays the pods out as before.
        window.TogglePodVisibility('B');
        AppHarness.WaitUntil(() => alpha.Bounds.Size == size);

        Vm(window).SettingsBoxOpened = true;
        // Turning the setting off reaches the pod's view model straight away; the rooms then slide
        // back to their own slots.
        Toggle(Setting(window, "Show rooms in order of shower"));
        Assert.False(alpha.vm.ShowRoomsInOrderOfShower);
        AppHarness.WaitUntil(() => Enumerable.Range(0, 4).All(r => Place(alpha, r) == Slot(alpha, r)));
        Assert.Contains("Inactive", RoomGrid(alpha, 1).Classes);
        // Shown in place again, the unpicked room is greyed out to 0.3 opacity instead of hidden.
        Assert.Equal(0.3, RoomGrid(alpha, 1).Opacity, 3);
    }

    [AvaloniaFact]
    public void UserSettings_ReachEveryPod_AtStartAndWhenChanged()
    {
        var vm = Vm(Start());
        vm.PodFlashEnabled = false;
        vm.PodAudioNotificationsEnabled = false;
        vm.ShowPodStatsWhenDone = false;
        vm.ShowRoomsInOrderOfShower = false;
        // The settings are saved before the restart, which reads them back; waiting on the task
        // pumps the dispatcher instead of blocking it.
        var saving = vm._settings.SaveAsync();
        AppHarness.WaitUntil(() => saving.IsCompleted);

        // A new window loads the saved settings, and each pod must start with all four turned off.
        var window = AppHarness.Restart();
        Vm(window).WelcomeBoxOpened = false;
        Assert.All(AppHarness.PodsOf(window), p => Assert.Equal((false, false, false, false),
            (p.vm.FlashEnabled, p.vm.AudioNotificationsEnabled, p.vm.ShowPodStatsWhenFinished, p.vm.ShowRoomsInOrderOfShower)));

        // With stats off, stopping on the last room leaves the pane shut.
        var delta = Pod(window, 3);
        PickRooms(delta, 2);
        Click(delta.PodSaveBtn);
        Click(delta.StartTimerBtn);
        Click(delta.StopTimerBtn);
        Assert.False(delta.InfoSplitView.IsPaneOpen);
        AppHarness.Pump(600);
        // With ordering off, the room stays in its own slot.
        Assert.Equal(Slot(delta, 2), Place(delta, 2));

        Vm(window).SettingsBoxOpened = true;
        // Each toggle flips a setting that the previous step saved as off, so all three end up on
        // in every pod.
        foreach (var name in new[] { "Pod flash", "Pod audio notifications", "Show pod stats when done" })
            Toggle(Setting(window, name));
        Assert.All(AppHarness.PodsOf(window), p => Assert.Equal((true, true, true),
            (p.vm.FlashEnabled, p.vm.AudioNotificationsEnabled, p.vm.ShowPodStatsWhenFinished)));
    }

    [AvaloniaFact]
    public void WarningThresholds_AreAThird_TwoThirds_AndTheFullTime()
    {
        var alpha = Pod(Start(), 0);
        alpha.vm.ShowerTime1 = 3;
        PickRooms(alpha, 0);
        Click(alpha.PodSaveBtn);
        Click(alpha.StartTimerBtn);

        // Three minutes: the warnings come at 60 s, 120 s and 180 s, one 30 s step after the last
        // step that gave none.
        foreach (var expected in new[] { "", "1", "1", "12", "12", "123" })
        {
            Shift(alpha, 30);
            AppHarness.WaitUntil(() => Given(alpha) == expected, 2000);
        }
        // Once the third warning has come, the first two buttons read Done without being clicked.
        Assert.Contains("Done", alpha.FirstWarningBtn.Classes);
        Assert.Contains("Done", alpha.SecondWarningBtn.Classes);
    }

    [AvaloniaFact]
    public void NextAndPrevious_FollowThePickedOrder()
    {
        var alpha = Pod(Start(), 0);
        PickRooms(alpha, 3, 1, 0);
        Click(alpha.PodSaveBtn);
        // _currentRoom is the room index and _currentRoomPos its place in the pick order: room 3
        // at place 0.
        Assert.Equal((3, 0), (alpha._currentRoom, alpha._currentRoomPos));
        Assert.False(alpha.PreviousRoomBtn.IsEnabled);

        Click(alpha.NextRoomBtn);
        Assert.Equal((1, 1), (alpha._currentRoom, alpha._currentRoomPos));
        // Moving on marks the room just left as Showered.
        Assert.Contains("Showered", RoomGrid(alpha, 3).Classes);
        Click(alpha.NextRoomBtn);
        Assert.Equal((0, 2), (alpha._currentRoom, alpha._currentRoomPos));
        // Room 0 is the last of three picks, so Next is disabled there.
        Assert.False(alpha.NextRoomBtn.IsEnabled);

        Click(alpha.PreviousRoomBtn);
        Assert.Equal((1, 1), (alpha._currentRoom, alpha._currentRoomPos));
        Assert.True(alpha.NextRoomBtn.IsEnabled);
        Click(alpha.PreviousRoomBtn);
        Assert.Equal((3, 0), (alpha._currentRoom, alpha._currentRoomPos));
        Assert.False(alpha.PreviousRoomBtn.IsEnabled);
        // Back on room 3, Showered is gone and it is Active and Showering again; the classes are
        // sorted with RoomGrid first so the comparison does not depend on their order.
        Assert.Equal(["RoomGrid", "Active", "Showering"], RoomGrid(alpha, 3).Classes.OrderBy(c => c != "RoomGrid").ThenBy(c => c));
    }

    [AvaloniaFact]
    public void Reset_CountsThePodOff_AndItsNextRunStartsClean()
    {
        var window = Start();
        var (alpha, bravo) = (Pod(window, 0), Pod(window, 1));
        PickRooms(alpha, 0);
        PickRooms(bravo, 0);
        // A pod is counted as soon as a room is picked, before its Save is clicked.
        Assert.Equal(2, Vm(window).PodsConfiguredCount);
        Click(alpha.PodSaveBtn);
        Click(alpha.StartTimerBtn);
        // Marking the shower done before the warnings means the 600 s below leave the second
        // warning Done, not blinking.
        Toggle(alpha.ToggleShowerDoneBtn);
        Shift(alpha, 300);
        Shift(alpha, 300);
        AppHarness.WaitUntil(() => alpha.SecondWarningBtn.Classes.Contains("Done"));

        Click(alpha.PodResetBtn);
        // Each reset takes one pod off the count, and IsAnyPodConfigured falls only when the count
        // reaches zero.
        AppHarness.WaitUntil(() => Vm(window).PodsConfiguredCount == 1);
        Assert.True(Vm(window).IsAnyPodConfigured);
        Click(bravo.PodResetBtn);
        AppHarness.WaitUntil(() => Vm(window).PodsConfiguredCount == 0);
        Assert.False(Vm(window).IsAnyPodConfigured);

        // The new run warns again from the first warning, done toggle cleared.
        PickRooms(alpha, 0);
        Click(alpha.PodSaveBtn);
        Click(alpha.StartTimerBtn);
        Shift(alpha, 300);
        AppHarness.WaitUntil(() => alpha.FirstWarningBtn.Classes.Contains("Active"));
        Assert.False(alpha.ToggleShowerDoneBtn.IsChecked);
        // Only the first warning's icon is lit, so nothing from the earlier run carried over.
        Assert.Equal("1", Given(alpha));
    }

    /// <summary>
    /// Every test begins from a new window with the welcome box shut.
    /// </summary>
    private static MainWindow Start()
    {
        var window = AppHarness.StartMainWindow();
        Vm(window).WelcomeBoxOpened = false;
        return window;
    }

    private static MainWindowViewModel Vm(MainWindow window) => (MainWindowViewModel)window.DataContext!;

    /// <summary>
    /// Pods are taken in the order AppHarness.PodsOf returns them: index 0 is alpha, 1 bravo, 3
    /// delta, 4 the "Other" pod.
    /// </summary>
    private static Pods Pod(MainWindow window, int index) => AppHarness.PodsOf(window).ElementAt(index);

    /// <summary>
    /// Two parents up from the pod is the grid cell whose visibility auto-hide and
    /// TogglePodVisibility change.
    /// </summary>
    private static Grid Cell(Pods pod) => (Grid)pod.Parent!.Parent!;

    private static Grid RoomGrid(Pods pod, int room) => (Grid)pod.RoomGridContainer.Children[room];

    /// <summary>
    /// The room's toggle is the first child of its grid; the grid's third child holds the warning
    /// icons read by Given.
    /// </summary>
    private static ToggleButton Room(Pods pod, int room) => (ToggleButton)RoomGrid(pod, room).Children[0];

    private static void Click(Control control)
    {
        // MenuItem has its own Click event, so a Button click would not reach a menu item's
        // handler.
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        // A short pump lets the click's handlers and bindings run before the caller asserts.
        AppHarness.Pump(20);
    }

    /// <summary>A tap on a toggle: it flips, then raises Click.</summary>
    private static void Toggle(ToggleButton toggle)
    {
        toggle.IsChecked = !toggle.IsChecked;
        Click(toggle);
    }

    /// <summary>Taps the rooms in this order, as the user picks them.</summary>
    private static void PickRooms(Pods pod, params int[] rooms)
    {
        foreach (var room in rooms)
            Toggle(Room(pod, room));
    }

    private static ToggleSwitch Setting(MainWindow window, string name) =>
        window.SettingsBox.GetLogicalDescendants().OfType<ToggleSwitch>().First(t => name.Equals(t.Content));

    private static MenuItem PodMenuItem(Pods pod, string header) =>
        ((Panel)((Flyout)pod.PodSettingsBtn.Flyout!).Content!).Children.OfType<MenuItem>().First(m => header.Equals(m.Header));

    /// <summary>
    /// Takes the seconds off the time left with the +/- flyout's buttons (-1:00 takes 60, +0:30
    /// gives 30 back), then lets the timer tick.
    /// </summary>
    private static void Shift(Pods pod, int seconds)
    {
        // The flyout's buttons carry their step in seconds as a string CommandParameter, matched
        // below against step.ToString().
        var buttons = ((Panel)((Flyout)pod.AddTimeBtn.Flyout!).Content!).Children.OfType<Button>().ToList();
        for (var left = seconds; left != 0;)
        {
            // Whole minutes go first, then a 30 s button: 90 clicks 60 then 30, -30 clicks -30
            // once.
            var step = Math.Abs(left) >= 60 ? 60 * Math.Sign(left) : 30 * Math.Sign(left);
            Click(buttons.Single(b => step.ToString().Equals(b.CommandParameter)));
            left -= step;
        }
        // Lets the timer tick after the shift so the status and times reflect it.
        AppHarness.Pump(300);
    }

    /// <summary>The warnings the current room has had, by its small icons: "1", "12" or "123".</summary>
    private static string Given(Pods pod) => string.Concat(((Grid)RoomGrid(pod, pod._currentRoom).Children[2]).Children
        .Select((icon, i) => icon.Classes.Contains("Active") ? (i + 1).ToString() : ""));

    /// <summary>Where the room stands now: its laid-out place moved by its render transform.</summary>
    private static Point Place(Pods pod, int room)
    {
        var grid = RoomGrid(pod, room);
        // Rooms are moved by TranslateTransform, so their laid-out Bounds stay put and the offset
        // is added to find where they are drawn.
        return grid.RenderTransform is TranslateTransform t ? grid.Bounds.Position + new Vector(t.X, t.Y) : grid.Bounds.Position;
    }

    /// <summary>
    /// The laid-out position of the room at index place, used as the n-th place in the pod's
    /// layout.
    /// </summary>
    private static Point Slot(Pods pod, int place) => RoomGrid(pod, place).Bounds.Position;

    private static int CountPixels(MainWindow window, Control area, Color color)
    {
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        // The area's top-left corner in window coordinates, so pixel rows and columns line up with
        // the captured frame.
        var topLeft = area.TranslatePoint(new Point(0, 0), window)!.Value;
        var count = 0;
        for (var y = (int)topLeft.Y; y < (int)(topLeft.Y + area.Bounds.Height); y++)
        for (var x = (int)topLeft.X; x < (int)(topLeft.X + area.Bounds.Width); x++)
        {
            // Each pixel is 4 bytes, at RowBytes per row plus 4 bytes per column.
            var pixel = Marshal.ReadInt32(buffer.Address, y * buffer.RowBytes + x * 4);
            // Read as a little-endian int, the low byte is blue for a BGRA frame.
            var (b, g, r) = (pixel & 0xff, (pixel >> 8) & 0xff, (pixel >> 16) & 0xff);
            if (buffer.Format == Avalonia.Platform.PixelFormats.Rgba8888)
                (r, b) = (b, r);
            // A pixel counts when each channel is within 23 of the target, allowing for
            // antialiasing and blending.
            if (Math.Abs(r - color.R) < 24 && Math.Abs(g - color.G) < 24 && Math.Abs(b - color.B) < 24)
                count++;
        }
        return count;
    }

    /// <summary>Sees the pod's alert files being read as the window plays them.</summary>
    private sealed class AlertWatch : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly List<string> _read = [];

        public AlertWatch(params string[] folder)
        {
            var path = Path.Combine([AppContext.BaseDirectory, "Assets", "Sounds", "tts", "female", "type1", .. folder]);
            // Reading a file to play it updates its last access time, which raises Changed with
            // the file's name.
            _watcher = new FileSystemWatcher(path) { NotifyFilter = NotifyFilters.LastAccess, EnableRaisingEvents = true };
            // Watcher events arrive off the UI thread, so the list is locked while written here
            // and read in Played.
            _watcher.Changed += (_, e) => { lock (_read) _read.Add(e.Name!); };
        }

        public bool Played(string file)
        {
            lock (_read) return _read.Contains(file);
        }

        public void Dispose() => _watcher.Dispose();
    }
}
