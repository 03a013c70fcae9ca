/*
 * Runs the main window's session-data saving and a group of UI handlers: theme mirroring, profile
 * naming and the quick profile panel, the window's default size and position, the start button
 * flyout and the changelog view. SaveSessionData only schedules a save. Each call cancels the save
 * still waiting, and once SaveSessionDataDebounceDelay passes with no newer call,
 * SaveSessionDataNowAsync snapshots every pod into a new SessionData and hands it to
 * SessionDataService. FlushSessionDataSaveAsync skips the wait and writes at once. Several methods
 * reach pods the same way: each Grid child of PodContentGrid holds, at child index 1, a
 * ContentControl whose content is a Pods control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using NAudio.Wave;
using ShowerManager3.Services;
using ShowerManager3.Themes;
using ShowerManager3.ViewModels;
using SkiaSharp;
using Velopack;
using VelopackApp = Velopack.VelopackApp;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    #region Custom Logic

    /// <summary>
    /// Streams the response body into the file rather than buffering it. ResponseHeadersRead makes
    /// GetAsync return once the headers arrive, and the body is then read through the stream. A new
    /// HttpClient is made and disposed on each call.
    /// </summary>
    private static async Task DownloadFileAsync(string url, string destinationPath)
    {
        using var httpClient = new HttpClient();

        // Send a GET request
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        // A non-success status throws here, before File.Create runs, so no destination file is
        // created or overwritten in that case.
        response.EnsureSuccessStatusCode();

        // Stream the content and write it to a file
        await using var inputStream = await response.Content.ReadAsStreamAsync();
        // File.Create replaces any existing file at destinationPath.
        await using var outputStream = File.Create(destinationPath);
        await inputStream.CopyToAsync(outputStream);
    }

    /// <summary>
    /// Shows the full changelog, then scrolls it to its end.
    /// </summary>
    private void ShowUpdateHistoryBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        if (vm == null) return;
        vm.ShowFullChangelog = true;
        ScrollChangeLogToBottom();
    }

    private void ScrollChangeLogToBottom()
    {
        // Posted at Background priority, so the scroll runs only after queued work of higher
        // priority has been processed.
        Dispatcher.UIThread.Post(() =>
        {
            if (ChangeLogTextBox == null) return;

            var text = FullChangelog.Text ?? string.Empty;

            // Move the caret to the end
            FullChangelog.CaretIndex = text.Length;

            // Scroll to the last line
            var lineCount = FullChangelog.GetLineCount();
            var lastLineIndex = Math.Max(0, lineCount - 1);
            FullChangelog.ScrollToLine(lastLineIndex);
        }, DispatcherPriority.Background);
    }

    private void CloseChangelogBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        if (vm == null) return;
        vm.ShowFullChangelog = false;
    }

    #endregion

    #region Profile Selector

    /// <summary>
    /// For each pod, this hides the settings flyout, selects tab selectedIndex in PodStats and
    /// flips the info pane. A child that fails any check ends the whole loop with return, so pods
    /// after it are left unchanged.
    /// </summary>
    public void ShowAllPodData(int selectedIndex)
    {
        foreach (var control in PodContentGrid.Children)
        {
            var container = control as Grid;
            if (container == null) return;

            var podContainer = container.Children[1] as ContentControl;
            if (podContainer == null) return;
            var podControl = podContainer.Content as Pods;
            if (podControl == null) return;

            var podFlyout = podControl.PodSettingsBtn.Flyout as Flyout;
            if (podFlyout == null) return;
            podFlyout.Hide();
            podControl.PodStats.SelectedIndex = selectedIndex;
            // The pane is toggled, not set. Each pod flips on its own, so a pane that was already
            // open closes while a closed one opens.
            podControl.InfoSplitView.IsPaneOpen = !podControl.InfoSplitView.IsPaneOpen;
        }
    }

    #endregion

    #region Theme Selector

    /// <summary>
    /// Brings the flyout's toggles into line with the view model each time the flyout opens, and
    /// reapplies accent mirroring to both theme lists. With no view model, both toggles get null
    /// and accents are shown unmirrored.
    /// </summary>
    private void ThemeSelectFlyoutBase_OnOpened(object? sender, EventArgs e)
    {
        // Ensure the toggle displays the current state.
        ThemeMirrorToggleSwitch.IsChecked = vm?.PreferMirroredThemes;
        ThemeMirrorColorsToggleSwitch.IsChecked = vm?.PreferMirroredAccents;
        // A null preference counts as not mirrored.
        bool isMirrored = vm?.PreferMirroredAccents ?? false;
        MainThemesItemsControl.Classes.Set("MirroredAccents", isMirrored);
        CustomThemesItemsControl.Classes.Set("MirroredAccents", isMirrored);
        SetAccentMirroring(isMirrored);
        UpdateActiveThemeButton();
    }

    /// <summary>
    /// Flyout toggle: stores the choice on the view model first, then applies it to the window.
    /// </summary>
    private void ThemeMirrorToggled_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle) return;
        if (vm != null) vm.PreferMirroredThemes = toggle.IsChecked;

        ThemeMirrorToggled(toggle.IsChecked);
    }

    /// <summary>
    /// Only true adds the Mirrored class; false and null (indeterminate) both remove it. The raw
    /// value, null included, is still passed on to UpdateThemePreviews.
    /// </summary>
    private void ThemeMirrorToggled(bool? mirrored)
    {
        if (mirrored == true)
        {
            GradientBorder.Classes.Add("Mirrored");
        }
        else
        {
            GradientBorder.Classes.Remove("Mirrored");
        }

        UpdateThemePreviews(mirrored);
    }

    /// <summary>
    /// Stores the accent preference, then applies the MirroredAccents class to both theme lists and
    /// calls SetAccentMirroring with the same value, so the lists and the accents stay in step.
    /// </summary>
    private void ThemeMirrorAccentsToggled(bool isMirrored)
    {
        if (vm != null) vm.PreferMirroredAccents = isMirrored;

        MainThemesItemsControl.Classes.Set("MirroredAccents", isMirrored);
        CustomThemesItemsControl.Classes.Set("MirroredAccents", isMirrored);
        SetAccentMirroring(isMirrored);
    }

    /// <summary>
    /// Settings-page toggle: it applies the look but does not write vm.PreferMirroredThemes, unlike
    /// ThemeMirrorToggled_OnClick.
    /// </summary>
    private void SettingsPreferMirroredThemes_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle) return;
        ThemeMirrorToggled(toggle.IsChecked);
    }

    private void SettingsPreferMirroredAccents_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle) return;
        // An indeterminate toggle is treated as off.
        ThemeMirrorAccentsToggled(toggle.IsChecked ?? false);
    }

    #endregion

    #region General Settings

    /// <summary>
    /// Reapplies the selected profile's look and window settings in this order: theme, accent and
    /// theme mirroring, always-on-top, window size and position, other-pod visibility, volume, then
    /// the active theme button.
    /// </summary>
    private void ApplyCurrentProfileVisualSettings()
    {
        if (vm == null) return;

        // With PersistentTheme set, every profile shows DefaultTheme. Otherwise each profile uses
        // its own Settings.Theme.
        var theme = vm.PersistentTheme ? vm.DefaultTheme : vm.Settings.Theme;
        Application.Current!.RequestedThemeVariant = ThemeCatalog.GetVariant(theme);
        vm.CurrentTheme = theme;
        SetAccentMirroring(vm.PreferMirroredAccents ?? false);
        ThemeMirrorToggled(vm.PreferMirroredThemes);
        Topmost = vm.AlwaysOnTop;

        if (Settings != null)
        {
            if (Settings.RememberWindowPosition)
            {
                // As at startup (App): a profile that has not yet saved a size or position (0)
                // keeps the window's current one.
                if (Settings is { WindowWidth: > 0, WindowHeight: > 0 })
                {
                    Height = Settings.WindowHeight;
                    Width = Settings.WindowWidth;
                }
                // Both coordinates must be positive, so a saved position with a zero or negative
                // coordinate is not applied.
                if (Settings is { WindowX: > 0, WindowY: > 0 })
                    Position = new PixelPoint(Settings.WindowX, Settings.WindowY);
            }
            else
            {
                SetWindowDefaultSizeAndPosition();
            }

            // HideOtherPod picks how pod 'O' is shown. At 0 it is shown if hidden. At 1 it is
            // shown only when it has shower history, and hidden when visible without any. At 2 it
            // is hidden if visible. For example, mode 1 with the pod visible and an empty history
            // hides it. When the pod is already in the wanted state, no case matches and nothing
            // changes.
            switch (Settings.HideOtherPod)
            {
                case 0 when !IsOtherPodVisible():
                // Two case labels share one section here. Either guard being true runs
                // SetPodVisibility('O', true).
                case 1
                    when !IsOtherPodVisible() &&
                         DoesPodHaveHistory('O'):
                    SetPodVisibility('O', true);
                    break;
                case 1 when IsOtherPodVisible() && !DoesPodHaveHistory('O'):
                case 2 when IsOtherPodVisible():
                    SetPodVisibility('O', false);
                    break;
            }
        }

        VolumeSlider.Value = vm.Volume;

        UpdateActiveThemeButton();
    }

    /// <summary>
    /// Resets the window to 1200x800 on the screen that holds it, or on the primary screen.
    /// </summary>
    private void SetWindowDefaultSizeAndPosition()
    {
        var currentScreen = this.Screens.ScreenFromWindow(this) ?? this.Screens.Primary;
        // When no screen is found, the method returns before setting the size, so nothing changes.
        if (currentScreen == null) return;

        Height = 800;
        Width = 1200;
        // Dividing by 4 rather than 2 puts the window nearer the top-left of its screen than the
        // centre. On a 1920x1080 working area at scale 1, x is (1920-1200)/4 = 180 and y is
        // (1080-800)/4 = 70 from the area's corner.
        var x = (int)(currentScreen.WorkingArea.Width - Width * currentScreen.Scaling) / 4;
        // Width and Height are in device-independent units, so they are multiplied by Scaling to
        // match the pixel working area. At scale 1.5 on a 1920-pixel-wide area, x is (1920-1800)/4
        // = 30. A screen smaller than the scaled window gives a negative offset.
        var y = (int)(currentScreen.WorkingArea.Height - Height * currentScreen.Scaling) / 4;
        Position = new PixelPoint(currentScreen.WorkingArea.X + x, currentScreen.WorkingArea.Y + y);
    }

    /// <summary>
    /// Walks the pod grid, skipping children that don't fit the expected shape. Returns false when
    /// no pod has the given letter.
    /// </summary>
    private bool DoesPodHaveHistory(char podLetter)
    {
        foreach (var control in PodContentGrid.Children)
        {
            if (control is not Grid container) continue;
            if (container.Children[1] is not ContentControl podContainer) continue;
            if (podContainer.Content is not Pods podControl) continue;
            if (podControl.DataContext is not PodsViewModel podVm) continue;
            if (podVm.PodLetter != podLetter) continue;
            // Only the first pod with a matching letter is checked; an empty history counts as
            // none, as at start (LoadPodContent).
            return !string.IsNullOrEmpty(podVm.ShowerOrderHistory);
        }

        return false;
    }

    /// <summary>
    /// Hides the settings flyout before opening the settings view. Tab index 2 is whichever tab
    /// sits third in SettingsTabControl.
    /// </summary>
    private void OpenProfileSettings_OnClick(object? sender, RoutedEventArgs e)
    {
        if (SettingsBtn.Flyout is Flyout flyout) flyout.Hide();
        OpenSettings();
        SettingsTabControl.SelectedIndex = 2;
    }

    /// <summary>
    /// Same as the profile shortcut, but it selects tab index 3.
    /// </summary>
    private void OpenScheduleSettings_OnClick(object? sender, RoutedEventArgs e)
    {
        if (SettingsBtn.Flyout is Flyout flyout) flyout.Hide();
        OpenSettings();
        SettingsTabControl.SelectedIndex = 3;
    }

    #endregion

    #region Profile Manager

    /// <summary>
    /// Create stays enabled unless the Default profile is selected and the box is empty. Rename is
    /// enabled only when another profile is selected and the box is not empty. For example, with
    /// Default selected and the text "abc", Create is enabled and Rename is not. A null Text is not
    /// equal to "", so it counts as non-empty in both tests.
    /// </summary>
    private void ProfileNameTextBox_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox) return;
        if (vm?.SelectedProfile == null) return;

        if (vm?.SelectedProfile.Name == "Default" && textBox.Text != "" || vm?.SelectedProfile.Name != "Default")
            CreateProfileBtn.IsEnabled = true;
        else
            CreateProfileBtn.IsEnabled = false;

        if (vm?.SelectedProfile.Name != "Default" && textBox.Text != "")
            RenameProfileBtn.IsEnabled = true;
        else
            RenameProfileBtn.IsEnabled = false;
    }

    private void SelectedProfileComboBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Each profile switch starts with an empty name box.
        ProfileNameTextBox.Text = "";
    }

    private void SetAsPersistentThemeCheckbox_OnClick(object? sender, RoutedEventArgs e)
    {
        // Reapplies the current theme, passing the radio button's state as the persistence flag.
        // Null counts as not persistent.
        SetTheme(vm?.CurrentTheme, SetThemeAsPersistentRadioButton.IsChecked ?? false);
    }

    private void RememberLastThemeRadioButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (vm == null) return;
        vm.PersistentTheme = false;
    }

    #endregion

    #region Profile Quick Manager

    /// <summary>
    /// Shows a modal Yes/No dialog owned by this window and returns the bool the dialog closes
    /// with.
    /// </summary>
    private async Task<bool> ConfirmAsync(string message, string title = "Confirm")
    {
        var dialog = new ConfirmDialog(message, title, "Yes", "No");
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// CommandParameter "create" turns on create mode. "rename" turns it off and prefills the
    /// current profile name. Any other value turns create mode off without prefilling. A null
    /// parameter throws at ToString.
    /// </summary>
    private void EnableQuickManageProfileBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        var btnValue = button.CommandParameter!.ToString();
        if (vm != null) vm.IsQuickProfileCreateMode = btnValue == "create";
        if (btnValue == "rename")
            QuickProfileName.Text = vm?.SelectedProfile?.Name;
        if (vm != null) vm.IsQuickProfileEnabled = true;
        // Queued at Input priority, so selecting and focusing happen after this handler returns
        // and the panel has been enabled above.
        Dispatcher.UIThread.Post(() =>
        {
            QuickProfileName.SelectionStart = 0;
            // Selects the whole text, so typing replaces a prefilled name.
            QuickProfileName.SelectionEnd = QuickProfileName.Text?.Length ?? 0;
            QuickProfileName.Focus();
        }, DispatcherPriority.Input);
    }

    private void QuickCreateProfileBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        // Trimmed as on the Enter key path, so a name made only of spaces is refused.
        var profileName = QuickProfileName.Text?.Trim();
        if (string.IsNullOrEmpty(profileName)) return;
        // The panel is closed before the profile is created or renamed.
        if (vm != null) vm.IsQuickProfileEnabled = false;
        if (vm?.IsQuickProfileCreateMode == true)
            QuickProfileCreate(profileName);
        else
            QuickProfileRename(profileName);
    }

    private void QuickProfileName_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox) return;
        if (textBox.Text == null) return;
        // Keys other than Enter are ignored, so typing does not trigger an action.
        if (e.Key != Key.Enter) return;
        var profileName = textBox.Text.Trim();
        if (profileName == string.Empty) return;
        if (vm != null) vm.IsQuickProfileEnabled = false;
        if (vm?.IsQuickProfileCreateMode == true)
            QuickProfileCreate(profileName);
        else
            QuickProfileRename(profileName);
    }

    /// <summary>
    /// The null check only matters for other callers; both quick paths pass a trimmed, non-empty
    /// name.
    /// </summary>
    private void QuickProfileCreate(string? profileName)
    {
        if (profileName == null) return;
        CreateProfile(profileName);
    }

    private void QuickProfileRename(string? profileName)
    {
        if (profileName == null) return;
        RenameProfile(profileName);
    }

    private void QuickProfileClearBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        QuickProfileName.Clear();
    }

    /// <summary>
    /// Closing the profile menu also closes the quick panel, so it starts closed the next time the
    /// menu opens.
    /// </summary>
    private void ProfileMenuFlyout_OnClosed(object? sender, EventArgs e)
    {
        if (vm == null) return;
        vm.IsQuickProfileEnabled = false;
    }

    #endregion

    #region Session Data Control

    /// <summary>
    /// Returns at once; the write happens later on a background delay. Saving is skipped only when
    /// AppSettings.SaveSessionData is false, so a null AppSettings still saves. Calls that come
    /// within the delay of each other cancel one another, so a burst of calls ends in a single save
    /// after the last one.
    /// </summary>
    public Task SaveSessionData()
    {
        if (AppSettings?.SaveSessionData == false) return Task.CompletedTask;

        CancellationTokenSource debounceCts;

        using (_saveSessionDataDebounceLock.EnterScope())
        {
            // The old source is cancelled before it is disposed, so its waiting Task.Delay ends
            // with a cancellation and its save never runs.
            _saveSessionDataDebounceCts?.Cancel();
            _saveSessionDataDebounceCts?.Dispose();
            _saveSessionDataDebounceCts = new CancellationTokenSource();
            // The new source is copied into a local inside the lock, so this request keeps its own
            // token even if another call replaces the field right after.
            debounceCts = _saveSessionDataDebounceCts;
        }

        // Fire-and-forget is intentional: callers should not be blocked by the debounce window.
        _ = SaveSessionDataAfterQuietPeriodAsync(debounceCts.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A cancelled delay throws OperationCanceledException, and that request ends quietly. Any
    /// other failure is written to the console instead of escaping the discarded task.
    /// </summary>
    private async Task SaveSessionDataAfterQuietPeriodAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(SaveSessionDataDebounceDelay, token);
            await SaveSessionDataNowAsync();
        }
        catch (OperationCanceledException)
        {
            // A newer request replaced this one.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{DateTime.Now} Error saving session data: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds a fresh snapshot on every save. Nothing is written unless the view model reports at
    /// least one configured pod; a null view model also skips the save.
    /// </summary>
    private async Task SaveSessionDataNowAsync()
    {
        try
        {
            if (vm?.IsAnyPodConfigured != true) return;

            SessionData = new SessionData();

            foreach (var control in PodContentGrid.Children)
            {
                if (control is not Grid container) continue;
                if (container.Children[1] is not ContentControl podContainer) continue;
                if (podContainer.Content is not Pods podControl) continue;
                // Pods whose view model is null are left out of the snapshot.
                if (podControl.vm is not { } podVm) continue;

                // Each pod gives one record. IsTimerRunning is true whenever a ShowerTimer object
                // exists. TimerEndsAt is the start time plus the current room's shower seconds: a
                // start at 10:00:00 with 300 seconds gives 10:05:00. With no timer it holds the
                // current time. Every per-room array has five entries, in room order 1 to 5.
                SessionData.Pods.Add(new PodSessionData
                {
                    PodName = podVm.PodName,
                    IsConfigured = podControl.IsPodConfigured,
                    ActiveRoomIndex = podControl._currentRoom,
                    ActiveRoomPos = podControl._currentRoomPos,
                    IsVisible = container.IsVisible,
                    ShowerOrder = podControl._showerOrder?.ToList(),
                    IsTimerRunning = !(podControl.ShowerTimer == null),
                    TimerEndsAt = podControl.ShowerTimer != null
                        ? podControl.ShowerTimerStartTime +
                          TimeSpan.FromSeconds(podControl._currentRoomShowerTime)
                        : DateTime.Now,
                    StatusText = podVm.StatusText,
                    ShowerIsDone = podControl._showerDone,
                    FirstWarningGiven = podControl._firstWarningGiven,
                    SecondWarningGiven = podControl._secondWarningGiven,
                    ThirdWarningGiven = podControl._thirdWarningGiven,
                    BlinkFirstWarning = podControl._blinkFirstWarning,
                    BlinkSecondWarning = podControl._blinkSecondWarning,
                    BlinkThirdWarning = podControl._blinkThirdWarning,
                    ShowerDurations =
                    [
                        podVm.ShowerTime1, podVm.ShowerTime2, podVm.ShowerTime3,
                        podVm.ShowerTime4, podVm.ShowerTime5
                    ],
                    StartTimes =
                    [
                        podVm.Room1StartTime, podVm.Room2StartTime, podVm.Room3StartTime,
                        podVm.Room4StartTime, podVm.Room5StartTime
                    ],
                    EndTimes =
                    [
                        podVm.Room1EndTime, podVm.Room2EndTime, podVm.Room3EndTime, podVm.Room4EndTime,
                        podVm.Room5EndTime
                    ],
                    TotalTimes =
                    [
                        podVm.Room1TotalTime, podVm.Room2TotalTime, podVm.Room3TotalTime,
                        podVm.Room4TotalTime,
                        podVm.Room5TotalTime
                    ],
                    RemainingTimes =
                    [
                        podVm.Room1RemainingTime, podVm.Room2RemainingTime, podVm.Room3RemainingTime,
                        podVm.Room4RemainingTime, podVm.Room5RemainingTime
                    ],
                    CurrentRoomStartTime = podVm.CurrentRoomStartTime,
                    CurrentRoomEndTime = podVm.CurrentRoomEndTime,
                    CurrentRoomRemainingTime = podVm.CurrentRoomRemainingTime,
                    CurrentRoomTotalTime = podVm.CurrentRoomTotalTime,
                    RoomNames =
                    [
                        podVm.RoomName1,
                        podVm.RoomName2, podVm.RoomName3, podVm.RoomName4, podVm.RoomName5
                    ],
                    TimerStartedAt = podControl.ShowerTimerStartTime
                });
            }

            // Set even if no pod made it into the snapshot.
            SessionData.HasActiveSession = true;

            try
            {
                // The inner catch covers the write itself, so the status text changes only on
                // success. The outer catch covers building the snapshot.
                await SessionDataService.SaveAsync(SessionData);
                UpdateStatusText("Session data saved.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{DateTime.Now} Error saving session data: {ex.Message}");
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"{DateTime.Now} Error saving session data: {e.Message}");
        }
    }

    /// <summary>
    /// Cancels any waiting save and clears the field, so the next SaveSessionData call simply
    /// starts a new one. This method saves whatever the SaveSessionData setting says;
    /// StopSessionIoWorkerAsync checks that setting first.
    /// </summary>
    private async Task FlushSessionDataSaveAsync()
    {
        using (_saveSessionDataDebounceLock.EnterScope())
        {
            _saveSessionDataDebounceCts?.Cancel();
            _saveSessionDataDebounceCts?.Dispose();
            _saveSessionDataDebounceCts = null;
        }

        await SaveSessionDataNowAsync();
    }

    /// <summary>
    /// Ends the debounced session saving when the window closes: a waiting save is cancelled and
    /// the session is written now, so it is not lost with the window.
    /// </summary>
    private async Task StopSessionIoWorkerAsync()
    {
        // Only an explicit false skips the flush; a null AppSettings still writes.
        if (AppSettings?.SaveSessionData == false) return;
        await FlushSessionDataSaveAsync();
    }

    /// <summary>
    /// ResetPods finishes before ApplySessionData starts, so the restored state is laid onto pods
    /// that have just been reset.
    /// </summary>
    private async void ApplySessionDataBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var confirmed = await ConfirmAsync("Would you like to restore previous session data?",
                "Confirm session data restore");

            if (!confirmed) return;
            await ResetPods();
            await ApplySessionData();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{DateTime.Now} Error applying session data: {ex.Message}");
        }
    }

    private async void ClearSessionDataBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var confirmed = await ConfirmAsync("Are you sure you want to clear saved session data?",
                "Confirm clearing session data");

            if (!confirmed) return;
            try
            {
                // The stored data is cleared first. If ClearAsync throws, SessionData, the
                // availability flag and the status text keep their old values.
                await SessionDataService.ClearAsync();
                SessionData = null;
                vm?.SessionDataAvailable = false;
                UpdateStatusText("");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{DateTime.Now} Error clearing session data: {ex.Message}");
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception);
        }
    }

    #endregion

    #region Window Controls

    /// <summary>
    /// Only checking the toggle resets the window. Unchecking does nothing, and an indeterminate
    /// (null) state also resets, because only false returns early.
    /// </summary>
    private void ToggleWindowDefaultSizePosition_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggleBtn) return;
        if (toggleBtn.IsChecked == false) return;
        SetWindowDefaultSizeAndPosition();
    }

    private void DevControl1(object? sender, RoutedEventArgs e)
    {
        Console.WriteLine("DevControl1 called");
        // Prints the session flags and, last, whether session data is available while no pod is
        // configured.
        Console.WriteLine($"{vm?.SessionDataAvailable} {vm?.IsAnyPodConfigured} {vm?.SessionDataButtonEnabled} " +
                          $"{vm?.SessionDataAvailable == true && vm is { IsAnyPodConfigured: false }}");
    }

    #endregion

    #region Bottom Left Row Buttons

    /// <summary>
    /// Sizes the flyout to the button before marking the button and its container Active.
    /// </summary>
    private void StartBtnFlyoutBase_OnOpening(object? sender, EventArgs e)
    {
        ResizeStartBtnFlyout();
        StartBtnCont.Width = StartBtn.Bounds.Width;
        StartBtn.Classes.Add("Active");
        StartBtnCont.Classes.Add("Active");
    }

    /// <summary>
    /// Closing takes two passes. The first close request is cancelled, the Active classes are
    /// removed, and after 500 ms Hide is called again. The flag then lets that second close through
    /// and resets itself, so every close comes 500 ms after Active is removed.
    /// </summary>
    private async void StartBtnFlyoutBase_OnClosing(object? sender, CancelEventArgs e)
    {
        try
        {
            if (_allowStartFlyoutClose)
            {
                _allowStartFlyoutClose = false;
                return;
            }

            if (sender is not FlyoutBase flyout) return;
            // Must be set before the first await, because the handler returns to the caller, which
            // reads Cancel, at that point.
            e.Cancel = true;
            _allowStartFlyoutClose = true;
            StartBtn.Classes.Remove("Active");
            StartBtnCont.Classes.Remove("Active");
            await Task.Delay(500);
            flyout.Hide();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    private void StartBtn_OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ResizeStartBtnFlyout();
    }

    private void ResizeStartBtnFlyout()
    {
        // Null when StartBtnCont has no FlyoutPresenter ancestor. In that case only the container
        // is invalidated below.
        var flyoutPresenter = StartBtnCont.GetVisualAncestors().OfType<FlyoutPresenter>().FirstOrDefault();

        // Get button elements
        var btnWidth = StartBtn.Bounds.Width;
        var btnPadding = StartBtn.Padding;
        var btnMargin = StartBtn.Margin;

        // Calculate total width
        var buttonPaddingWidth = btnPadding.Left + btnPadding.Right;
        var buttonMarginWidth = btnMargin.Left + btnMargin.Right;
        // For example, a button 120 wide with padding 10 and 10 and margin 4 and 4 gives 120 + 20
        // + 8 = 148.
        var totalWidth = btnWidth + buttonPaddingWidth + buttonMarginWidth;

        // Resize flyout presenter
        if (flyoutPresenter != null) flyoutPresenter.Width = totalWidth;
        if (flyoutPresenter != null) flyoutPresenter.MinWidth = totalWidth;

        // Resize flyout
        flyoutPresenter?.InvalidateMeasure();
        flyoutPresenter?.InvalidateArrange();

        // Resize flyout container
        StartBtnCont.InvalidateMeasure();
        StartBtnCont.InvalidateArrange();
    }

    private async void StartBtn_ResetPods_OnCLick(object? sender, RoutedEventArgs e)
    {
        await ResetPods();
    }

    /// <summary>
    /// Applies shower history to the first idle pod whose letter equals the first character of the
    /// menu item's CommandParameter. A pod with a running timer is skipped and the search goes on.
    /// The first matching idle pod ends the search, and nothing happens if its history is empty. An
    /// empty parameter makes [0] throw, and the catch below logs it.
    /// </summary>
    private void StartBtn_ApplyHistory_OnCLick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not MenuItem menuItem) return;
            var commandParameter = menuItem.CommandParameter!.ToString();
            foreach (var control in PodContentGrid.Children)
            {
                if (control is not Grid container) continue;
                if (container.Children[1] is not ContentControl podContainer) continue;
                if (podContainer.Content is not Pods podControl) continue;
                if (podControl.DataContext is not PodsViewModel podVm) continue;

                if (podControl.ShowerTimer != null) continue;
                if (podVm.PodLetter != commandParameter![0]) continue;
                if (string.IsNullOrEmpty(podVm.ShowerOrderHistory)) return;
                podControl.ApplyShowerHistory();
                return;
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception);
        }
    }

    #endregion
}
