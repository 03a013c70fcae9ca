using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using Xunit;

namespace ShowerManager3.Tests;

/// <summary>
/// App volume, system volume, sync, mute and the sound queue, through the volume flyout and the
/// window's sound worker. The stand-in output device keeps one level for the whole test process,
/// so each test sets it first.
/// </summary>
public class VolumeAndSoundTests
{
    [AvaloniaFact]
    public void AppVolume_SliderAndNumberFieldSetEverySound_ReleasePlaysDing_SavedOnFlyoutClose()
    {
        var window = StartWithVolumeFlyout(out var flyout);
        var vm = (MainWindowViewModel)window.DataContext!;
        Assert.Equal("50%", vm.VolumeText);

        Drag(window, window.VolumeSlider, 30);
        var ding = WaitForSound(window);
        Assert.NotEqual(50, vm.Volume);
        Assert.Equal(vm.Volume, window.VolumeSlider.Value);
        Assert.Equal($"{vm.Volume}%", vm.VolumeText);
        Assert.Equal((float)(vm.Volume / 100), ChannelVolume(ding));

        // The number field changes the sound already playing.
        var numberText = window.VolumeNumericUpDown.GetVisualDescendants().OfType<TextBox>().First();
        numberText.Focus();
        numberText.Text = "30";
        window.SyncVolumeCheckbox.Focus();
        Assert.Equal(30, vm.Volume);
        Assert.Equal(30, window.VolumeSlider.Value);
        Assert.Equal(0.3f, ding.Volume);

        flyout.Hide();
        var settingsFile = Path.Combine(AppHarness.ConfigFolder, "settings.json");
        AppHarness.WaitUntil(() => File.Exists(settingsFile) && File.ReadAllText(settingsFile).Contains("\"Volume\": 30,"));
        var restarted = AppHarness.Restart();
        var restartedVm = (MainWindowViewModel)restarted.DataContext!;
        Assert.Equal(30, restartedVm.Volume);
        Assert.Equal("30%", restartedVm.VolumeText);
    }

    [AvaloniaFact]
    public void SystemVolume_SliderSetsDevice_DeviceChangesMoveSlider_MuteShowsMuted()
    {
        var window = StartWithVolumeFlyout(out _);
        var vm = (MainWindowViewModel)window.DataContext!;

        Drag(window, window.SysVolumeSlider, 30);
        Assert.NotEqual(50, vm.SysVolume);
        Assert.Equal(vm.SysVolume, MainWindowViewModel.SystemVolumeService.GetVolume(), 0.01);
        Assert.Equal($"{vm.SysVolume}%", vm.SysVolumeText);

        SetDevice(device => device.MasterVolumeLevelScalar = 0.2f);
        Assert.Equal(20, window.SysVolumeSlider.Value);
        Assert.Equal("20%", vm.SysVolumeText);

        // The device reports on its own thread; the text changes on the UI thread.
        var onUiThread = new List<bool>();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.SysVolumeText)) onUiThread.Add(Dispatcher.UIThread.CheckAccess());
        };
        SetDevice(device => device.Mute = true);
        Assert.Equal("Muted", vm.SysVolumeText);
        SetDevice(device => device.Mute = false);
        Assert.Equal("20%", vm.SysVolumeText);
        Assert.DoesNotContain(false, onUiThread);
    }

    [AvaloniaFact]
    public void Sync_AppSliderAndDeviceMoveEachOther_SystemSliderByHandTurnsSyncOff()
    {
        var window = StartWithVolumeFlyout(out _);
        var vm = (MainWindowViewModel)window.DataContext!;
        SetDevice(device => device.MasterVolumeLevelScalar = 0.8f);

        Click(window, window.SyncVolumeCheckbox);
        Assert.True(vm.SyncVolume);
        Assert.Equal(50, window.SysVolumeSlider.Value);
        Assert.Equal(50, MainWindowViewModel.SystemVolumeService.GetVolume(), 0.01);

        Drag(window, window.VolumeSlider, 30);
        Assert.Equal(window.VolumeSlider.Value, window.SysVolumeSlider.Value);
        Assert.Equal(vm.Volume, MainWindowViewModel.SystemVolumeService.GetVolume(), 0.01);

        SetDevice(device => device.MasterVolumeLevelScalar = 0.35f);
        Assert.Equal(35, window.VolumeSlider.Value);
        Assert.True(vm.SyncVolume);

        Drag(window, window.SysVolumeSlider, 30);
        Assert.False(vm.SyncVolume);
        Assert.False(window.SyncVolumeCheckbox.IsChecked);
        Assert.Equal(35, window.VolumeSlider.Value);
    }

    [AvaloniaFact]
    public void MuteButtons_SilenceTheirVolumeAndRestoreIt()
    {
        var window = StartWithVolumeFlyout(out _);
        var vm = (MainWindowViewModel)window.DataContext!;

        Click(window, window.VolumeMuteToggle);
        Assert.Equal(0, vm.Volume);
        Assert.Equal(0, window.VolumeSlider.Value);
        Click(window, window.VolumeMuteToggle);
        Assert.Equal(50, vm.Volume);

        Click(window, window.SysVolumeMuteToggle);
        Assert.Equal(0, vm.SysVolume);
        Assert.Equal(0, MainWindowViewModel.SystemVolumeService.GetVolume());
        Click(window, window.SysVolumeMuteToggle);
        Assert.Equal(50, vm.SysVolume);
        Assert.Equal(50, MainWindowViewModel.SystemVolumeService.GetVolume(), 0.01);
    }

    [AvaloniaFact]
    public void Sounds_PlayOneAfterAnother_NotificationAtFullVolume()
    {
        var window = Start();
        var vm = (MainWindowViewModel)window.DataContext!;
        vm.Volume = 40;

        window.PlayMp3(Path.Combine("tts", "female", "type1", "Alpha", "5minutewarning.mp3"));
        window.PlayMp3("notification.mp3");
        window.PlayMp3("ding.mp3");
        window.PlayMp3("pod_location_updated.mp3");
        var sounds = Listen(window, 4);

        Assert.Equal<float?>([0.4f, 1f, 0.4f, 0.4f], sounds.Select(s => s.ChannelVolume));
        // Each file lasts 0.396 s and is played to its end before the next one starts (the start is
        // seen by polling, so up to about a tenth of a second late on a busy machine).
        Assert.All(sounds, s => Assert.InRange(s.EndMs - s.StartMs, 290, 1000));
        Assert.All(sounds, s => Assert.True(s.EarlierStopped));
    }

    [AvaloniaFact]
    public void Rules_SystemVolumeRoundsAndClamps_AppVolumeStoresWholePercent()
    {
        var window = Start();
        var vm = (MainWindowViewModel)window.DataContext!;

        foreach (var (set, expected) in new[] { (42.5, 42.0), (42.6, 43.0), (101.6, 100.0), (-3.0, 0.0) })
        {
            vm.SysVolume = set;
            Assert.Equal(expected, vm.SysVolume);
            Assert.Equal($"{expected}%", vm.SysVolumeText);
            Assert.Equal(expected, MainWindowViewModel.SystemVolumeService.GetVolume(), 0.01);
        }

        vm.Volume = 42.7;
        Assert.Equal(42, vm.Settings.Volume);
    }

    [AvaloniaFact]
    public void Rules_SyncFlags()
    {
        var window = Start();
        var vm = (MainWindowViewModel)window.DataContext!;

        // With sync off, the device moves only the system volume.
        SetDevice(device => device.MasterVolumeLevelScalar = 0.7f);
        Assert.Equal(70, vm.SysVolume);
        Assert.Equal(50, vm.Volume);

        // Turning sync on pushes the app volume to the device; syncing app changes keeps it on.
        vm.SyncVolume = true;
        Assert.Equal(50, MainWindowViewModel.SystemVolumeService.GetVolume(), 0.01);
        vm.Volume = 60;
        Assert.True(vm.SyncVolume);
        Assert.Equal(60, vm.SysVolume);

        // The first read of the device at start does not turn a saved sync off.
        var save = vm.SaveVolumeAsync();
        AppHarness.WaitUntil(() => save.IsCompleted);
        var restarted = AppHarness.Restart();
        Assert.True(((MainWindowViewModel)restarted.DataContext!).SyncVolume);
    }

    [AvaloniaFact]
    public void Rules_NothingQueuedWhileEitherVolumeIsZero()
    {
        var window = Start();
        var vm = (MainWindowViewModel)window.DataContext!;

        vm.Volume = 0;
        window.PlayMp3("ding.mp3");
        vm.Volume = 50;
        vm.SysVolume = 0;
        window.PlayMp3("ding.mp3");
        vm.SysVolume = 50;
        window.PlayMp3("notification.mp3");

        Assert.Equal<float?>([1f], Listen(window, 3).Select(s => s.ChannelVolume));
    }

    private static readonly FieldInfo CurrentOutputDevice =
        typeof(MainWindow).GetField("_currentOutputDevice", BindingFlags.NonPublic | BindingFlags.Instance)!;

    private sealed class Sound
    {
        public required IWavePlayer Player { get; init; }
        public float? ChannelVolume { get; set; }
        public long StartMs { get; init; }
        public long EndMs { get; set; }
        public bool EarlierStopped { get; init; }
    }

    /// <summary>
    /// The window with the welcome box closed and the stand-in device at 50 %, unmuted.
    /// </summary>
    private static MainWindow Start()
    {
        var window = AppHarness.StartMainWindow();
        window.WelcomeBoxCloseBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        SetDevice(device =>
        {
            device.Mute = false;
            device.MasterVolumeLevelScalar = 0.5f;
        });
        return window;
    }

    /// <summary>
    /// Start, then the volume flyout opened by a click on its button.
    /// </summary>
    private static MainWindow StartWithVolumeFlyout(out Flyout flyout)
    {
        var window = Start();
        // The window's Loaded handler ends by focusing the Start button (after SetupPodGrid's
        // pause); a focus change there would drop a press made before it.
        AppHarness.WaitUntil(() => window.StartBtn.IsFocused);
        var button = window.GetLogicalDescendants().OfType<Button>()
            .First(b => b.Flyout is Flyout { Content: Panel panel } && panel.Children.Contains(window.VolumeSlider));
        flyout = (Flyout)button.Flyout!;
        Click(window, button);
        Assert.True(flyout.IsOpen);
        return window;
    }

    /// <summary>
    /// Changes the stand-in device from another thread, as the system does.
    /// </summary>
    private static void SetDevice(Action<AudioEndpointVolume> change)
    {
        var thread = new Thread(() =>
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            change(device.AudioEndpointVolume);
        });
        thread.Start();
        thread.Join();
        AppHarness.Pump(50);
    }

    private static Point CentreOf(MainWindow window, Control control) =>
        control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;

    private static void Click(MainWindow window, Control control)
    {
        var point = CentreOf(window, control);
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        AppHarness.Pump(20);
    }

    private static void Drag(MainWindow window, Slider slider, double dx)
    {
        var from = CentreOf(window, slider.GetVisualDescendants().OfType<Thumb>().First());
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from + new Point(dx, 0), RawInputModifiers.LeftMouseButton);
        window.MouseUp(from + new Point(dx, 0), MouseButton.Left);
        AppHarness.Pump(20);
    }

    /// <summary>
    /// The volume of the WaveChannel32 the player was given (null until Init).
    /// </summary>
    private static float? ChannelVolume(IWavePlayer player) =>
        (player.GetType().GetField("_provider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(player) as WaveChannel32)?.Volume;

    private static IWavePlayer WaitForSound(MainWindow window) =>
        AppHarness.WaitFor(() => CurrentOutputDevice.GetValue(window) is IWavePlayer player && ChannelVolume(player) != null ? player : null, 2000);

    /// <summary>
    /// Follows the sound worker's current output until the given number of sounds has played
    /// (or 1 s passes with nothing playing), noting for each whether every earlier one had
    /// stopped when it started.
    /// </summary>
    private static List<Sound> Listen(MainWindow window, int count)
    {
        var sounds = new List<Sound>();
        var clock = Stopwatch.StartNew();
        var lastHeard = 0L;
        while (clock.ElapsedMilliseconds - lastHeard < 1000 && (sounds.Count < count || CurrentOutputDevice.GetValue(window) != null))
        {
            Dispatcher.UIThread.RunJobs();
            if (CurrentOutputDevice.GetValue(window) is IWavePlayer player)
            {
                lastHeard = clock.ElapsedMilliseconds;
                if (sounds.Count == 0 || sounds[^1].Player != player)
                    sounds.Add(new Sound
                    {
                        Player = player,
                        StartMs = lastHeard,
                        EarlierStopped = sounds.All(s => s.Player.PlaybackState == PlaybackState.Stopped)
                    });
                sounds[^1].EndMs = lastHeard;
                sounds[^1].ChannelVolume ??= ChannelVolume(player);
            }
            Thread.Sleep(1);
        }
        return sounds;
    }
}
