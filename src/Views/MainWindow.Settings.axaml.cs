/*
 * Handles the settings side of the main window: pod cell visibility and layout, profile
 * management, theme selection, a queued warning toast, window decoration toggling and full
 * settings reset. Most pod loops walk PodContentGrid and treat a child as a pod only when it is a
 * Grid whose second child is a ContentControl holding a Pods view, usually with a PodsViewModel as
 * its DataContext. Profile and settings state live on the shared vm view model; handlers call its
 * async methods and then copy results back onto window controls. Toasts go through
 * ShowWarningToast, which applies a per-message cooldown, makes sure one background worker is
 * running and queues the message on a channel; the worker shows queued toasts one at a time,
 * marshalling every UI change to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ShowerManager3.Services;
using ShowerManager3.Themes;
// ReSharper disable UnusedParameter.Local
// ReSharper disable AsyncVoidEventHandlerMethod

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Spans and positions are cleared on every pod first so the later reload can lay out the
    /// remaining pods. A pod is hidden only if it is not configured and has no running timer.
    /// </summary>
    private async Task HideUnconfiguredPods()
    {
        foreach (var control in PodContentGrid.Children)
        {
            // Children that are not Grids, or whose second child does not host a Pods view, are
            // left untouched.
            if (control is not Grid podGrid)
                continue;

            if (podGrid.Children[1] is not ContentControl contentControl
             || contentControl.Content is not Pods pod)
                continue;

            // Clear row and column span
            podGrid.ClearValue(Grid.ColumnProperty);
            podGrid.ClearValue(Grid.RowProperty);
            podGrid.ClearValue(Grid.RowSpanProperty);

            // A null ShowerTimer counts as not running, so such a pod is hidden unless it is
            // configured.
            if (pod.IsPodConfigured
             || (pod.ShowerTimer?.IsEnabled ?? false))
                continue;

            // Apply visibility + input state directly to Grid control
            podGrid.IsHitTestVisible = false;
            // Hidden cells are also disabled; UpdatePodVisibilityControls later reads IsEnabled to
            // set each visibility toggle.
            podGrid.IsVisible = false;
            podGrid.IsEnabled = false;
        }

        // Runs only after every cell has been cleared and flagged, so the reload sees the final
        // visibility of all pods.
        await ReloadPodGrid();
    }
    
    /// <summary>
    /// Invalidates measure/arrange and UpdateLayout on the PodContentGrid, then yields to the dispatcher,
    /// resizes the pods and arranges the grid again.
    /// </summary>
    private async Task RefreshPodLayoutAsync()
    {
        // Both passes are invalidated first so the synchronous UpdateLayout really measures and
        // arranges again rather than reusing cached sizes.
        PodContentGrid.InvalidateMeasure();
        PodContentGrid.InvalidateArrange();
        PodContentGrid.UpdateLayout();

        // The empty callback queued at Render priority lets dispatcher work of higher priority run
        // first, so ResizePods reads sizes from the finished pass.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

        // ResizePods can change pod sizes, so the grid is arranged once more afterwards.
        ResizePods();
        PodContentGrid.InvalidateArrange();
        PodContentGrid.UpdateLayout();
    }

    /// <summary>
    /// Shows the history button on each pod whose view model has a non-empty ShowerOrderHistory and
    /// sets vm.DoesAnyPodHaveHistory; this method only ever sets that flag to true, so pods without
    /// history never clear it.
    /// </summary>
    private void CheckForPodHistory()
    {
        foreach (var control in PodContentGrid.Children)
        {
            if (control is not Grid podGrid)
                continue;
            if (podGrid.Children[1] is not ContentControl contentControl ||
                contentControl.Content is not Pods pods) 
                continue;
            if (pods.DataContext is not ShowerManager3.ViewModels.PodsViewModel podsViewModel)
                continue;
            
            if (string.IsNullOrEmpty(podsViewModel.ShowerOrderHistory))
                continue;
            
            // If we are still here, then we found a Pod that has history
            pods.ShowerOrderHistoryBtn.IsVisible = true;
            if (vm is not null)
            {
                vm.DoesAnyPodHaveHistory = true;
            }
        }
        
    }
    /// <summary>
    /// An async void handler: the catch keeps a failing ResetPods from escaping onto the UI
    /// synchronization context and only writes the error to the console.
    /// </summary>
    private async void ResetBtn_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await ResetPods();
        }
        catch (Exception err)
        {
            Console.WriteLine(err);
        }
    }

    private void BugReportLink_OnClick(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://github.com/example-dev/ShowerManager3/issues/new");
    }

    /// <summary>
    /// Returns true only for a 2xx response within 3 seconds; the token and the client timeout both
    /// cap the wait, and any exception, timeout or cancellation yields false.
    /// </summary>
    private static async Task<bool> HasInternetConnectionAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(3);

            using var response = await httpClient.GetAsync("https://google.com", cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing when no LICENSE file sits in the application base directory.
    /// </summary>
    private static void OpenLocalLicenseFile()
    {
        var licensePath = Path.Combine(AppContext.BaseDirectory, "LICENSE");
        if (!File.Exists(licensePath))
            return;

        OpenUrl(licensePath);
    }

    /// <summary>
    /// UseShellExecute hands the string to the operating system shell, so a URL opens in the
    /// default browser and a file path opens in its associated program.
    /// </summary>
    private static void OpenUrl(string url)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void GithubBtn_OnClick(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://github.com/example-dev/ShowerManager3");
    }

    private void CommentBtn_OnClick(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://github.com/example-dev/ShowerManager3/discussions");
    }
    
    

    /// <summary>
    /// The settings flyout is hidden first so it does not stay open over the settings box.
    /// </summary>
    private void SettingsBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        var settingsFlyout = SettingsBtn.Flyout as Flyout;
        settingsFlyout?.Hide();
        OpenSettings();
    }

    /// <summary>
    /// The settings box is shown through vm.SettingsBoxOpened; without a view model nothing
    /// happens.
    /// </summary>
    private void OpenSettings()
    {
        if (vm is not null) vm.SettingsBoxOpened = true;
    }

    private void SettingsCloseBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseSettings();
    }

    /// <summary>
    /// An empty box returns early; the text box is cleared before creation starts, and
    /// CreateProfile is async void, so this handler does not wait for it.
    /// </summary>
    private async void CreateProfileBtn_OnClick(object sender, RoutedEventArgs e)
    {
        if (ProfileNameTextBox.Text == "") return;
        var profileName = ProfileNameTextBox.Text;
        ProfileNameTextBox.Text = "";
        if (profileName is not null) CreateProfile(profileName);
    }

    /// <summary>
    /// After the view model creates the profile, a toast confirms it and the status text greets the
    /// new name; errors are only logged.
    /// </summary>
    private async void CreateProfile(string profileName)
    {
        try
        {
            if (vm is null)
                return;

            await vm.CreateProfileAsync(profileName);
            ShowWarningToast("Created profile: " + profileName);
            UpdateStatusText($"Good {GetTimeOfDay()}, {profileName ?? "Default"}.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Create Profile Error: " + ex);
        }
    }
    
    /// <summary>
    /// Same flow as CreateProfile but for the selected profile, without updating the status text.
    /// </summary>
    private async void RenameProfile(string profileName)
    {
        try
        {
            if (vm is null)
                return;

            await vm.RenameSelectedProfileAsync(profileName);
            ShowWarningToast("Renamed profile to: " + profileName);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Rename Profile Error: " + ex);
        }
    }



    /// <summary>
    /// The toast reads vm.CurrentProfileName after the duplication has finished, so it names
    /// whatever profile is current at that point.
    /// </summary>
    private async void DuplicateProfileBtn_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (vm is null)
                return;

            await vm.DuplicateCurrentProfileAsync();
            ShowWarningToast("Duplicated profile: " + vm.CurrentProfileName);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{DateTime.Now} Error duplicating profile: {ex.Message}");
        }
    }

    /// <summary>
    /// Needs a selected profile and a non-empty name; the text box is cleared only after the rename
    /// succeeds, so a failed rename keeps the typed name.
    /// </summary>
    private async void RenameProfileBtn_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (vm?.SelectedProfile is null)
                return;

            if (ProfileNameTextBox.Text == "") return;
            var newName = ProfileNameTextBox.Text;
                
            await vm.RenameSelectedProfileAsync(newName);


            ProfileNameTextBox.Text = "";
            ShowWarningToast("Renamed profile to: " + newName);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{DateTime.Now} Error renaming profile: {ex.Message}");
        }
    }

    /// <summary>
    /// The user confirms first; afterwards deletion is refused when only one profile exists or the
    /// selected one is named Default.
    /// </summary>
    private async void DeleteProfileBtn_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!await ConfirmAsync("Deleting user " + vm?.SelectedProfile?.Name + " is permanent and cannot be undone. Do you still want to continue?", "Reset Settings"))
                return;
            if (vm?.SelectedProfile is null)
                return;

            // Example: with profiles Default and Work and Work selected, Work is deleted; with
            // Default selected, or Default alone, only a toast appears.
            if (vm.Profiles.Count <= 1 || vm.SelectedProfile.Name == "Default")
            {
                ShowWarningToast("Cannot delete default profile.");
                return;
            }

            // The name is captured before deleting so the toast names the removed profile,
            // whatever SelectedProfile holds afterwards.
            var deletedName = vm.SelectedProfile.Name;

            await vm.DeleteSelectedProfileAsync();

            ShowWarningToast("Deleted profile: " + deletedName);
            UpdateStatusText($"Good " + GetTimeOfDay() + ".");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{DateTime.Now} Error deleting profile: {ex.Message}");
        }
    }

    /// <summary>
    /// After the confirmed reset, window state is copied back from the view model: topmost flag,
    /// volume slider, theme and the active theme button.
    /// </summary>
    private async void ResetProfileBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (!await ConfirmAsync("User settings for " + vm?.SelectedProfile?.Name + " will be reset to default values. Do you still want to continue?", "Reset Settings"))
                return;
            if (vm is null)
                return;

            await vm.ResetSelectedProfileAsync();
            
            Topmost = vm.AlwaysOnTop;
            VolumeSlider.Value = vm.Volume;
            // With PersistentTheme on, the profile's DefaultTheme wins over the theme stored in
            // Settings.
            App.Current.RequestedThemeVariant = ThemeCatalog.GetVariant(vm.PersistentTheme ? vm.DefaultTheme : vm.Settings.Theme);
            UpdateActiveThemeButton();
            ShowWarningToast("Reset profile: " + vm.CurrentProfileName);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    /// <summary>
    /// Mirrors OpenSettings: the box is hidden through the view model flag, and nothing happens
    /// without a view model.
    /// </summary>
    private void CloseSettings()
    {
        if (vm is not null) vm.SettingsBoxOpened = false;
    }

    /// <summary>
    /// Opens the online license when the connectivity check passes, otherwise the bundled file; if
    /// neither is available nothing opens.
    /// </summary>
    private async void LicenseAgreement_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (await HasInternetConnectionAsync())
                OpenUrl("https://github.com/example-dev/ShowerManager3?tab=MIT-1-ov-file#MIT-1-ov-file");
            else
                OpenLocalLicenseFile();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
    
    /// <summary>
    /// The counterpart of CheckForPodHistory: each pod with recorded history applies it and hides
    /// its history button; pods without history are skipped.
    /// </summary>
    private void ShowerHistoryBtn_OnClick(object sender, RoutedEventArgs e)
    {

        
        foreach (var control in PodContentGrid.Children)
        {
            if (control is not Grid podGrid)
                continue;
            
            if (podGrid.Children[1] is not ContentControl contentControl || contentControl.Content is not Pods pods)
                continue;
        
            if (pods.DataContext is not ShowerManager3.ViewModels.PodsViewModel podsViewModel)
                continue;
            
            if (string.IsNullOrEmpty(podsViewModel.ShowerOrderHistory))
                continue;
            
            // If are are here, them we found a pod and its history
            pods.ApplyShowerHistory();
            pods.ShowerOrderHistoryBtn.IsVisible = false;
        }
    }
    #region Theme Logic

    /// <summary>
    /// Volume is saved when the flyout closes; the task is discarded, not awaited, and with no view
    /// model nothing is saved.
    /// </summary>
    private void PopupFlyoutBase_OnClosing(object? sender, EventArgs eventArgs)
    {
        _ = (vm?.SaveVolumeAsync());
    }

    /// <summary>
    /// An indeterminate toggle counts as unchecked; the same MirroredAccents class is set on both
    /// theme lists and, through SetAccentMirroring, on the main content.
    /// </summary>
    private void ThemeMirrorAccentsToggled_OnClick(object? sender, RoutedEventArgs e)
    {
        var toggleButton = sender as ToggleButton;
        if (toggleButton == null) return;

        // Get IsChecked use nullable type to prevent casting error
        var isChecked = toggleButton.IsChecked ?? false;

        if (vm is not null)
            vm.PreferMirroredAccents = isChecked;

        MainThemesItemsControl.Classes.Set("MirroredAccents", isChecked);
        CustomThemesItemsControl.Classes.Set("MirroredAccents", isChecked);

        SetAccentMirroring(isChecked);
    }

    private void SetAccentMirroring(bool isMirrored)
    {
        MainContent.Classes.Set("MirroredAccents", isMirrored);
    }

    /// <summary>
    /// Only the first comma-separated, trimmed part of the command parameter names the theme, e.g.
    /// "Ocean, x" gives "Ocean"; whether the sender was a MenuItem is passed to SetTheme.
    /// </summary>
    private void ChangeTheme_OnClick(object sender, RoutedEventArgs e)
    {
        string? commandParameter = null;
        if (sender is Button btn)
            commandParameter = btn.CommandParameter?.ToString();
        else if (sender is MenuItem mi)
            commandParameter = mi.CommandParameter?.ToString();
        if (string.IsNullOrWhiteSpace(commandParameter)) return;
        var theme = commandParameter.Split(',', StringSplitOptions.TrimEntries).ElementAtOrDefault(0) ?? "Main";
        SetTheme(theme, sender is MenuItem);
    }

    /// <summary>
    /// Parses the theme the same way as ChangeTheme_OnClick but always passes true to SetTheme.
    /// </summary>
    private void ChangeDefaultTheme_OnClick(object sender, RoutedEventArgs e)
    {
        string? commandParameter = null;
        if (sender is Button btn)
            commandParameter = btn.CommandParameter?.ToString();
        else if (sender is MenuItem mi)
            commandParameter = mi.CommandParameter?.ToString();
        if (string.IsNullOrWhiteSpace(commandParameter)) return;
        var theme = commandParameter.Split(',', StringSplitOptions.TrimEntries).ElementAtOrDefault(0) ?? "Main";
        SetTheme(theme, true);
    }

    /// <summary>
    /// Marks as Active each theme button whose whole CommandParameter string equals the name of the
    /// current theme variant; others lose the class.
    /// </summary>
    private void UpdateActiveThemeButton()
    {
        var activeTheme = ThemeCatalog.GetName(App.Current?.RequestedThemeVariant);
        if (string.IsNullOrWhiteSpace(activeTheme))
            return;
        foreach (var button in ThemeFlyoutContent.GetVisualDescendants().OfType<Button>())
        {
            var theme = button.CommandParameter?.ToString();
            if (string.IsNullOrWhiteSpace(theme))
                continue;
            button.Classes.Set("Active", theme == activeTheme);
        }
    }
    /// <summary>
    /// A null or false argument removes the Mirrored class from every button in the theme flyout;
    /// true adds it.
    /// </summary>
    private void UpdateThemePreviews(bool? mirrored)
    {
        foreach (var button in ThemeFlyoutContent.GetVisualDescendants().OfType<Button>())
        {
            if (mirrored.HasValue && mirrored.Value)
            {
                button.Classes.Add("Mirrored");
            } 
            else
            {
                button.Classes.Remove("Mirrored");
            }
        }
    }
    #endregion

    /// <summary>
    /// Toggles are paired with pod cells by index, so both collections must be in the same order,
    /// and there must be at least as many toggles as grid children.
    /// </summary>
    public void UpdatePodVisibilityControls()
    {
        var togglePodVisibilityButtons = PodVisibilityGrid.Children.OfType<ToggleButton>().ToList();
        for (var i = 0; i < PodContentGrid.Children.Count; i++)
        {
            if (PodContentGrid.Children[i] is not Grid podGrid)
                continue;
            if (podGrid.Children[1] is not ContentControl contentControl ||
                contentControl.Content is not Pods pods || pods.DataContext is not ShowerManager3.ViewModels.PodsViewModel viewModel)
                continue;

            var toggle = togglePodVisibilityButtons[i];
            if (toggle is not null)
            {
                toggle.Tag = viewModel.PodLetter;
                // The toggle shows whether its cell is shown, however the cell was shown or hidden.
                toggle.IsChecked = podGrid.IsEnabled;
            }
        }
    }



    /// <summary>
    /// Blank messages and messages still in cooldown are dropped; the worker is started before
    /// writing so a queued toast is always picked up.
    /// </summary>
    public void ShowWarningToast(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        if (!CanShowWarningToast(message))
            return;

        StartWarningToastWorker();
        _warningToastQueue.Writer.TryWrite(new WarningToastRequest(message));
    }
    /// <summary>
    /// The key is the trimmed text, so " Saved" and "Saved" share one cooldown; a rejected call
    /// does not refresh the time, so the window counts from the last accepted toast.
    /// </summary>
    private bool CanShowWarningToast(string message)
    {
        var now = DateTime.UtcNow;
        var key = message.Trim();

        lock (_warningToastCooldownLock)
        {
            // Example: "Saved" accepted at t=0 is refused again until WarningToastCooldown has
            // passed since t=0.
            if (_lastWarningToastTimes.TryGetValue(key, out var lastShownAt) &&
                now - lastShownAt < WarningToastCooldown)
                return false;

            _lastWarningToastTimes[key] = now;
            return true;
        }
    }
    /// <summary>
    /// Keeps at most one worker per check: a new one starts only when none exists or the previous
    /// one has finished, for instance after an error ended its loop.
    /// </summary>
    private void StartWarningToastWorker()
    {
        if (_warningToastWorkerTask is { IsCompleted: false })
            return;

        _warningToastWorkerTask = Task.Run(ProcessWarningToastQueueAsync);
    }
    /// <summary>
    /// Drains every queued toast in order, showing each fully before the next, then waits for more;
    /// the loop ends when the channel reports no more data or on an error.
    /// </summary>
    private async Task ProcessWarningToastQueueAsync()
    {
        try
        {
            while (true)
            {
                while (_warningToastQueue.Reader.TryRead(out var toast))
                {
                    await WaitForWelcomeBoxToCloseAsync();
                    await ShowWarningToastAsync(toast);
                }

                // WaitToReadAsync returns false only once the writer side is completed and the
                // queue is empty.
                if (!await _warningToastQueue.Reader.WaitToReadAsync())
                    break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Error in warning toast worker loop: " + e.Message);
        }
    }

    /// <summary>
    /// Polls every 1.5 seconds, reading the flag on the UI thread, so toasts never appear over the
    /// welcome box.
    /// </summary>
    private async Task WaitForWelcomeBoxToCloseAsync()
    {
        while (await Dispatcher.UIThread.InvokeAsync(IsWelcomeBoxOpen))
            await Task.Delay(1500);

    }

    private bool IsWelcomeBoxOpen()
    {
        return vm?.WelcomeBoxOpened ?? false;
    }

    /// <summary>
    /// One toast takes about 6 seconds in all: 5 s shown, then 1 s sliding out before its text is
    /// cleared, so the next toast never shows the old text.
    /// </summary>
    private async Task ShowWarningToastAsync(WarningToastRequest toast)
    {
        // The worker runs on the thread pool, so every view model and control change goes through
        // the UI dispatcher.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (vm is not null)
                vm.WarningToastMessage = toast.Message;

            PlayMp3("notification.mp3");

            // A bottom margin of 35 puts the toast in view; the later margin of -100 moves it out
            // below the window.
            WarningToast.Margin = new Avalonia.Thickness(0, 0, 0, 35);
        });

        await Task.Delay(5000);

        await Dispatcher.UIThread.InvokeAsync(() => WarningToast.Margin = new Avalonia.Thickness(0, 0, 0, -100));

        await Task.Delay(1000);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The message is cleared only if it still holds this toast's text, so a newer message
            // set meanwhile is kept.
            if (vm is not null && vm.WarningToastMessage == toast.Message)
                vm.WarningToastMessage = string.Empty;
        });
    }

    /// <summary>
    /// The flag makes WindowBase_OnResized skip the one resize caused by switching decorations
    /// here.
    /// </summary>
    private void ResizeBtn_OnClick(object sender, RoutedEventArgs e)
    {
        _ignoreWindowResize = true;
        WindowDecorations = WindowDecorations == WindowDecorations.None
            ? WindowDecorations.BorderOnly
            : WindowDecorations.None;
    }

    /// <summary>
    /// A resize not caused by ResizeBtn removes the decorations and relays out the pod grid; the
    /// returned task is not awaited.
    /// </summary>
    private void WindowBase_OnResized(object? sender, WindowResizedEventArgs e)
    {
        if (_ignoreWindowResize)
        {
            _ignoreWindowResize = false;
            return;
        }
        WindowDecorations = WindowDecorations.None;
        ReloadPodGrid();
    }
    
    /// <summary>
    /// Only a release of a press that began with the left button plays the sample sound.
    /// </summary>
    private void VolumeSlider_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;

        PlayMp3("ding.mp3");
    }

    private void NumericUpDown_OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // A cleared box leaves the pods' default time as it was.
        if (e.NewValue is not { } newValue)
            return;
        foreach (var control in PodContentGrid.Children)
        {
            if (control is not Grid podGrid)
                continue;
            if (podGrid.Children[1] is not ContentControl contentControl || contentControl.Content is not Pods pods)
                continue;
            if (pods.DataContext is not ShowerManager3.ViewModels.PodsViewModel viewModel)
                continue;

            // The value is truncated to an int.
            viewModel.DefaultShowerTime = (int)newValue;
        }
    }

    /// <summary>
    /// The menu item must sit three logical parents below a SplitButton. Mode 0 shows the O pod, 2
    /// hides it, and 1 shows it only when it has history.
    /// </summary>
    private void ToggleHideOtherPod_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
            return;

        if (menuItem.Parent?.Parent?.Parent is not SplitButton button)
            return;

        if (!int.TryParse(menuItem.CommandParameter?.ToString(), out int mode))
            return;
        if (vm is not null)
            vm.HideOtherPod = mode;

        if (mode > 0)
            button.Classes.Add("Active");
        else
            button.Classes.Clear();

        switch (mode)
        {
            case 0:
                if (IsOtherPodVisible())
                    return;
                SetPodVisibility('O', true);
                break;
            // Example: the O pod hidden but with history is shown; visible without history is
            // hidden; any other state is left as is.
            case 1:
                if (!IsOtherPodVisible() && DoesPodHaveHistory('O'))
                    SetPodVisibility('O', true);
                else if (IsOtherPodVisible() && !DoesPodHaveHistory('O'))
                    SetPodVisibility('O', false);
                break;
            case 2:
                if (IsOtherPodVisible())
                    SetPodVisibility('O', false);
                break;
        }
    }

    /// <summary>
    /// Volume is committed when the box loses focus, truncated to an int; an empty box changes
    /// nothing.
    /// </summary>
    private void InputElement_OnLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not NumericUpDown { Value: { } value }) 
            return;
        if (vm is not null) 
            vm.Volume = (int)value;
    }

    /// <summary>
    /// After confirmation all settings are reset, the theme is forced to Main whatever
    /// PersistentTheme holds, and each pod takes the new defaults and loses its shower order
    /// history.
    /// </summary>
    private async void SettingsResetBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (!await ConfirmAsync("ALL settings will be reset to default values including ALL profile settings. Do you still want to continue?", "Reset Settings"))
                return;
            if (vm is null)
                return;

            await vm.ResetSettingsAsync();
            Topmost = vm.AlwaysOnTop;
            VolumeSlider.Value = vm.Volume;
            App.Current.RequestedThemeVariant = ThemeCatalog.Main;
            UpdateActiveThemeButton();

            foreach (var control in PodContentGrid.Children)
            {
                if (control is not Grid podGrid)
                    continue;
                if (podGrid.Children[1] is not ContentControl contentControl || contentControl.Content is not Pods pods)
                    continue;
                if (pods.DataContext is not ShowerManager3.ViewModels.PodsViewModel podsViewModel)
                    continue;

                podsViewModel.DefaultShowerTime = vm.DefaultShowerTime;
                podsViewModel.ShowRoomsInOrderOfShower = vm.ShowRoomsInOrderOfShower;
                podsViewModel.ShowerOrderHistory = null;
            }

            ShowWarningToast("All settings reset to default values");
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
}
