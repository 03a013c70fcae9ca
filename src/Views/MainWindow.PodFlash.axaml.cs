/*
 * Handles the main window's settings menus for pod flashing, audio notifications and stats,
 * clearing pod history, the mute toggles, sound playback and hover highlighting of pod grids. Each
 * settings click handler stores the chosen value on the window view model vm and then pushes it to
 * every pod. It reaches the pods by walking PodContentGrid, where each child Grid holds a
 * ContentControl at index 1 whose Content is a Pods view with a PodsViewModel data context. Each
 * flyout Opening handler reads vm back and checks the menu item at the index its value maps to, so
 * the menu item order must match those switch tables. PlayOneAsync plays one file from the Sounds
 * folder, keeps the active output device in _currentOutputDevice under _soundLock while it plays,
 * and waits until playback stops or the token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using NAudio.Wave;
using ShowerManager3.ViewModels;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Clears history only for pods that have no running timer and that do have recorded history.
    /// Pods mid-shower keep theirs, and the flag then says so again.
    /// </summary>
    private void StartBtn_ClearHistory_OnCLick(object? sender, RoutedEventArgs? e)
    {
        // The flag is dropped first, and CheckForPodHistory runs only after every pod has been
        // visited, so it sees the state left after all the clears.
        if (vm != null)
        {
            vm.DoesAnyPodHaveHistory = false;
        }

        foreach (var item in PodContentGrid.Children)
        {
            if (item is Grid itemGrid)
            {
                // Indexing Children[1] relies on each pod cell Grid having at least two children,
                // with the pod view wrapped in the second one.
                if (itemGrid.Children[1] is ContentControl contentControl)
                {
                    if (contentControl.Content is Pods pods)
                    {
                        // A non-null ShowerTimer marks a pod that is mid-shower, and that pod is
                        // skipped.
                        if (pods.ShowerTimer == null)
                        {
                            if (pods.DataContext is PodsViewModel podsViewModel)
                            {
                                if (!string.IsNullOrEmpty(podsViewModel.ShowerOrderHistory))
                                {
                                    pods.ClearPodHistory();
                                }
                            }
                        }
                    }
                }
            }
        }

        CheckForPodHistory();
    }

    private void SettingsPodFlashIntervalFlyout_Opening(object? sender, EventArgs? e)
    {
        if (sender is not MenuFlyout menuFlyout)
        {
            return;
        }

        foreach (var item in menuFlyout.Items.OfType<MenuItem>())
        {
            item.IsChecked = false;
        }

        // TotalMilliseconds is cast to int?, so a null vm gives null, which falls to the default
        // index 3.
        int? interval = (int?)vm?.PodFlashInterval.TotalMilliseconds;

        // Indices follow the flyout order Slowest, Slow, Medium, Fast, Fastest; for example 500 ms
        // gives index 2. Any other interval checks index 3, the 250 ms item.
        int index = interval switch
        {
            100 => 4,
            250 => 3,
            500 => 2,
            750 => 1,
            1000 => 0,
            _ => 3
        };

        // The flyout must hold at least five items for these indices; an entry that isn't a
        // MenuItem leaves nothing checked.
        if (menuFlyout.Items[index] is MenuItem checkedItem)
        {
            checkedItem.IsChecked = true;
        }
    }

    private void SettingsPodFlashInterval_OnClick(object? sender, RoutedEventArgs? e)
    {
        if (sender is not MenuItem menuItem)
        {
            return;
        }

        // The Header text picks the interval, so it must match these exact strings; an
        // unrecognised header gets 250 ms.
        int interval = (menuItem.Header as string) switch
        {
            "Slowest" => 1000,
            "Slow" => 750,
            "Medium" => 500,
            "Fast" => 250,
            "Fastest" => 100,
            _ => 250
        };

        if (vm != null)
        {
            // Storing the value on vm lets the flyout Opening handler check the matching item next
            // time.
            vm.PodFlashInterval = TimeSpan.FromMilliseconds(interval);
        }

        UpdatePodFlashInterval(interval);
    }

    private void UpdatePodFlashInterval(int interval)
    {
        foreach (var item in PodContentGrid.Children)
        {
            if (item is Grid itemGrid)
            {
                if (itemGrid.Children[1] is ContentControl contentControl)
                {
                    if (contentControl.Content is Pods pods)
                    {
                        if (pods.DataContext is PodsViewModel podsViewModel)
                        {
                            // Each of the five menu intervals becomes the same number of
                            // milliseconds; any other value becomes 500 ms.
                            podsViewModel.FlashInterval = interval switch
                            {
                                100 => TimeSpan.FromMilliseconds(100),
                                250 => TimeSpan.FromMilliseconds(250),
                                500 => TimeSpan.FromMilliseconds(500),
                                750 => TimeSpan.FromMilliseconds(750),
                                1000 => TimeSpan.FromMilliseconds(1000),
                                _ => TimeSpan.FromMilliseconds(500)
                            };
                        }
                    }
                }
            }
        }
    }

    private void SettingsPodFlashCount_OnClick(object? sender, RoutedEventArgs? e)
    {
        if (sender is not MenuItem menuItem)
        {
            return;
        }

        // CommandParameter must be an integer string. A null parameter or non-numeric text throws
        // here, before vm or any pod has changed.
        int flashCount = int.Parse(menuItem.CommandParameter.ToString()!);

        if (vm != null)
        {
            vm.PodFlashCount = flashCount;
        }

        UpdatePodFlashCount(flashCount);
    }

    private void UpdatePodFlashCount(int count)
    {
        foreach (var item in PodContentGrid.Children)
        {
            if (item is Grid itemGrid)
            {
                if (itemGrid.Children[1] is ContentControl contentControl)
                {
                    if (contentControl.Content is Pods pods)
                    {
                        if (pods.DataContext is PodsViewModel podsViewModel)
                        {
                            // Every pod gets the new count, whether or not its timer is running.
                            podsViewModel.FlashCount = count;
                        }
                    }
                }
            }
        }
    }

    private void SettingsPodFlashCountFlyout_Opening(object? sender, EventArgs? e)
    {
        if (sender is not MenuFlyout menuFlyout)
        {
            return;
        }

        foreach (var item in menuFlyout.Items.OfType<MenuItem>())
        {
            item.IsChecked = false;
        }

        // A null vm gives null, which falls to the default first item.
        int? flashCount = vm?.PodFlashCount;

        // Counts 1 to 5 map to items 0 to 4; for example a count of 3 checks index 2, and any
        // other count checks the first item.
        int index = flashCount switch
        {
            1 => 0,
            2 => 1,
            3 => 2,
            4 => 3,
            5 => 4,
            _ => 0
        };

        if (menuFlyout.Items[index] is MenuItem checkedItem)
        {
            checkedItem.IsChecked = true;
        }
    }

    private void SettingsPodFlashOpacity_OnClick(object? sender, RoutedEventArgs? e)
    {
        if (sender is not MenuItem menuItem)
        {
            return;
        }

        // CommandParameter is written with a point, such as "0.3", in every culture.
        double flashOpacity = double.Parse(menuItem.CommandParameter.ToString()!, System.Globalization.CultureInfo.InvariantCulture);

        if (vm != null)
        {
            // vm keeps the setting so SettingsPodFlashOpacityFlyout_Opening can show it later.
            vm.PodFlashOpacity = flashOpacity;
        }

        UpdatePodFlashOpacity(flashOpacity);
    }

    private void UpdatePodFlashOpacity(double value)
    {
        foreach (var item in PodContentGrid.Children)
        {
            if (item is Grid itemGrid)
            {
                if (itemGrid.Children[1] is ContentControl contentControl)
                {
                    if (contentControl.Content is Pods pods)
                    {
                        if (pods.DataContext is PodsViewModel podsViewModel)
                        {
                            podsViewModel.FlashOpacity = value;
                        }
                    }
                }
            }
        }
    }

    private void SettingsPodFlashOpacityFlyout_Opening(object? sender, EventArgs? e)
    {
        if (sender is not MenuFlyout menuFlyout)
        {
            return;
        }

        foreach (var item in menuFlyout.Items.OfType<MenuItem>())
        {
            item.IsChecked = false;
        }

        // A null vm gives null, which falls to the default first item.
        double? value = vm?.PodFlashOpacity;

        // Matches use exact double equality. A value parsed from "0.3" equals the literal 0.3, so
        // it lands on index 2, while any value off the 0.1 grid checks the first item.
        int index = value switch
        {
            0.1 => 0,
            0.2 => 1,
            0.3 => 2,
            0.4 => 3,
            0.5 => 4,
            0.6 => 5,
            0.7 => 6,
            0.8 => 7,
            0.9 => 8,
            1.0 => 9,
            _ => 0
        };

        if (menuFlyout.Items[index] is MenuItem checkedItem)
        {
            checkedItem.IsChecked = true;
        }
    }

    private void MuteVolumeBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggleButton)
        {
            return;
        }

        // CommandParameter 0 is the app volume toggle and 1 is the system volume toggle; any other
        // value changes nothing.
        int param = int.Parse(toggleButton.CommandParameter.ToString()!);

        switch (param)
        {
            case 0:
                // IsChecked is bool?, so a null (indeterminate) state matches neither branch and
                // nothing changes.
                if (toggleButton.IsChecked == true)
                {
                    // The current level is saved before zeroing so that unchecking can restore it.
                    _oldAppVolume = VolumeSlider.Value;
                    VolumeSlider.Value = 0;

                    // With sync on, the system mute toggle's check state follows this one.
                    if (SyncVolumeCheckbox.IsChecked == true)
                    {
                        SysVolumeMuteToggle.IsChecked = true;
                    }
                }
                else if (toggleButton.IsChecked == false)
                {
                    VolumeSlider.Value = _oldAppVolume;

                    if (SyncVolumeCheckbox.IsChecked == true)
                    {
                        SysVolumeMuteToggle.IsChecked = false;
                    }
                }

                break;
            case 1:
                if (toggleButton.IsChecked == true)
                {
                    // This mirrors case 0 for the system slider, saving its level in _oldSysVolume
                    // and driving the app mute toggle when sync is on.
                    _oldSysVolume = SysVolumeSlider.Value;
                    SysVolumeSlider.Value = 0;

                    if (SyncVolumeCheckbox.IsChecked == true)
                    {
                        VolumeMuteToggle.IsChecked = true;
                    }
                }
                else if (toggleButton.IsChecked == false)
                {
                    SysVolumeSlider.Value = _oldSysVolume;

                    if (SyncVolumeCheckbox.IsChecked == true)
                    {
                        VolumeMuteToggle.IsChecked = false;
                    }
                }

                break;
        }
    }

    private async Task PlayOneAsync(string fileName, CancellationToken token)
    {
        try
        {
            // Sounds are looked up in Assets/Sounds under the app base directory. A missing file
            // returns quietly without playing, and the outer finally still runs.
            var fullPath = Path.Combine(Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds"), fileName);

            if (!File.Exists(fullPath))
            {
                return;
            }

            await using var audioFile = CreateAudioReader(fullPath);

            // With PadWithZeroes off, reads return short at end of file, so the output stops by
            // itself and raises PlaybackStopped. With padding on, it would keep playing silence.
            var volumeProvider = new WaveChannel32(audioFile)
            {
                PadWithZeroes = false
            };

            var outputDevice = new WasapiPlayerBuilder().Build();

            try
            {
                // notification.mp3 always plays at full volume. Other files scale vm.Volume from a
                // 0–100 percent: 75 gives 0.75, 140 is clamped to 1.0, and a null vm counts as
                // 100, giving 1.0.
                var volume = fileName.Equals("notification.mp3", StringComparison.OrdinalIgnoreCase)
                    ? 1.0f
                    : (float) Math.Clamp(((vm?.Volume ?? 100.0) / 100.0), 0.0, 1.0);
                volumeProvider.Volume = volume;

                // The device is published under the same lock that the outer finally uses to clear
                // it.
                using (_soundLock.EnterScope())
                {
                    _currentOutputDevice = outputDevice;
                }

                // RunContinuationsAsynchronously keeps the code after await tcs.Task from running
                // inline on the thread that raises PlaybackStopped.
                var       tcs  = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler<StoppedEventArgs> onStopped = (_, _) => tcs.TrySetResult();

                // The handler is attached before Init and Play, so even an immediate stop
                // completes tcs.
                outputDevice.PlaybackStopped += onStopped;
                try
                {
                    outputDevice.Init(volumeProvider); // uses our volume-adjusted provider
                    outputDevice.Play();

                    // Cancelling the token stops the device, which raises PlaybackStopped and
                    // completes tcs; any exception from Stop is swallowed. Disposing the
                    // registration after the await means a later cancel no longer touches this
                    // device.
                    await using (token.Register(() =>
                                 {
                                     try
                                     {
                                         outputDevice.Stop();
                                     }
                                     catch
                                     {
                                         // ignored
                                     }
                                 }))
                    {
                        await tcs.Task;
                    }
                }
                finally
                {
                    // The handler is detached before the device is disposed, so the disposal
                    // cannot call back into this method's tcs.
                    outputDevice.PlaybackStopped -= onStopped;
                }
            }
            finally
            {
                // The device is disposed before the provider it reads from. audioFile is disposed
                // last, when its await using scope ends after this finally.
                await outputDevice.DisposeAsync();
                await volumeProvider.DisposeAsync();
            }

        }
        catch (OperationCanceledException)
        {
            // Failures are only written to the console and not rethrown, so callers see the task
            // finish normally.
            Console.WriteLine("Sound worker loop canceled");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error in sound worker loop: " + ex.Message);
        }
        finally
        {
            // This clears the shared device field on every exit path, including a missing file or
            // a failed setup.
            using (_soundLock.EnterScope())
            {
                _currentOutputDevice = null;
            }
        }
    }

    private static WaveStream CreateAudioReader(string fullPath)
    {
        // Prefer MP3 only when extension is .mp3
        if (Path.GetExtension(fullPath).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            // MediaFoundationReader decodes through Windows Media Foundation; AudioFileReader
            // handles every other extension.
            return new MediaFoundationReader(fullPath);
        }

        return new AudioFileReader(fullPath);
    }

    private void SettingsPodFlashEnabled_OnClick(object? sender, RoutedEventArgs? e)
    {
        foreach (var item in PodContentGrid.Children)
        {
            if (item is Grid itemGrid)
            {
                if (itemGrid.Children[1] is ContentControl contentControl)
                {
                    if (contentControl.Content is Pods pods)
                    {
                        if (pods.DataContext is PodsViewModel podsViewModel)
                        {
                            // Each pod copies vm.PodFlashEnabled, and every pod gets false when
                            // there is no vm.
                            podsViewModel.FlashEnabled = vm?.PodFlashEnabled ?? false;
                        }
                    }
                }
            }
        }
    }

    private void SettingsPodNotifications_OnClick(object? sender, RoutedEventArgs? e)
    {
        foreach (var item in PodContentGrid.Children)
        {
            if (item is Grid itemGrid)
            {
                if (itemGrid.Children[1] is ContentControl contentControl)
                {
                    if (contentControl.Content is Pods pods)
                    {
                        if (pods.DataContext is PodsViewModel podsViewModel)
                        {
                            // Every pod copies the window-level audio and stats flags.
                            podsViewModel.AudioNotificationsEnabled = vm?.PodAudioNotificationsEnabled;
                            // Both values are nullable reads of vm, so with no vm every pod gets
                            // null for both.
                            podsViewModel.ShowPodStatsWhenFinished = vm?.ShowPodStatsWhenDone;
                        }
                    }
                }
            }
        }
    }

    private void InputElement_OnPointerEntered(object? sender, PointerEventArgs? e)
    {
        VisibilityHover(sender, true);
    } 
    private void InputElement_OnPointerExited(object? sender, PointerEventArgs? e)
    {
        VisibilityHover(sender, false);
    }

    private void VisibilityHover(object? sender, bool hasEntered)
    {
        if (sender is not ToggleButton)
        {
            return;
        }
        // The sender's position among the ToggleButtons in PodVisibilityGrid picks the pod grid to
        // style; for example the third button maps to Grid3.
        int buttonIndex = 0;
        List<ToggleButton> toggleButtons = PodVisibilityGrid.Children.OfType<ToggleButton>().ToList();

        for (int i = 0, count = toggleButtons.Count; i < count; i++)
        {
            if (toggleButtons[i] == sender)
            {
                buttonIndex = i;
                break;
            }
        }

        // The "VisibilityHover" class is added on pointer enter and removed on exit. Only indexes
        // 0 to 4 have a grid; higher ones change nothing.
        switch (buttonIndex)
        {
            case 0:
                if (hasEntered)
                {
                    Grid1.Classes.Add("VisibilityHover");
                }

                if (!hasEntered)
                {
                    Grid1.Classes.Remove("VisibilityHover");
                }

                break;
            case 1:
                if (hasEntered)
                {
                    Grid2.Classes.Add("VisibilityHover");
                }

                if (!hasEntered)
                {
                    Grid2.Classes.Remove("VisibilityHover");
                }

                break;
            case 2:
                if (hasEntered)
                {
                    Grid3.Classes.Add("VisibilityHover");
                }

                if (!hasEntered)
                {
                    Grid3.Classes.Remove("VisibilityHover");
                }

                break;
            case 3:
                if (hasEntered)
                {
                    Grid4.Classes.Add("VisibilityHover");
                }

                if (!hasEntered)
                {
                    Grid4.Classes.Remove("VisibilityHover");
                }

                break;
            case 4:
                if (hasEntered)
                {
                    Grid5.Classes.Add("VisibilityHover");
                }

                if (!hasEntered)
                {
                    Grid5.Classes.Remove("VisibilityHover");
                }

                break;
        }
    }
}
