/*
 * Each test starts a window on a new settings folder, acts as a user by raising click events, then
 * starts the program again on the same folder, either as the run before left it or after
 * WriteSession has written a session file there. It then checks what the new window restored.
 * StartMainWindow comes first in each test, because Restart reuses the folder it set up. Every
 * click pumps the dispatcher, so handlers and saves run before the next step.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ShowerManager3.Services;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using Xunit;

namespace ShowerManager3.Tests;

/// <summary>
/// Shower-order history (kept in the settings) and session restore (session-state.json), each
/// across a new start of the program on the same settings folder.
/// </summary>
public class HistoryAndSessionTests
{
    /// <summary>
    /// Picking rooms 2, 0, 1 and pressing Start saves that order to settings.json. After a restart,
    /// the history button puts the order back. Clear history removes it from the file, so the next
    /// start shows no history button.
    /// </summary>
    [AvaloniaFact]
    public void History_OrderStartedIsAppliedAfterRestart_AndClearingForgetsIt()
    {
        var window = AppHarness.StartMainWindow();
        var alpha = AppHarness.PodsOf(window).First();
        PickRooms(alpha, 2, 0, 1);
        Click(window.StartBtn, SplitButton.ClickEvent);
        // This waits on the file itself rather than on the view model, so Restart below finds the
        // order already written.
        AppHarness.WaitUntil(() => SettingsText().Contains("\"2,0,1\""));

        window = AppHarness.Restart();
        alpha = AppHarness.PodsOf(window).First();
        AppHarness.WaitUntil(() => alpha.ShowerOrderHistoryBtn.IsVisible);
        Click(alpha.ShowerOrderHistoryBtn);
        AppHarness.WaitUntil(() => alpha.IsAtLeastOneRoomSelected);
        // The tags read as each room's place in the order. For 2, 0, 1, room 0 is second (1), room
        // 1 is third (2) and room 2 is first (0). Room 3 was never picked, so it has none.
        Assert.Equal([1, 2, 0, null], RoomToggles(alpha).Select(t => t.Tag as int?).Take(4));

        Click(StartMenuButton(window, "Clear history"));
        AppHarness.WaitUntil(() => !SettingsText().Contains("\"2,0,1\""));
        window = AppHarness.Restart();
        alpha = AppHarness.PodsOf(window).First();
        AppHarness.Pump(200);
        Assert.Null(alpha.vm.ShowerOrderHistory);
        Assert.False(alpha.ShowerOrderHistoryBtn.IsVisible);
    }

    [AvaloniaFact]
    public void Session_TwoRunningPodsAreRestoredAfterClose()
    {
        var window = AppHarness.StartMainWindow();
        var (alpha, bravo) = (AppHarness.PodsOf(window).ElementAt(0), AppHarness.PodsOf(window).ElementAt(1));
        PickRooms(alpha, 0, 1);
        PickRooms(bravo, 2);
        Click(window.StartBtn, SplitButton.ClickEvent);
        Click(alpha.StartTimerBtn);
        Click(bravo.StartTimerBtn);
        // Five minutes taken off Alpha's fifteen pass its first warning.
        var minusOneMinute = ((StackPanel)((Flyout)alpha.AddTimeBtn.Flyout!).Content!).Children.OfType<Button>().Last();
        for (var i = 0; i < 5; i++) Click(minusOneMinute);
        AppHarness.WaitUntil(() => alpha._firstWarningGiven);
        // The start times are taken before the close, so the assertions can show that the restore
        // keeps them rather than starting the timers anew.
        var (alphaStart, bravoStart) = (alpha.ShowerTimerStartTime, bravo.ShowerTimerStartTime);

        window.Close();
        // The next step waits until the window is hidden, so Restart begins only after the close
        // has been handled.
        AppHarness.WaitUntil(() => !window.IsVisible);
        window = AppHarness.Restart();
        ApplySession(window);
        (alpha, bravo) = (AppHarness.PodsOf(window).ElementAt(0), AppHarness.PodsOf(window).ElementAt(1));
        AppHarness.WaitUntil(() => alpha.ShowerTimer != null && bravo.ShowerTimer != null);

        Assert.Equal([0, 1], alpha._showerOrder);
        Assert.Equal([2], bravo._showerOrder);
        Assert.Equal(alphaStart, alpha.ShowerTimerStartTime);
        Assert.Equal(bravoStart, bravo.ShowerTimerStartTime);
        Assert.True(alpha._firstWarningGiven);
        Assert.False(bravo._firstWarningGiven);
        Assert.Equal(2, ((MainWindowViewModel)window.DataContext!).PodsConfiguredCount);
    }

    /// <summary>
    /// The stored order follows the pod, not the cell. The pod moved from cell 5 into cell 1 stores
    /// its order under Pod5ShowerOrder, and cell 1's key stays empty.
    /// </summary>
    [AvaloniaFact]
    public void ShowerOrder_RoundTripsThroughHistory_ForThePodNotItsCell()
    {
        var window = AppHarness.StartMainWindow();
        var settings = ((MainWindowViewModel)window.DataContext!)._settings.Shared;
        // The pods are swapped between the first and last cells, as a drag does.
        var (alpha, other) = (window.Pod1Content.Content as Pods, window.Pod5Content.Content as Pods);
        // A control can sit in only one parent. So alpha leaves cell 1 before it goes into cell 5,
        // and replacing cell 5's content frees other for cell 1.
        window.Pod1Content.Content = null;
        window.Pod5Content.Content = alpha;
        window.Pod1Content.Content = other;

        PickRooms(other!, 4, 1, 3, 0);
        Click(window.StartBtn, SplitButton.ClickEvent);
        AppHarness.WaitUntil(() => settings.Pod5ShowerOrder == "4,1,3,0");
        Assert.Null(settings.Pod1ShowerOrder);

        // A later start with the pod reset keeps the stored order as it was.
        Click(other!.PodResetBtn);
        AppHarness.WaitUntil(() => !other.IsPodSaved);
        PickRooms(alpha!, 0);
        Click(window.StartBtn, SplitButton.ClickEvent);
        // Alpha, now in cell 5, writes Pod1ShowerOrder, and the Pod5 value is left unchanged.
        AppHarness.WaitUntil(() => settings.Pod1ShowerOrder == "0");
        Assert.Equal("4,1,3,0", settings.Pod5ShowerOrder);

        // The history button restores the stored 4, 1, 3, 0 on the reset pod, and Start saves it
        // again in that order.
        Click(other.ShowerOrderHistoryBtn);
        AppHarness.WaitUntil(() => other.IsAtLeastOneRoomSelected);
        Click(window.StartBtn, SplitButton.ClickEvent);
        AppHarness.WaitUntil(() => other.IsPodSaved);
        Assert.Equal([4, 1, 3, 0], other._showerOrder);
    }

    [AvaloniaFact]
    public void Restore_SetsUpOnlyPodsWithASavedOrder_FromTheBackupFile()
    {
        AppHarness.StartMainWindow();
        // The session lists Bravo, Alpha, Charlie, yet Alpha's data lands on the first cell's pod
        // and Bravo's names on the second. So pods are matched by PodName. Only Alpha has an
        // order, so only Alpha is set up.
        var window = AppHarness.Restart(folder => WriteSession(folder, backupOnly: true,
            Saved("Bravo", null, isConfigured: false),
            // Alpha was saved from the second cell, on its second room (0) of 2, 0, 1.
            Saved("Alpha", [2, 0, 1], activeRoom: 0, activePos: 1, names: ["Left", "Mid", "Right", "Back", ""]),
            Saved("Charlie", null)));
        ApplySession(window);
        var pods = AppHarness.PodsOf(window).ToList();
        var alpha = pods[0];
        AppHarness.WaitUntil(() => alpha.IsPodSaved);

        Assert.Equal([2, 0, 1], alpha._showerOrder);
        Assert.Equal(0, alpha._currentRoom);
        var rooms = alpha.RoomGridContainer.Children;
        // Order 2, 0, 1 at position 1 gives these states: room 2 is done (Showered), room 0 is
        // current (Showering) and room 1 is still to come (Active). Room 3 is outside the order,
        // so it is Inactive.
        Assert.Contains("Showered", rooms[2].Classes);
        Assert.Contains("Showering", rooms[0].Classes);
        Assert.Contains("Active", rooms[1].Classes);
        Assert.Contains("Inactive", rooms[3].Classes);
        Assert.Equal("Left", alpha.vm.RoomName1);
        Assert.False(pods[1].IsPodSaved);
        // Bravo is not set up, but its saved room names are still applied (B1 comes from Saved's
        // default).
        Assert.Equal("B1", pods[1].vm.RoomName1);
        Assert.False(pods[2].IsPodSaved);
        Assert.Equal(1, ((MainWindowViewModel)window.DataContext!).PodsConfiguredCount);
    }

    [AvaloniaFact]
    public void Restore_TimerThatRanOutWhileClosed_IsOutOfTime_OtherKeepsCountingWithItsWarnings()
    {
        var now = DateTime.Now;
        AppHarness.StartMainWindow();
        var window = AppHarness.Restart(folder => WriteSession(folder, backupOnly: false,
            // Alpha's current room, 2, has 3 minutes and started 5 minutes ago; its first room in
            // the order would have had 15.
            Saved("Alpha", [2, 0], activeRoom: 2, activePos: 0, startedAt: now.AddMinutes(-5), durations: [15, 15, 3, 15, 15]),
            // Bravo's first warning was given and acknowledged before the close.
            Saved("Bravo", [0], activeRoom: 0, activePos: 0, startedAt: now.AddMinutes(-6), firstWarningDone: true)));
        ApplySession(window);
        var (alpha, bravo) = (AppHarness.PodsOf(window).ElementAt(0), AppHarness.PodsOf(window).ElementAt(1));
        AppHarness.WaitUntil(() => bravo.ShowerTimer != null);

        // Running out is judged by the current room's own 3 minutes, not the first room's 15. With
        // 5 minutes already gone, Alpha is out of time, with no timer and a full circle.
        Assert.Null(alpha.ShowerTimer);
        Assert.Equal("OOT", alpha.vm.StatusText);
        Assert.Equal(360, alpha.ProgressCircleForeground.SweepAngle);
        Assert.Equal(now.AddMinutes(-6), bravo.ShowerTimerStartTime);
        // The pump lets Bravo's timer tick and redraw its warning button, which then shows the
        // first warning as done and no longer active.
        AppHarness.Pump(600);
        Assert.Contains("Done", bravo.FirstWarningBtn.Classes);
        Assert.DoesNotContain("Active", bravo.FirstWarningBtn.Classes);
    }

    private static void Click(Control control) => Click(control, Button.ClickEvent);

    private static void Click(Control control, RoutedEvent clickEvent)
    {
        // The routed event is raised directly, with no pointer input, so it does not change a
        // toggle's IsChecked. PickRooms sets IsChecked first for that reason.
        control.RaiseEvent(new RoutedEventArgs(clickEvent));
        AppHarness.Pump(50);
    }

    private static IEnumerable<ToggleButton> RoomToggles(Pods pod) =>
        pod.RoomGridContainer.Children.Select(g => (ToggleButton)((Grid)g).Children[0]);

    /// <summary>Taps the rooms in the order given, as a user does.</summary>
    private static void PickRooms(Pods pod, params int[] rooms)
    {
        foreach (var room in rooms)
        {
            var toggle = RoomToggles(pod).ElementAt(room);
            toggle.IsChecked = true;
            Click(toggle);
        }
    }

    private static Button StartMenuButton(MainWindow window, string text) =>
        window.StartBtnCont.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

    private static string SettingsText()
    {
        // Empty until the first save has written the file.
        var settingsFile = Path.Combine(AppHarness.ConfigFolder, "settings.json");
        return File.Exists(settingsFile) ? File.ReadAllText(settingsFile) : "";
    }

    /// <summary>Applies the saved session from the Start menu and answers yes.</summary>
    private static void ApplySession(MainWindow window)
    {
        var vm = (MainWindowViewModel)window.DataContext!;
        // The Start menu entry is clicked only once it is enabled. The confirm dialog is a
        // separate window, so it is looked up among the lifetime's windows.
        AppHarness.WaitUntil(() => vm.SessionDataButtonEnabled);
        Click(StartMenuButton(window, "Apply session data"));
        var lifetime = (ClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!;
        var dialog = AppHarness.WaitFor(() => lifetime.Windows.OfType<ConfirmDialog>().FirstOrDefault());
        Click(dialog.YesButton);
    }

    /// <summary>
    /// The timer counts as running exactly when startedAt is given. Durations default to 15 minutes
    /// per room. Names default to the pod's first letter plus the room number, such as A1 to A4 for
    /// Alpha, with an empty fifth.
    /// </summary>
    private static PodSessionData Saved(string name, int[]? order, bool isConfigured = true, int? activeRoom = null,
        int? activePos = null, DateTime? startedAt = null, int?[]? durations = null, string[]? names = null,
        bool firstWarningDone = false) => new()
    {
        FirstWarningGiven = firstWarningDone,
        PodName = name,
        IsConfigured = isConfigured,
        ShowerOrder = order?.ToList()!,
        ActiveRoomIndex = activeRoom,
        ActiveRoomPos = activePos,
        IsTimerRunning = startedAt != null,
        TimerStartedAt = startedAt ?? default,
        ShowerDurations = durations ?? [15, 15, 15, 15, 15],
        RoomNames = names ?? [$"{name[0]}1", $"{name[0]}2", $"{name[0]}3", $"{name[0]}4", ""],
        StartTimes = ["", "", "", "", ""],
        EndTimes = ["", "", "", "", ""],
        TotalTimes = ["", "", "", "", ""],
        RemainingTimes = ["", "", "", "", ""]
    };

    private static void WriteSession(string folder, bool backupOnly, params PodSessionData[] pods)
    {
        var data = new SessionData { HasActiveSession = true, Pods = pods.ToList() };
        // SaveAsync runs on the thread pool and is then waited for, so its awaits do not need the
        // UI thread that GetResult is blocking.
        Task.Run(() => new JsonSessionDataService().SaveAsync(data)).GetAwaiter().GetResult();
        var file = Path.Combine(folder, "session-state.json");
        // Moving the file leaves only the .bak copy, so the restore must come from the backup.
        if (backupOnly) File.Move(file, file + ".bak");
    }
}
