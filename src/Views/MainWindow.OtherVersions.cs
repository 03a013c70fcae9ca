// Members of other versions of MainWindow, and repeats of members kept elsewhere, moved here out
// of the main partial files. This file is kept out of the build (see README): each member names
// types, controls or APIs that the main version does not have, or repeats the copy that is kept.
namespace ShowerManager3.Views;

public partial class MainWindow
{
    // MainWindow.Lifecycle.axaml.cs
    /// <summary>
    /// sets status text
    /// </summary>
    private async void UpdateStatusText(string status)
    {
        try
        {
            if (AppStatusText == null) return;
            AppStatusText.Text = status;
            await Task.Delay(5000);
            AppStatusText.Text = null;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }

    // MainWindow.PodVisibility.axaml.cs
    private async void StartBtn_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "Assets", "bell.mp3");
        if (File.Exists(file))
        {
            StartSoundWorker();
            
            await _soundQueue.Writer.WriteAsync(file);
        }
    }

    // MainWindow.PodVisibility.axaml.cs
    public async void TogglePodVisibilityBtn_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            var senderBtn = sender as ToggleButton;
            var senderBtnViewModel = senderBtn?.DataContext as PodsBtnViewModel;

            var senderBtnIsChecked = senderBtn?.IsChecked;
            
            if (senderBtnViewModel is null) return;
            var hasConfiguration = await HasConfiguration(senderBtnViewModel);
            // A pod with no configuration can never be shown. The toggle is forced back off before
            // the error appears.
            if (hasConfiguration == false)
            {
                senderBtn.IsChecked = false;
                ShowErrorToast($"Pod {senderBtnViewModel.PodsViewModel.PodLetter} is not configured.");
                return;
            }
            
            // This switches on IsChecked as read before the await. A null IsChecked (three-state)
            // matches no case and does nothing.
            switch(senderBtnIsChecked)
            {
                // Checking a pod while 'Other' is shown asks before going on, and then
                // HideOtherPods hides every pod except 'Other'. If the user says no, the toggle is
                // unchecked again.
                case true when IsOtherPodVisible():
                    if (await ConfirmAsync("Only the 'Other' pod can be selected alongside 4 other pods. Do you want to proceed?",
                            "Confirm Pod Visibility Change"))
                    {
                        isLayoutChanged = true;
                        await HideOtherPods(senderBtnViewModel.PodsViewModel.PodLetter);
                    }
                    else
                    {
                        senderBtn.IsChecked = false;
                    }
            
                    break;
                
                // Show 1 pod
                case true:
                    isLayoutChanged = true;
                    TogglePodVisibility(senderBtnViewModel.PodsViewModel.PodLetter);
                    break;
                
                // Hide 1 pod
                case false:
                    isLayoutChanged = true;
                    TogglePodVisibility(senderBtnViewModel.PodsViewModel.PodLetter);
                    break;
            }
        }
        catch(Exception exp)
        {
            Console.WriteLine($"Error toggling pod visibility: {exp.Message}.");
        }
    }

    // MainWindow.PodVisibility.axaml.cs
    /// <summary>
    /// Rebuilds the pod layout from scratch: three fixed 245-pixel rows and two equal star columns,
    /// then places every enabled pod by how many are visible. IsEnabled, not IsVisible, decides
    /// whether a pod counts as visible here, so callers must set IsEnabled before calling.
    /// </summary>
    private async Task ReloadPodGrid()
    {
        List<PodData> hiddenPods = new();
        List<PodData> visiblePods = new();
        
        try
        {
            PodContentGrid.Opacity = 0;
            await Task.Delay(500);
            
            // Reset Grid structure and organize pods
            PodContentGrid.RowDefinitions.Clear();
            PodContentGrid.ColumnDefinitions.Clear();
            
            // First Row
            PodContentGrid.RowDefinitions.Add(new RowDefinition {Height = new GridLength(245)});

            // Second Row (for wider panel)
            PodContentGrid.RowDefinitions.Add(new RowDefinition {Height = new GridLength(245)});
            
            PodContentGrid.RowDefinitions.Add(new RowDefinition {Height = new GridLength(245)});
            
            // First Column
            PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});

            // Second Column (for wider panel)
            PodContentGrid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});

            // A. Create an organized list of each pod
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
                                var podData = new PodData
                                {
                                    Letter = podsViewModel.PodLetter,
                                    Grid = grid,
                                    Content = podContent
                                };
                                if (grid.IsEnabled)
                                    visiblePods.Add(podData); // If grid is visible add it to the visible list
                                else
                                    hiddenPods.Add(podData); // Else, add it to the hidden list
                            }
                        }
                    }
                }
            }

            var visiblePodsOrganizedList = new List<PodData>();

            if (visiblePods.Count != 0)
            {
                // B. Create an organized list of visible pods
                var pod1 = visiblePods.FirstOrDefault(p => p.Letter == 'A');
                var pod2 = visiblePods.FirstOrDefault(p => p.Letter == 'B');
                var pod3 = visiblePods.FirstOrDefault(p => p.Letter == 'C');
                var pod4 = visiblePods.FirstOrDefault(p => p.Letter == 'D');
                var pod5 = visiblePods.FirstOrDefault(p => p.Letter == 'O');

                if (pod1 != null) visiblePodsOrganizedList.Add(pod1);
                if (pod2 != null) visiblePodsOrganizedList.Add(pod2);
                if (pod3 != null) visiblePodsOrganizedList.Add(pod3);
                if (pod4 != null) visiblePodsOrganizedList.Add(pod4);
                if (pod5 != null) visiblePodsOrganizedList.Add(pod5);

                // Ensure Pod5 is positioned at the end if it's visible
                if (pod5 != null && visiblePodsOrganizedList.Contains(pod5))
                {
                    visiblePodsOrganizedList.Remove(pod5);
                    visiblePodsOrganizedList.Add(pod5);
                }
            }

            // The switch runs on visiblePods.Count, while placement reads
            // visiblePodsOrganizedList, which only holds pods lettered A, B, C, D or O. The Count
            // guards in each case keep indexing in range when the two lists differ in size.
            switch (visiblePods.Count)
            {
                // a. Handle the display for 5 Visible pods
                case 5:
                    // Grid 1st submit
                    var pod1 = visiblePodsOrganizedList.FirstOrDefault(p => p.Letter == 'A');
                    if (pod1 != null)
                    {
                        Grid.SetColumn(pod1.Grid, 0);
                        Grid.SetRow(pod1.Grid, 0);
                    }
                
                    var pod2 = visiblePodsOrganizedList.FirstOrDefault(p => p.Letter == 'B');
                    if (pod2 != null)
                    {
                        Grid.SetColumn(pod2.Grid, 1);
                        Grid.SetRow(pod2.Grid, 0);
                    }
                    
                    var pod3 = visiblePodsOrganizedList.FirstOrDefault(p => p.Letter == 'C');
                    if (pod3 != null)
                    {
                        Grid.SetColumn(pod3.Grid, 0);
                        Grid.SetRow(pod3.Grid, 1);
                    }
                
                    var pod4 = visiblePodsOrganizedList.FirstOrDefault(p => p.Letter == 'D');
                    if (pod4 != null)
                    {
                        Grid.SetColumn(pod4.Grid, 1);
                        Grid.SetRow(pod4.Grid, 1);
                    }
                
                    var pod5 = visiblePodsOrganizedList.FirstOrDefault(p => p.Letter == 'O');
                    if (pod5 != null)
                    {
                        // With all five pods visible, 'Other' takes the whole third row by
                        // spanning both columns. No other case clears that span, so the pod that
                        // had it keeps it until ResetPodVisibility clears the grid values.
                        Grid.SetColumn(pod5.Grid, 0);
                        Grid.SetColumnSpan(pod5.Grid, 2);
                        Grid.SetRow(pod5.Grid, 2);
                    }
                    break;
                // b. Handle the display for 4 Visible pods
                case 4:
                    // With four pods they fill a 2 x 2 block in A, B, C, D, O order among those
                    // visible. For example, with B hidden the layout is A at (0,0), C at (0,1), D
                    // at (1,0) and 'Other' at (1,1).
                    if (visiblePodsOrganizedList.Count >= 1)
                    {
                        Grid.SetColumn(visiblePodsOrganizedList[0].Grid, 0);
                        Grid.SetRow(visiblePodsOrganizedList[0].Grid, 0);
                    }
                    if (visiblePodsOrganizedList.Count >= 2)
                    {
                        Grid.SetColumn(visiblePodsOrganizedList[1].Grid, 1);
                        Grid.SetRow(visiblePodsOrganizedList[1].Grid, 0);
                    }
                    if (visiblePodsOrganizedList.Count >= 3)
                    {
                        Grid.SetColumn(visiblePodsOrganizedList[2].Grid, 0);
                        Grid.SetRow(visiblePodsOrganizedList[2].Grid, 1);
                    }
                    if (visiblePodsOrganizedList.Count == 4)
                    {
                        Grid.SetColumn(visiblePodsOrganizedList[3].Grid, 1);
                        Grid.SetRow(visiblePodsOrganizedList[3].Grid, 1);
                    }
                    break;
                // c. Handle the display for 3 Visible pods
                case 3:
                    // With three pods the third goes alone into row 1, column 0, and the cell
                    // beside it stays empty.
                    if (visiblePodsOrganizedList.Count >= 1)
                    {
                        Grid.SetColumn(visiblePodsOrganizedList[0].Grid, 0);
                        Grid.SetRow(visiblePodsOrganizedList[0].Grid, 0);
                    }
                    if (visiblePodsOrganizedList.Count >= 2)
                    {
                        Grid.SetColumn(visiblePodsOrganizedList[1].Grid, 1);
                        Grid.SetRow(visiblePodsOrganizedList[1].Grid, 0);
                    }
                    if (visiblePodsOrganizedList.Count == 3)
                    {
                        Grid.SetColumn(visiblePodsOrganizedList[2].Grid, 0);
                        Grid.SetRow(visiblePodsOrganizedList[2].Grid, 1);
                    }
                    break;
                // d. Handle the display for 2 Visible pods
                case 2:
                    if (visiblePodsOrganizedList.Count == 1)
                    {
                        Grid.SetColumn(visiblePodsOrganizedList[0].Grid, 0);
                        Grid.SetRow(visiblePodsOrganizedList[0].Grid, 0);

                    }
                    if (visiblePodsOrganizedList.Count == 2)
                    {
                        Grid.SetColumn(visiblePodsOrganizedList[0].Grid, 0);
                        Grid.SetRow(visiblePodsOrganizedList[0].Grid, 0);
                        
                        Grid.SetColumn(visiblePodsOrganizedList[1].Grid, 1);
                        Grid.SetRow(visiblePodsOrganizedList[1].Grid, 0);
                    }
                    break;
                // e. Handle the display for 1 Visible pods
                case 1:
                    // With one pod it goes to the top-left cell. This case indexes the list
                    // without a guard, so it relies on that pod having one of the known letters.
                    Grid.SetColumn(visiblePodsOrganizedList[0].Grid, 0);
                    Grid.SetRow(visiblePodsOrganizedList[0].Grid, 0);
                    break;
            }

            // C. Show the visible pods
            foreach (var visiblePod in visiblePodsOrganizedList)
            {
                visiblePod.Grid.IsHitTestVisible = true;
                visiblePod.Grid.IsEnabled = true;
                visiblePod.Grid.IsVisible = true;
            }
            
            // D. Hide the hidden pods
            foreach (var hiddenPod in hiddenPods)
            {
                hiddenPod.Grid.IsHitTestVisible = false;
                hiddenPod.Grid.IsEnabled = false;
                hiddenPod.Grid.IsVisible = false;
            }
            
            PodContentGrid.Opacity = 1;
        }
        catch { }
    }

    // MainWindow.Settings.axaml.cs
    private readonly Channel<WarningToastRequest> _warningToastQueue = Channel.CreateUnbounded<WarningToastRequest>();

    // MainWindow.Settings.axaml.cs
    private readonly Lock _warningToastCooldownLock = new();

    // MainWindow.Settings.axaml.cs
    private readonly Dictionary<string, DateTime> _lastWarningToastTimes = new(StringComparer.OrdinalIgnoreCase);

    // MainWindow.Settings.axaml.cs
    private Task? _warningToastWorkerTask;

    // MainWindow.Settings.axaml.cs
    private bool _ignoreWindowResize;

    // MainWindow.Delays.axaml.cs
        async private void MainWindow_Loaded(object? sender, EventArgs e)
        {
            // Final setup for stuff in the constructor 
            vm.PropertyChanged += OnViewModelPropertyChanged;

            // Run SAFE async method for client startup
            await vm.SafeAsyncInit();
        }

    // MainWindow.Delays.axaml.cs
        async private void MainWindow_Activated(object? sender, RoutedEventArgs e)
        {
            try
            {
                var tcs = new TaskCompletionSource();

                // Subscribe to the PropertyChanged event.
                void PropertyChangedHandler(object? sender, PropertyChangedEventArgs args)
                {
                    if (args.PropertyName == nameof(MainWindowViewModel.PodsInitialized))
                    {
                        // TrySetResult rather than SetResult, since the property can be raised
                        // more than once before the loop swaps in a new source.
                        tcs.TrySetResult(); // Signal completion
                    }
                }

                // Subscribed before checking PodsInitialized so a change raised between the check
                // and the await is not missed.
                vm.PropertyChanged += PropertyChangedHandler;

                // Wait until the condition is met.
                while (!vm.PodsInitialized)
                {
                    // Each await consumes one PodsInitialized notification; a fresh source is made
                    // after it so a later change can wake the loop again, and the loop ends only
                    // once PodsInitialized reads true.
                    await tcs.Task;
                    tcs = new TaskCompletionSource();
                }

                // Unsubscribe from the event to clean up.
                vm.PropertyChanged -= PropertyChangedHandler;
            }
            catch (Exception exception)
            {
                Debug.WriteLine(exception);
            }
        }

    // MainWindow.SessionRestore.axaml.cs
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // The close is cancelled while the theme preference is reset, then allowed again before
        // the application exits.
        if (ExitApplicationAfterClosingMainWindowRadioButton.IsChecked == true)
        {
            e.Cancel = true;

            vm?.PersistentTheme = null;
            vm?.DefaultTheme = vm.Settings.DefaultTheme;

            e.Cancel = false;
            Application.Current!.Exit();
        }
    }

    // MainWindow.SessionRestore.axaml.cs
    /// <summary>
    /// Toasts are shown one at a time; only the first caller starts the processing loop and later
    /// calls just enqueue.
    /// </summary>
    private void ShowWarningToast(string message)
    {
        var toast = new WarningToastRequest(message);
        _warningToastQueue.Enqueue(toast);

        if (_warningToastProcessing)
            return;

        _warningToastProcessing = true;
        _ = ProcessWarningToastQueueAsync();
    }

    // MainWindow.SessionRestore.axaml.cs
    /// <summary>
    /// Each toast shows for 5 s, then slides out over 1 s before the next one starts.
    /// </summary>
    private async Task ProcessWarningToastQueueAsync()
    {
        while (_warningToastQueue.TryDequeue(out WarningToastRequest toast))
        {
            if (vm is not null)
                vm.WarningToastMessage = toast.Message;

            PlayMp3("notification.mp3");

            WarningToast.Margin = new Thickness(0, 0, 0, 35);
            await Task.Delay(5000);

            WarningToast.Margin = new Thickness(0, 0, 0, -100);

            await Task.Delay(1000);

            // The message is cleared only if it is still the one this toast set, so anything that
            // changed it in the meantime is not wiped.
            if (vm is not null && vm.WarningToastMessage == toast.Message)
                vm.WarningToastMessage = string.Empty;
        }

        _warningToastProcessing = false;
    }

    // MainWindow.SessionRestore.axaml.cs
    private static void Wasapi_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
    }

    // MainWindow.SessionRestore.axaml.cs
    /// <summary>
    /// Setting 0 means the system default device; any other value indexes the device list directly
    /// and must be in range. With only one device, index 0 is used as is.
    /// </summary>
    private async void PlayMp3(string audioclip)
    {
        int device = Settings.Default.AudioOutput;
        List<AudioDevice> devices = SoundManager.GetOutputDevices();
        string id = devices[0].Id;
        float volume = Settings.Default.Volume;

        // If the default device is selected, find it and use its Id
        if (device == 0 && devices.Count() > 1)
        {
            // Throws if no device is flagged as default, because audioOutput would be null.
            AudioDevice audioOutput = devices.Where(device => device.IsDefault == true).FirstOrDefault();

            id = audioOutput.Id;
        }
        // Otherwise use the device specified in settings
        else
        {
            id = devices[device].Id;
        }

        // Sound files are resolved under Assets beside the program, whatever the working directory.
        await PlayMp3ExclusiveAsync(id, Path.Combine(AppContext.BaseDirectory, "Assets", audioclip), volume);
    }

    // MainWindow.SessionRestore.axaml.cs
    private WasapiPlayer? _currentOutput;

    // MainWindow.SessionRestore.axaml.cs
    private string? _currentDeviceId;

    // MainWindow.SessionRestore.axaml.cs
    private float _currentVolume;

    // MainWindow.SessionRestore.axaml.cs
    /// <summary>
    /// All playback shares one cached player, and the task completes when PlaybackStopped fires,
    /// faults with the reported exception, or is cancelled through the token.
    /// </summary>
    public async Task PlayMp3ExclusiveAsync(string deviceId, string filePath, float volume, CancellationToken token = default)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("MP3 file not found.", filePath);

        EnsureDevice(deviceId, volume);
        var outputDevice = _currentOutput!;

        var mp3 = new Mp3FileReader(filePath);
        var sampleProvider = mp3.ToSampleProvider();

        var tcs = new TaskCompletionSource();

        EventHandler<StoppedEventArgs> onStopped = (sender, e) =>
        {
            if (e.Exception != null) tcs.TrySetException(e.Exception);
            else tcs.TrySetResult();
        };

        // The handler is attached before Play so a stop event raised straight away is not missed,
        // and it is detached in finally so handlers do not pile up on the reused player.
        outputDevice.PlaybackStopped += onStopped;

        using var reg = token.Register(() =>
        {
            // Stopping on cancel may itself fail; the cancellation is still reported either way.
            try { outputDevice.Stop(); } catch { /* ignore */ }
            tcs.TrySetCanceled(token);
        });

        outputDevice.Init(sampleProvider);
        outputDevice.Play();

        try
        {
            await tcs.Task;
        }
        finally
        {
            outputDevice.PlaybackStopped -= onStopped;
        }
    }

    // MainWindow.SessionRestore.axaml.cs
    /// <summary>
    /// Volume is applied only when the player is created, so a volume change forces the player to
    /// be rebuilt as well.
    /// </summary>
    void EnsureDevice(string deviceId, float volume)
    {
        // Re-create only if the device or volume changed
        if (_currentOutput == null || _currentDeviceId != deviceId || _currentVolume != volume)
        {
            try { _currentOutput?.Dispose(); } catch { /* ignore */ }
            _currentOutput = new WasapiPlayer(deviceId);
            _currentDeviceId = deviceId;
            _currentVolume = volume;
            _currentOutput.Volume = volume;
        }
    }

    // MainWindow.SessionRestore.axaml.cs
    /// <summary> Dispose the audio engine when the app shuts down (optional). </summary>
    public void ShutdownAudio()
    {
        try { _currentOutput?.Stop(); } catch { /* ignore */ }
        _currentOutput?.Dispose();
        _currentOutput = null;
    }

    // MainWindow.SessionRestore.axaml.cs
    private void OnSetThemeAsPersistent(object? sender, RoutedEventArgs e)
    {
        try
        {
            ThemeMenu.IsOpen = false;
            AppearanceTabCollapseProgressRing.IsIndeterminate = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
    // MainWindow.Settings.axaml.cs (body for a WarningToastBox control that exists in no version here)
    /// <summary>
    /// One toast takes about 5.5 seconds in all: 5 s visible, then 0.5 s hidden before its text is
    /// cleared, so the next toast never shows the old text.
    /// </summary>
    private async Task ShowWarningToastAsync(WarningToastRequest toast)
    {

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            WarningToastBox.PreviewToggleInfo = $"PREVIEW LOAD ORDER";
            WarningToastBox.SourceMessageInfo = toast.Text;

            WarningToastBox.IsVisible = true;
            WarningToastBox.IsEnabled = true;
            WarningToastBox.Focusable = true;
        });

        await Task.Delay(5000);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            WarningToastBox.IsVisible = false;
            WarningToastBox.IsEnabled = false;
            WarningToastBox.Focusable = false;
        });

        await Task.Delay(500);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            WarningToastBox.PreviewToggleInfo = string.Empty;
            WarningToastBox.SourceMessageInfo = string.Empty;
        });
    }
}
