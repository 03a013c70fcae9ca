/*
 * Restores the main window's state at start-up. When the window opens it takes the
 * MainWindowViewModel into the shared field vm, then applies the theme and accent mirroring, and
 * loads release versions. Outside development runs it also checks for an update and shows it in
 * tooltips and a toast. OnLoadedPods replays saved pod data into the pods, found by name, through
 * the pods' own room-toggle, configure and next-room methods before it writes saved times and
 * warning state, then restarts timers or marks overdue ones. The rest clears saved session data,
 * announces moved pods, and switches themes with a short logo fade.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using NAudio.Wave;
using ShowerManager3.Services;
using ShowerManager3.Themes;
using ShowerManager3.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    private readonly record struct WarningToastRequest(string Message);

    #region Start Up Session
    /// <summary>
    /// Runs only when DataContext is a MainWindowViewModel; otherwise nothing here is applied and
    /// vm is left as it was.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            vm = viewModel;
            viewModel.CurrentTheme = ThemeCatalog.GetName(Application.Current!.RequestedThemeVariant);
            // A null PreferMirroredAccents is treated as off.
            SetAccentMirroring(viewModel.PreferMirroredAccents ?? false);
            ThemeMirrorToggled(viewModel.PreferMirroredThemes);
            // A null value for ShowWelcomeBoxOnStartup keeps the welcome box closed.
            viewModel.WelcomeBoxOpened = viewModel?.ShowWelcomeBoxOnStartup ?? false;

            // The update check below waits for the release versions to finish loading.
            await viewModel.LoadReleaseVersionsAsync();

            // Like CheckForAppUpdates, the update check runs only when this is not a development
            // run, the only case with an update manager.
            if (!RuntimeEnvironment.IsDevelopmentRun()) await OnOpenedPost(sender, e);
        }
    }
    #endregion
    #region Update Logic
    /// <summary>
    /// A null result from CheckForUpdatesAsync means no newer release, and nothing changes. Any
    /// exception is only written to the console, so the window keeps its no-update state.
    /// </summary>
    private async Task OnOpenedPost(object? sender, EventArgs e)
    {
        try
        {
            var update = await _updateManager.CheckForUpdatesAsync();
            if (update == null) return;

            // The update is kept in the shared field _newVersion; this method only reads its
            // version for display.
            _newVersion = update;

            var latestVersion = update.TargetFullRelease.Version;


            ToolTip.SetTip(SettingsBtn, $"Update Available ({latestVersion})");
            ToolTip.SetTip(UpdateBtn, $"Update to Version {latestVersion}");
            // If vm is null the flag is skipped, but the tooltips and toast still appear.
            vm?.UpdateAvailable = true;

            ShowWarningToast($"New Update Available: {latestVersion}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error checking for updates: {ex.Message}");
        }
    }
    #endregion


    #region Pods
    /// <summary>
    /// Restores each saved pod into the pod of the same name, wherever it now sits in the grid; a pod
    /// whose visual tree does not match the expected shape is skipped without error.
    /// </summary>
    private async Task OnLoadedPods(object? sender, RoutedEventArgs e)
    {
        // The flag is cleared before any pod is touched, so it stays false even if a pod fails
        // part way.
        vm?.SessionDataAvailable = false;

        // Pointer input to the pod grid is off until the end of this method, so a restore in
        // progress cannot be clicked into.
        PodContentGrid.IsHitTestVisible = false;

        // If SessionData is null the lifted comparison with a null Count is false, so no pod is
        // restored, but the closing steps still run.
        for (int i = 0; i < SessionData?.Pods.Count; i++)
        {
            PodSessionData podData = SessionData.Pods[i];

            // A pod saved with rooms picked but not saved has no order to restore.
            if (!podData.IsConfigured || podData.ShowerOrder is null) continue;
            // --- Restore pod UI ---
            // Pods can be dragged between cells, so the saved pod is found by its name.
            if (DropZones.OfType<ContentControl>().Select(c => c.Content).OfType<Pods>()
                    .FirstOrDefault(p => p.vm?.PodName == podData.PodName) is not { } pod) continue;
            if (pod.DataContext is not PodsViewModel podVm) continue;

            // Names and times come first, as SetPodAsConfigured reads them.
            podVm.RoomName1 = podData.RoomNames[0];
            podVm.RoomName2 = podData.RoomNames[1];
            podVm.RoomName3 = podData.RoomNames[2];
            podVm.RoomName4 = podData.RoomNames[3];
            podVm.RoomName5 = podData.RoomNames[4];

            podVm.ShowerTime1 = podData.ShowerDurations[0];
            podVm.ShowerTime2 = podData.ShowerDurations[1];
            podVm.ShowerTime3 = podData.ShowerDurations[2];
            podVm.ShowerTime4 = podData.ShowerDurations[3];
            podVm.ShowerTime5 = podData.ShowerDurations[4];
            podVm.IsPresetConfiguration = true;

            // --- Pod Display Config ---
            for (int j = 0; j < podData.ShowerOrder.Count; j++)
            {
                // ShowerOrder holds room indices in queue order; picking them in that order gives
                // each room its queue position as Tag and counts the pod as configured.
                int roomIdx = podData.ShowerOrder[j];
                // A child that is not a Grid, or a Grid not led by a ToggleButton, is skipped, but
                // an index past the children throws. For ShowerOrder [2, 0], the third room grid
                // is picked first, then the first.
                if (pod.RoomGridContainer.Children[roomIdx] is not Grid roomGrid) continue;
                if (roomGrid.Children[0] is not ToggleButton roomButton) continue;

                // The handler is called by hand with no event args, after the button is checked,
                // so it sees the same state a click would leave.
                roomButton.IsChecked = true;
                pod.RoomToggleBtn(roomButton, null);
            }

            // --- Restore Pod VM Timings ---
            await pod.SetPodAsConfigured();
            pod.ApplyPodDoneStateForSavedState();

            // Advances the pod once per saved position, e.g. ActiveRoomPos 2 calls NextRoom twice;
            // 0 or less calls it not at all.
            for (int j = 0; j < podData.ActiveRoomPos; j++)
            {
                pod.NextRoom();
            }


            // Five room slots are assumed: StartTimes, EndTimes, RemainingTimes and TotalTimes
            // must each hold at least five entries or this throws.
            podVm.Room1StartTime = podData.StartTimes[0];
            podVm.Room2StartTime = podData.StartTimes[1];
            podVm.Room3StartTime = podData.StartTimes[2];
            podVm.Room4StartTime = podData.StartTimes[3];
            podVm.Room5StartTime = podData.StartTimes[4];

            podVm.Room1EndTime = podData.EndTimes[0];
            podVm.Room2EndTime = podData.EndTimes[1];
            podVm.Room3EndTime = podData.EndTimes[2];
            podVm.Room4EndTime = podData.EndTimes[3];
            podVm.Room5EndTime = podData.EndTimes[4];

            // The running room's live values are set separately below.
            podVm.Room1RemainingTime = podData.RemainingTimes[0];
            podVm.Room2RemainingTime = podData.RemainingTimes[1];
            podVm.Room3RemainingTime = podData.RemainingTimes[2];
            podVm.Room4RemainingTime = podData.RemainingTimes[3];
            podVm.Room5RemainingTime = podData.RemainingTimes[4];

            podVm.Room1TotalTime = podData.TotalTimes[0];
            podVm.Room2TotalTime = podData.TotalTimes[1];
            podVm.Room3TotalTime = podData.TotalTimes[2];
            podVm.Room4TotalTime = podData.TotalTimes[3];
            podVm.Room5TotalTime = podData.TotalTimes[4];

            // --- Restore the timers ---
            if (podData.IsTimerRunning)
            {
                // Only running timers get their current-room values, status text, done state and
                // warnings back; a stopped pod keeps what configuration gave it.
                podVm.CurrentRoomStartTime = podData.CurrentRoomStartTime;
                podVm.CurrentRoomEndTime = podData.CurrentRoomEndTime;
                podVm.CurrentRoomRemainingTime = podData.CurrentRoomRemainingTime;
                podVm.CurrentRoomTotalTime = podData.CurrentRoomTotalTime;
                podVm.StatusText = podData.StatusText;
                pod._showerDone = podData.ShowerIsDone;
                pod.ToggleShowerDoneBtn.IsChecked = podData.ShowerIsDone;

                if (podData.FirstWarningGiven)
                {
                    pod._firstWarningGiven = true;
                    pod._blinkFirstWarning = podData.BlinkFirstWarning;
                    // A warning saved as blinking gets the "Active" class, and one saved as
                    // finished gets "Done".
                    pod.FirstWarningBtn.Classes.Add(podData.BlinkFirstWarning ? "Active" : "Done");
                }
                if (podData.SecondWarningGiven)
                {
                    pod._secondWarningGiven = true;
                    pod._blinkSecondWarning = podData.BlinkSecondWarning;
                    pod.SecondWarningBtn.Classes.Add(podData.BlinkSecondWarning ? "Active" : "Done");
                }
                if (podData.ThirdWarningGiven)
                {
                    pod._thirdWarningGiven = true;
                    pod._blinkThirdWarning = podData.BlinkThirdWarning;
                    pod.ThirdWarningBtn.Classes.Add(podData.BlinkThirdWarning ? "Active" : "Done");
                }

                // Check if time already expired while the app was closed
                var duration = podData.ShowerDurations[podData.ActiveRoomIndex!.Value]!.Value;

                // Expiry is TimerStartedAt plus the active room's duration in minutes, e.g.
                // started at 10:00 with duration 8 it counts as expired after 10:08.
                // ActiveRoomIndex and that room's duration must both be non-null, or .Value
                // throws.
                if (DateTime.Now > podData.TimerStartedAt.AddMinutes(duration))
                {
                    Console.WriteLine($"{podVm.PodName} Timer Expired {DateTime.Now} {podData.TimerStartedAt.AddMinutes(duration)}");

                    // Restore warning buttons to enabled state
                    pod.FirstWarningBtn.IsEnabled = true;
                    pod.SecondWarningBtn.IsEnabled = true;
                    pod.ThirdWarningBtn.IsEnabled = true;
                    pod.FirstWarningBtn.Classes.Add("Active");
                    pod.SecondWarningBtn.Classes.Add("Active");
                    pod.ThirdWarningBtn.Classes.Add("Active");

                    podVm.CurrentRoomStartTime = podData.CurrentRoomStartTime;
                    // The end time is now on a 12-hour clock with no leading zero, e.g. 14:05
                    // shows as "2:05".
                    podVm.CurrentRoomEndTime = DateTime.Now.ToString(@"h\:mm");
                    podVm.CurrentRoomRemainingTime = "00:00";
                    // Elapsed time is shown in whole minutes and seconds, e.g. 1h 05m 30s as 65:30.
                    var elapsed = DateTime.Now - podData.TimerStartedAt;
                    podVm.CurrentRoomTotalTime = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
                    podVm.StatusText = "OOT";
                    // A 360 degree sweep draws the progress circle full.
                    pod.ProgressCircleForeground.SweepAngle = 360;


                    // Fire the blinking in case the volume is zero etc.
                    pod.BlinkProgressCircle();
                }
                else
                {
                    Console.WriteLine($"{podVm.PodName} Timer Not Expired");
                    // The timer resumes from the saved start time rather than from now, so time
                    // spent closed still counts.
                    pod.StartTimer(podData.TimerStartedAt, false);
                    pod.StartWarningIconAnimation();
                }
            }
        }

        // These closing steps run even when no pod was restored, and then the start button is
        // disabled and a pod is marked configured.
        UpdateStatusText("Session data restored");
        PodContentGrid.IsHitTestVisible = true;
        vm?.IsAnyPodConfigured = true;
        // The restored pods are already configured, as after Start.
        vm?.IsStartBtnEnabled = false;
    }

    /// <summary>
    /// The sound plays on the calling thread; the toast is posted to the UI thread, so this handler
    /// can be called from elsewhere.
    /// </summary>
    private void OnPodLoadedToastHandler(string message)
    {
        PlayMp3("pod_location_updated.mp3");
        Dispatcher.UIThread.Post(() => ShowWarningToast(message));
    }



    #endregion

    #region Sounds





    #endregion

    #region Messages
    /// <summary>
    /// If ClearAsync throws, the error is logged with a timestamp and the availability flag and
    /// toast are left unchanged.
    /// </summary>
    private async void ClearSessionDataWarning(object? sender, RoutedEventArgs e)
    {
        try
        {
            await SessionDataService.ClearAsync();
            vm?.SessionDataAvailable = false;
            ShowWarningToast("Session Data Cleared");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{DateTime.Now} Error clearing session data: {ex.Message}");
        }
    }
    #endregion


    public async void SetTheme(string theme, bool isDefault = false)
    {
        try
        {
            // Theme names not in ThemeCatalog fall back to "Main".
            if (!ThemeCatalog.Contains(theme))
                theme = "Main";

            if (theme != null)
            {
                Settings.Theme = theme;
                vm?.CurrentTheme = theme;

                // The theme becomes the saved default when the caller asks for it or the
                // persistent radio button is checked.
                if (isDefault || SetThemeAsPersistentRadioButton.IsChecked == true)
                {
                    if (vm != null)
                    {
                        vm.PersistentTheme = true;
                        vm.DefaultTheme = theme;
                        vm.Settings.DefaultTheme = theme;
                    }
                }

                // The comparison with the active variant ignores case; if the theme is already
                // active the method returns here, after the settings above are updated and before
                // any fade.
                if (string.Equals(ThemeCatalog.GetName(Application.Current?.RequestedThemeVariant), theme, StringComparison.OrdinalIgnoreCase))
                    return;

                // The logo is hidden for 250 ms before the variant changes and shown again after
                // the accent and theme buttons are updated.
                AppLogo.Opacity = 0;
                await Task.Delay(250);

                Application.Current!.RequestedThemeVariant = ThemeCatalog.GetVariant(theme);
                if (vm != null)
                {
                    vm.CurrentTheme = theme;
                }
                // Accent mirroring is reapplied for the new variant; a null vm or preference
                // counts as off.
                SetAccentMirroring(vm?.PreferMirroredAccents == true);
                UpdateActiveThemeButton();
                AppLogo.Opacity = 1;
            }
        }
        catch (Exception ex)
        {
            // Because the method is async void, an exception is only written to the console and
            // never reaches the caller.
            Console.WriteLine(ex);
        }
    }
}
