/*
 * Backs the main window. It turns the settings service's current profile settings and shared
 * settings into bindable properties, keeps the app volume and the Windows master volume in step,
 * manages settings profiles and their weekday schedule, and loads the changelog and the list of
 * downloadable releases. Most setting properties read and write the service's Current or Shared
 * objects directly and raise their own change notifications. When Current is replaced by a profile
 * switch or a reset, RefreshSettingsProperties re-raises all of them. Three flags tell the
 * SysVolume setter where a volume change came from. LoadProfiles rebuilds the bindable profile
 * list under guard flags, so rebuilding neither starts a new selection nor overwrites the
 * schedule.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ShowerManager3.Services;
using ShowerManager3.Themes;
using ShowerManager3.Views;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ShowerManager3.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private static readonly DateOnly _updateDate = new(2026, 10, 18);
    /// <summary>
    /// Reads and writes the master level of the default playback endpoint for the multimedia role.
    /// It uses the 0–100 scale used elsewhere in this class, while the endpoint itself uses a 0–1
    /// scalar.
    /// </summary>
    public static class SystemVolumeService
    {
        /// <summary>
        /// Opens a fresh enumerator and device on each call and disposes both. A scalar of 0.42 is
        /// returned as 42.
        /// </summary>
        public static float GetVolume()
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
            return device.AudioEndpointVolume.MasterVolumeLevelScalar * 100;
        }

        public static void SetVolume(float volume)
        {
            // Out-of-range input is clamped before conversion, so 150 is written as a scalar of
            // 1.0 and -5 as 0.
            volume = Math.Clamp(volume, 0f, 100f);

            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            using var device =
                enumerator.GetDefaultAudioEndpoint(
                    NAudio.CoreAudioApi.DataFlow.Render,
                    NAudio.CoreAudioApi.Role.Multimedia);

            device.AudioEndpointVolume.MasterVolumeLevelScalar = volume / 100f;
        }
    }
    public string AppVersion => "2.3.9-Full";
    public DateOnly UpdatedDate => _updateDate;
    public bool? DevModeEnabled { get; set; } = false;
    /// <summary>
    /// True only when SessionDataAvailable is true and no pod is configured. A null availability
    /// counts as false. Both inputs raise this property's notification from their setters.
    /// </summary>
    public bool SessionDataButtonEnabled => (SessionDataAvailable ?? false) && (!IsAnyPodConfigured);
    public ObservableCollection<ThemeItem> MainThemes { get; } = ThemeCatalog.CreateMainThemesCollection();
    public ObservableCollection<ThemeItem> CustomThemes { get; } = ThemeCatalog.CreateCustomThemesCollection();
    private readonly ObservableCollection<ThemeItem> _allThemes = ThemeCatalog.CreateAllThemesCollection();
    public ObservableCollection<SettingsProfile> Profiles { get; } = [];
    public readonly ISettingsService _settings;
    private SettingsProfile? _selectedProfile;
    private bool _isChangingProfile;
    private bool? _updateAvailable = false;
    /// <summary>
    /// Assigning the same instance again is a no-op, so a rebound selection does not trigger
    /// another profile switch.
    /// </summary>
    public SettingsProfile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            if (ReferenceEquals(_selectedProfile, value))
                return;

            _selectedProfile = value;
            // Quick editing is blocked only for the profile named "Default". A null selection
            // compares unequal, so it allows editing.
            IsQuickProfileEditingAllowed = value?.Name != "Default";
            OnPropertyChanged(nameof(CurrentTheme));
            OnPropertyChanged(nameof(SelectedProfile));
            // LoadProfiles sets _isChangingProfile while it rebuilds the list, so only a selection
            // made outside that rebuild asks the service to switch profiles. The switch is
            // fire-and-forget, and its completion is reported through SelectedProfileApplied.
            if (!_isChangingProfile && value is not null)
                _ = SelectProfileAsync(value);
        }
    }
    public string SettingsBtnToolTip
    {
        // A null UpdateAvailable shows "App Menu", the same as false.
        get { return UpdateAvailable == true ? "Update Available" : "App Menu"; }
    }
    public bool IsProfileSchedulingEnabled
    {
        get => _settings.Shared.Scheduling.IsEnabled;
        // Writes to the shared schedule settings, which are not per profile. It then saves without
        // awaiting, so a failed save is not seen here.
        set
        {
            _settings.Shared.Scheduling.IsEnabled = value;
            OnPropertyChanged(nameof(IsProfileSchedulingEnabled));
            _ = _settings.SaveAsync();
        }
    }

    /// <summary>
    /// Each weekday property resolves the profile Id stored for that day against the loaded
    /// Profiles list. A day whose Id matches no loaded profile reads as null.
    /// </summary>
    public SettingsProfile? MondayScheduledProfile
    {
        get => GetScheduledProfile(DayOfWeek.Monday);
        set => SetScheduledProfile(DayOfWeek.Monday, value);
    }

    public SettingsProfile? TuesdayScheduledProfile
    {
        get => GetScheduledProfile(DayOfWeek.Tuesday);
        set => SetScheduledProfile(DayOfWeek.Tuesday, value);
    }

    public SettingsProfile? WednesdayScheduledProfile
    {
        get => GetScheduledProfile(DayOfWeek.Wednesday);
        set => SetScheduledProfile(DayOfWeek.Wednesday, value);
    }

    public SettingsProfile? ThursdayScheduledProfile
    {
        get => GetScheduledProfile(DayOfWeek.Thursday);
        set => SetScheduledProfile(DayOfWeek.Thursday, value);
    }

    public SettingsProfile? FridayScheduledProfile
    {
        get => GetScheduledProfile(DayOfWeek.Friday);
        set => SetScheduledProfile(DayOfWeek.Friday, value);
    }

    public SettingsProfile? SaturdayScheduledProfile
    {
        get => GetScheduledProfile(DayOfWeek.Saturday);
        set => SetScheduledProfile(DayOfWeek.Saturday, value);
    }

    public SettingsProfile? SundayScheduledProfile
    {
        get => GetScheduledProfile(DayOfWeek.Sunday);
        set => SetScheduledProfile(DayOfWeek.Sunday, value);
    }
    /// <summary>
    /// Falls back to "Default" when nothing is selected, for example when the service returned no
    /// profiles.
    /// </summary>
    public string CurrentProfileName => SelectedProfile?.Name ?? "Default";
    public bool? UpdateAvailable
    {
        get => _updateAvailable;
        set
        {
            _updateAvailable = value;
            OnPropertyChanged(nameof(UpdateAvailable));
            OnPropertyChanged(nameof(SettingsBtnToolTip));
        }
    }
    private bool? _sessionDataAvailable = false;
    /// <summary>
    /// Set once from the constructor. It feeds ShowWelcomeBoxOnStartup.
    /// </summary>
    private bool IsFirstRun { get; }
    public bool? SessionDataAvailable
    {
        get => _sessionDataAvailable;
        set
        {
            _sessionDataAvailable = value;
            OnPropertyChanged(nameof(SessionDataAvailable));
            OnPropertyChanged(nameof(SessionDataButtonEnabled));
        }
    }
    private bool _doesPod1HaveHistory = false;
    public bool DoesPod1HaveHistory
    {
        get => _doesPod1HaveHistory;
        set
        {
            _doesPod1HaveHistory = value;
            OnPropertyChanged(nameof(DoesPod1HaveHistory));
        }
    }
    private bool _doesPod2HaveHistory = false;
    public bool DoesPod2HaveHistory
    {
        get => _doesPod2HaveHistory;
        set
        {
            _doesPod2HaveHistory = value;
            OnPropertyChanged(nameof(DoesPod2HaveHistory));
        }
    }
    private bool _doesPod3HaveHistory = false;
    public bool DoesPod3HaveHistory
    {
        get => _doesPod3HaveHistory;
        set
        {
            _doesPod3HaveHistory = value;
            OnPropertyChanged(nameof(DoesPod3HaveHistory));
        }
    }
    private bool _doesPod4HaveHistory = false;
    public bool DoesPod4HaveHistory
    {
        get => _doesPod4HaveHistory;
        set
        {
            _doesPod4HaveHistory = value;
            OnPropertyChanged(nameof(DoesPod4HaveHistory));
        }
    }
    private bool _doesPod5HaveHistory = false;
    public bool DoesPod5HaveHistory
    {
        get => _doesPod5HaveHistory;
        set
        {
            _doesPod5HaveHistory = value;
            OnPropertyChanged(nameof(DoesPod5HaveHistory));
        }
    }
    /// <summary>
    /// Every per-profile setting below reads through this property at call time, so replacing
    /// _settings.Current is enough to change what they return. Bindings still need the
    /// notifications raised by RefreshSettingsProperties.
    /// </summary>
    public UserSettings Settings => _settings.Current;

    [ObservableProperty]
    public partial string DebugText { get; set; } = "No Errors";
    [ObservableProperty]
    public partial string ChangeLogText { get; set; } = "";
    [ObservableProperty]
    public partial string LatestChangesText { get; set; } = "";
    [ObservableProperty]
    public partial string WarningToastMessage { get; set; } = string.Empty;
    [ObservableProperty]
    public partial string VolumeText { get; set; } = "0%";
    [ObservableProperty]
    public partial string SysVolumeText { get; set; } = "0%";
    private bool _isAnyPodConfigured = false;
    /// <summary>
    /// Driven by PodsConfiguredCount. It also notifies SessionDataButtonEnabled, because that
    /// button is disabled whenever any pod is configured.
    /// </summary>
    public bool IsAnyPodConfigured
    {
        get => _isAnyPodConfigured;
        set
        {
            _isAnyPodConfigured = value;
            OnPropertyChanged(nameof(IsAnyPodConfigured));
            OnPropertyChanged(nameof(SessionDataButtonEnabled));
        }
    }
    [ObservableProperty]
    public partial bool IsStartBtnEnabled { get; set; } = false;
    [ObservableProperty]
    public partial bool DoesAnyPodHaveHistory { get; set; } = false;
    public ObservableCollection<string> ReleaseVersions { get; } = [];
    public bool CanCloseApp { get; set; } = true;
    [ObservableProperty]
    public partial string? SelectedReleaseVersion { get; set; }
    /// <summary>
    /// Keeps CanDowngrade current whenever the chosen release changes.
    /// </summary>
    partial void OnSelectedReleaseVersionChanged(string? value)
    {
        OnPropertyChanged(nameof(CanDowngrade));
    }
    public bool HideUnconfiguredPods
    {
        get => Settings.HideUnconfiguredPods;
        set { Settings.HideUnconfiguredPods = value; OnPropertyChanged(nameof(HideUnconfiguredPods)); }
    }
    public bool ShowVolumeThresholdWarning
    {
        get => Settings.ShowVolumeThresholdWarning; set { Settings.ShowVolumeThresholdWarning = value; OnPropertyChanged(nameof(ShowVolumeThresholdWarning)); }
    }
    /// <summary>
    /// The welcome box hides the pod content fully (0). The settings box only dims it (0.2). With
    /// neither open the content shows at 1. Welcome wins if both flags were somehow set.
    /// </summary>
    public double PodContentOpacity
    {
        get
        {
            if (WelcomeBoxOpened)
            {
                return 0;
            }
            else
            {
                if (SettingsBoxOpened)
                {
                    return 0.2;
                }
                else
                {
                    return 1;
                }
            }
        }
    }
    public string VersionText
    {
        get => "v" + AppVersion;
    }
    public bool CanDowngrade
    {
        get
        {
            // Null, blank and the two placeholder texts all disable downgrading.
            // LoadReleaseVersionsAsync sets the second placeholder as the initial selection, so
            // nothing can be downgraded until a real version is picked.
            if (string.IsNullOrWhiteSpace(SelectedReleaseVersion)) return false;

            return SelectedReleaseVersion != "Select a version" && SelectedReleaseVersion != "Select a version for downgrade";
        }
    }
    public int HideOtherPod
    {
        // The setter notifies only HideOtherPodContent, not HideOtherPod itself.
        // RefreshSettingsProperties raises both.
        get => Settings.HideOtherPod; set { Settings.HideOtherPod = value; OnPropertyChanged(nameof(HideOtherPodContent)); }
    }
    public string HideOtherPodContent
    {
        get
        {
            // Maps the stored mode to its label: 0 "Never", 1 "If No History", 2 "Always". Any
            // other stored value shows "Error".
            return HideOtherPod switch
            {
                0 => "Never",
                1 => "If No History",
                2 => "Always",
                _ => "Error"
            };
        }
    }
    public double Volume
    {
        get => Settings.Volume;
        set
        {
            // The text uses the value as given, while the setting keeps only its integer part.
            // 37.6 is stored as 37, and with sync on the system volume becomes Math.Round(37.6) =
            // 38.
            VolumeText = $"{value}%";
            if (SyncVolume)
            {
                // _isSyncingVolume tells the SysVolume setter that this change comes from syncing,
                // so it does not switch SyncVolume off.
                _isSyncingVolume = true;
                SysVolume = Math.Round(value, 0);
                _isSyncingVolume = false;
            }
            Settings.Volume = (int)value;
            OnPropertyChanged(nameof(Volume));
        }
    }
    /// <summary>
    /// True while the app itself copies one volume into the other. The SysVolume setter then leaves
    /// SyncVolume on.
    /// </summary>
    private bool _isSyncingVolume;
    /// <summary>
    /// True during LoadProfiles. It makes SetScheduledProfile ignore any day writes made while
    /// Profiles is cleared and refilled.
    /// </summary>
    private bool _isLoadingProfiles;
    /// <summary>
    /// True only while SystemVolumeService.SetVolume runs. Windows notifications that arrive during
    /// that call are dropped by UpdateSystemVolumeFromWindows.
    /// </summary>
    private bool _settingSysVolumeFromApp;
    /// <summary>
    /// True while a level reported by Windows is applied on the UI thread. It stops the SysVolume
    /// setter from writing that level back to the device.
    /// </summary>
    private bool _updatingSysVolumeFromWindows;
    private double _sysVolume;

    public double SysVolume
    {
        get => _sysVolume;
        set
        {
            // Rounds, then clamps. 104.6 becomes 105 and then 100. .NET's default rounding sends
            // halves to even, so 42.5 becomes 42.
            double newValue = Math.Clamp(Math.Round(value, 0), 0, 100);

            // An unchanged value returns here, before any device write. This also ends the
            // Volume→SysVolume→Volume round trip when Windows reports a level while sync is on.
            if (!SetProperty(ref _sysVolume, newValue))
                return;

            SysVolumeText = $"{newValue}%";

            // A Windows-side change drives the app volume only when sync is on. It then stops,
            // because the device already holds this level.
            if (_updatingSysVolumeFromWindows && SyncVolume)
                Volume = newValue;

            if (_updatingSysVolumeFromWindows)
                return;

            // A change made directly to the system volume, and not through syncing, turns sync off
            // so the two sliders no longer move together.
            if (!_isSyncingVolume)
                SyncVolume = false;

            // The flag brackets only the device write. The finally block clears it even if the
            // write throws.
            _settingSysVolumeFromApp = true;
            try
            {
                SystemVolumeService.SetVolume((float)newValue);
            }
            finally
            {
                _settingSysVolumeFromApp = false;
            }
        }
    }
    public bool ShowRoomsInOrderOfShower
    {
        get => Settings.ShowRoomsInOrderOfShower; set { Settings.ShowRoomsInOrderOfShower = value; }
    }
    /// <summary>
    /// The setting is written before the copy below, so turning sync on already shows as on when
    /// the SysVolume setter runs.
    /// </summary>
    public bool SyncVolume
    {
        get => Settings.SyncVolume;
        set
        {
            Settings.SyncVolume = value;
            OnPropertyChanged(nameof(SyncVolume));

            if (!value)
                return;

            // Turning sync on pushes the app volume to the system volume. The flag keeps that push
            // from switching sync straight back off.
            _isSyncingVolume = true;
            SysVolume = Volume;
            _isSyncingVolume = false;
        }
    }
    private int _podsConfiguredCount = 0;

    public int PodsConfiguredCount
    {
        get => _podsConfiguredCount;
        set
        {
            // Only a real change updates IsAnyPodConfigured. For example, a count going from 0 to
            // 2 sets it true, while 2 to 3 raises nothing further.
            if (!SetProperty(ref _podsConfiguredCount, value))
                return;

            IsAnyPodConfigured = _podsConfiguredCount > 0;
        }
    }
    public bool AlwaysOnTop
    {
        get => Settings.AlwaysOnTop; set { Settings.AlwaysOnTop = value; OnPropertyChanged(nameof(AlwaysOnTop)); }
    }
    public bool RememberLastPosition
    {
        get => Settings.RememberWindowPosition; set { Settings.RememberWindowPosition = value; OnPropertyChanged(nameof(RememberLastPosition)); }
    }
    public int DefaultShowerTime
    {
        // The shower time lives in the shared settings, so it is the same for every profile.
        get => _settings.Shared.DefaultShowerTime; set { _settings.Shared.DefaultShowerTime = value; OnPropertyChanged(nameof(DefaultShowerTime)); }
    }
    public bool PersistentTheme
    {
        get => Settings.PersistentTheme; set { Settings.PersistentTheme = value; OnPropertyChanged(nameof(PersistentTheme)); }
    }
    public string? DefaultTheme
    {
        get => Settings.DefaultTheme; set { Settings.DefaultTheme = value; OnPropertyChanged(nameof(DefaultTheme)); }
    }
    public bool RememberVolume
    {
        get => Settings.RememberVolume; set { Settings.RememberVolume = value; OnPropertyChanged(nameof(RememberVolume)); }
    }
    public double PersistentVolume
    {
        get => Settings.PersistentVolume; set { Settings.PersistentVolume = value; OnPropertyChanged(nameof(PersistentVolume)); }
    }
    public bool ShowWelcomeBox
    {
        get => Settings.ShowWelcomeBox; set { Settings.ShowWelcomeBox = value; OnPropertyChanged(nameof(ShowWelcomeBox)); }
    }
    private bool _welcomeBoxOpened;
    /// <summary>
    /// Setting this also sets both welcome-box opacities, so the view can fade on them. Opening it
    /// while the settings box is open closes the settings box, so at most one overlay is open.
    /// </summary>
    public bool WelcomeBoxOpened
    {
        get => _welcomeBoxOpened;
        set
        {
            _welcomeBoxOpened = value;
            WelcomeBoxOpacity = value ? 1 : 0;
            WelcomeBoxBackgroundOpacity = value ? 0.2 : 0;
            // When this closes the settings box, the SettingsBoxOpened setter sees
            // WelcomeBoxOpened already true but does not reopen it, because it only closes the
            // welcome box when opening itself. The two setters therefore do not recurse.
            if (_welcomeBoxOpened == true && SettingsBoxOpened == true)
            {
                SettingsBoxOpened = false;
            }
            OnPropertyChanged(nameof(WelcomeBoxOpened));
            OnPropertyChanged(nameof(PodContentOpacity));
        }
    }
    private double _welcomeBoxOpacity = 0.0;
    public double WelcomeBoxOpacity
    {
        get => _welcomeBoxOpacity;
        set
        {
            _welcomeBoxOpacity = value;
            OnPropertyChanged(nameof(WelcomeBoxOpacity));
        }
    }
    private double _welcomeBoxBackgroundOpacity = 0.0;
    public double WelcomeBoxBackgroundOpacity
    {
        get => _welcomeBoxBackgroundOpacity;
        set
        {
            _welcomeBoxBackgroundOpacity = value;
            OnPropertyChanged(nameof(WelcomeBoxBackgroundOpacity));
        }
    }
    private bool _settingsBoxOpened;
    /// <summary>
    /// Mirrors WelcomeBoxOpened: opening settings closes the welcome box. Both setters notify
    /// PodContentOpacity.
    /// </summary>
    public bool SettingsBoxOpened
    {
        get => _settingsBoxOpened;
        set
        {
            _settingsBoxOpened = value;
            if (_settingsBoxOpened == true && WelcomeBoxOpened == true)
            {
                WelcomeBoxOpened = false;
            }
            OnPropertyChanged(nameof(SettingsBoxOpened));
            OnPropertyChanged(nameof(PodContentOpacity));
        }
    }
    /// <summary>
    /// Shown when the setting asks for it or when the run was started as a first run.
    /// </summary>
    public bool ShowWelcomeBoxOnStartup => ShowWelcomeBox || IsFirstRun;
    private string _visiblePodCount = "All";
    public string VisiblePodCount
    {
        get => _visiblePodCount;
        set
        {
            // A choice of "5" is stored as "All". For example, "3" stays "3" and "5" becomes
            // "All".
            _visiblePodCount = value == "5" ? "All" : value;
            OnPropertyChanged(nameof(VisiblePodCount));
        }
    }
    private string _currentTheme = "Main";
    public string CurrentTheme
    {
        get => _currentTheme;
        set
        {
            _currentTheme = value;
            OnPropertyChanged(nameof(CurrentTheme));
        }
    }
    public bool PlayStartupSound
    {
        get => Settings.PlayStartupSound; set { Settings.PlayStartupSound = value; OnPropertyChanged(nameof(PlayStartupSound)); }
    }
    public bool ShowPodStatsWhenDone
    {
        get => Settings.ShowPodStatsWhenDone; set { Settings.ShowPodStatsWhenDone = value; OnPropertyChanged(nameof(ShowPodStatsWhenDone)); }
    }
    public bool PodAudioNotificationsEnabled
    {
        get => Settings.PodAudioNotificationsEnabled; set { Settings.PodAudioNotificationsEnabled = value; OnPropertyChanged(nameof(PodAudioNotificationsEnabled)); }
    }
    public bool PodFlashEnabled
    {
        get => Settings.PodFlashEnabled; set { Settings.PodFlashEnabled = value; OnPropertyChanged(nameof(PodFlashEnabled)); OnPropertyChanged(nameof(PodFlashEnabledText)); }
    }
    public string PodFlashEnabledText
    {
        get => PodFlashEnabled ? "Enabled" : "Disabled";
    }
    public TimeSpan PodFlashInterval
    {
        get => Settings.PodFlashInterval; set { Settings.PodFlashInterval = value; OnPropertyChanged(nameof(PodFlashInterval)); OnPropertyChanged(nameof(PodFlashIntervalText)); }
    }
    public string PodFlashIntervalText
    {
        get
        {
            // Only the five preset intervals have names. For example, 250 ms reads "Fast" and 300
            // ms reads "Unknown".
            return PodFlashInterval.TotalMilliseconds switch
            {
                100 => "Fastest",
                250 => "Fast",
                500 => "Medium",
                750 => "Slow",
                1000 => "Slowest",
                _ => "Unknown",
            };
        }
    }
    public int PodFlashCount
    {
        get => Settings.PodFlashCount; set { Settings.PodFlashCount = value; OnPropertyChanged(nameof(PodFlashCount)); }
    }
    public double PodFlashOpacity
    {
        get => Settings.PodFlashOpacity; set { Settings.PodFlashOpacity = value; OnPropertyChanged(nameof(PodFlashOpacity)); OnPropertyChanged(nameof(PodFlashOpacityText)); }
    }
    public string PodFlashOpacityText
    {
        // Shows the stored fraction as a percentage, so 0.5 reads "50%".
        get => $"{PodFlashOpacity * 100}%";
    }
    private bool? _showFullChangelog = false;
    public bool? ShowFullChangelog
    {
        get => _showFullChangelog;
        set
        {
            _showFullChangelog = value;
            OnPropertyChanged(nameof(ShowFullChangelog));
        }
    }
    /// <summary>
    /// Built from the collection's count on each read. No change is raised for these titles.
    /// </summary>
    public string GetMainThemesTitle => $"Main Themes ({MainThemes.Count})";
    public string GetCustomThemesTitle => $"Custom Themes ({CustomThemes.Count})";
    public bool? PreferMirroredThemes
    {
        get => _settings.Current.PreferMirroredThemes;
        set
        {
            _settings.Current.PreferMirroredThemes = value;
            OnPropertyChanged(nameof(PreferMirroredThemes));
        }
    }

    public bool? PreferMirroredAccents
    {
        get => _settings.Current.PreferMirroredAccents;
        set
        {
            _settings.Current.PreferMirroredAccents = value;
            OnPropertyChanged(nameof(PreferMirroredAccents));
        }
    }
    private bool? _isQuickProfileEnabled = false;
    public bool? IsQuickProfileEnabled
    {
        get => _isQuickProfileEnabled;
        set
        {
            _isQuickProfileEnabled = value;
            OnPropertyChanged(nameof(IsQuickProfileEnabled));
        }
    }
    private bool? _isQuickProfileCreateMode = false;
    public bool? IsQuickProfileCreateMode
    {
        get => _isQuickProfileCreateMode;
        set
        {
            _isQuickProfileCreateMode = value;
            OnPropertyChanged(nameof(IsQuickProfileCreateMode));
        }
    }
    private bool? _isQuickProfileEditingAllowed = false;
    public bool? IsQuickProfileEditingAllowed
    {
        get => _isQuickProfileEditingAllowed;
        set
        {
            _isQuickProfileEditingAllowed = value;
            OnPropertyChanged(nameof(IsQuickProfileEditingAllowed));
        }
    }
    /// <summary>
    /// Stamped with the time the view model is created, in 12-hour form without AM/PM. For example,
    /// 2:05:09 PM gives "02:05:09 App started."
    /// </summary>
    private string _appStatusText = $"{DateTime.Now:hh:mm:ss} App started.";
    public string AppStatusText
    {
        get => _appStatusText;
        set
        {
            _appStatusText = value;
            OnPropertyChanged(nameof(AppStatusText));
        }
    }

    private bool _startBtnFlyoutOpen = false;
    public bool StartBtnFlyoutOpen
    {
        get => _startBtnFlyoutOpen;
        set
        {
            _startBtnFlyoutOpen = value;
            // Each change is also written to the console.
            Console.WriteLine($"StartBtnFlyoutOpen changed to {_startBtnFlyoutOpen}");
            OnPropertyChanged(nameof(StartBtnFlyoutOpen));
        }
    }
    private SystemVolumeListener? _systemVolumeListener;

    /// <summary>
    /// Called from the listener's event. UpdateSystemVolumeFromWindows moves the work onto the UI
    /// thread.
    /// </summary>
    private void OnSystemVolumeChanged(object? sender, float volume)
    {
        UpdateSystemVolumeFromWindows(volume);
    }
    /// <summary>
    /// Needed after _settings.Current or the shared settings are replaced, because the wrapper
    /// properties raise notifications only from their own setters. Scheduling properties are
    /// refreshed too.
    /// </summary>
    private void RefreshSettingsProperties()
    {
        OnPropertyChanged(nameof(Settings));
        OnPropertyChanged(nameof(HideUnconfiguredPods));
        OnPropertyChanged(nameof(ShowVolumeThresholdWarning));
        OnPropertyChanged(nameof(PodContentOpacity));
        OnPropertyChanged(nameof(HideOtherPod));
        OnPropertyChanged(nameof(HideOtherPodContent));
        OnPropertyChanged(nameof(Volume));
        OnPropertyChanged(nameof(VolumeText));
        OnPropertyChanged(nameof(ShowRoomsInOrderOfShower));
        OnPropertyChanged(nameof(SyncVolume));
        OnPropertyChanged(nameof(AlwaysOnTop));
        OnPropertyChanged(nameof(RememberLastPosition));
        OnPropertyChanged(nameof(DefaultShowerTime));
        OnPropertyChanged(nameof(PlayStartupSound));
        OnPropertyChanged(nameof(PersistentTheme));
        OnPropertyChanged(nameof(DefaultTheme));
        OnPropertyChanged(nameof(RememberVolume));
        OnPropertyChanged(nameof(PersistentVolume));
        OnPropertyChanged(nameof(ShowWelcomeBox));
        OnPropertyChanged(nameof(ShowWelcomeBoxOnStartup));
        OnPropertyChanged(nameof(PreferMirroredThemes));
        OnPropertyChanged(nameof(PreferMirroredAccents));
        OnPropertyChanged(nameof(PodFlashEnabled));
        OnPropertyChanged(nameof(PodFlashEnabledText));
        OnPropertyChanged(nameof(PodFlashInterval));
        OnPropertyChanged(nameof(PodFlashIntervalText));
        OnPropertyChanged(nameof(PodFlashCount));
        OnPropertyChanged(nameof(PodFlashOpacity));
        OnPropertyChanged(nameof(PodFlashOpacityText));
        OnPropertyChanged(nameof(PodAudioNotificationsEnabled));
        OnPropertyChanged(nameof(ShowPodStatsWhenDone));
        OnPropertyChanged(nameof(CurrentProfileName));
        RefreshSchedulingProperties();
        // VolumeText is a stored property, not computed from Settings, so it is rewritten from the
        // new stored volume here.
        VolumeText = $"{Settings.Volume}%";
    }
    public async Task ResetSettingsAsync()
    {
        // Replaces the current profile's settings with a fresh UserSettings. The shared settings
        // are reset field by field to a 15-minute shower time, no pod order and empty scheduling.
        _settings.Current = new UserSettings();
        _settings.Shared.DefaultShowerTime = 15;
        _settings.Shared.Pod1ShowerOrder = null;
        _settings.Shared.Pod2ShowerOrder = null;
        _settings.Shared.Pod3ShowerOrder = null;
        _settings.Shared.Pod4ShowerOrder = null;
        _settings.Shared.Pod5ShowerOrder = null;
        _settings.Shared.Scheduling = new ProfileScheduleSettings();

        // Bindings are refreshed before the save is awaited, so the UI shows the reset values even
        // if saving later fails.
        RefreshSettingsProperties();
        await _settings.SaveAsync();
    }
    public async Task SaveVolumeAsync()
    {
        try
        {
            // Saving goes through the service's update callback, which copies the current Volume
            // into the settings it is given. Any failure is only written to the console.
            await _settings.UpdateAsync(settings =>
            {
                settings.Volume = Volume;
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to save volume setting: {ex}");
        }
    }
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// The folder of the release feed. SHOWERMANAGER3_UPDATE_URL (ending in "/") points a run at
    /// another server, such as a stand-in feed on this machine.
    /// </summary>
    public static string UpdateUrl =>
        Environment.GetEnvironmentVariable("SHOWERMANAGER3_UPDATE_URL") ?? "https://updates.example/releases/ShowerManager3/";
    /// <summary>
    /// Rebuilds ReleaseVersions from the releases.win.json manifest under UpdateUrl, keeping only
    /// assets whose Type is "Full". If the download or the parse fails, the existing list is left
    /// as it was. A failure after clearing, such as a Type that is not a string, keeps the entries
    /// added so far. Errors are only written to the console.
    /// </summary>
    public async Task LoadReleaseVersionsAsync()
    {
        string manifestUrl = UpdateUrl + "releases.win.json";

        try
        {
            string json = await HttpClient.GetStringAsync(manifestUrl);

            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            // The list is cleared only after the manifest has been fetched and parsed, and the
            // placeholder always stays first.
            ReleaseVersions.Clear();
            ReleaseVersions.Add("Select a version for downgrade");

            // A manifest without an "Assets" array leaves only the placeholder, which cannot be
            // downgraded to.
            if (!root.TryGetProperty("Assets", out JsonElement assets))
                return;

            if (assets.ValueKind != JsonValueKind.Array)
                return;

            foreach (JsonElement asset in assets.EnumerateArray())
            {
                if (asset.ValueKind != JsonValueKind.Object)
                    continue;

                if (!asset.TryGetProperty("Type", out JsonElement typeElement))
                    continue;

                if (!string.Equals(typeElement.GetString(), "Full", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!asset.TryGetProperty("Version", out JsonElement versionElement))
                    continue;

                string? version = versionElement.GetString();

                // The running version is never offered; AppVersion names its Full asset, as
                // "<version>-Full". Duplicate and blank versions are dropped, so each version
                // appears once.
                if (version + "-Full" == AppVersion)
                    continue;

                if (!string.IsNullOrWhiteSpace(version) && !ReleaseVersions.Contains(version))
                    ReleaseVersions.Add(version);
            }

            // Resets the selection to the placeholder after each load, so CanDowngrade is false
            // until the user picks a version.
            if (ReleaseVersions.Count > 0)
                SelectedReleaseVersion = "Select a version for downgrade";
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error loading release versions: " + ex.Message);
        }
    }
    /// <summary>
    /// Reads the changelog bundled as an Avalonia resource. If loading fails, both texts show the
    /// error message instead.
    /// </summary>
    private async Task LoadChangeLogAsync()
    {
        try
        {
            Uri uri = new("avares://ShowerManager3/Assets/changelog.txt");
            await using Stream? stream = Avalonia.Platform.AssetLoader.Open(uri);
            using StreamReader reader = new(stream);
            ChangeLogText = await reader.ReadToEndAsync();
            LatestChangesText = GetLatestChangeLogEntry(ChangeLogText);
        }
        catch (Exception ex)
        {
            ChangeLogText = "Error loading changelog: " + ex.Message;
            LatestChangesText = ChangeLogText;
        }
    }

    /// <summary>
    /// Entries are separated by blank lines in either line-ending style, and the last entry is
    /// returned. For example, "A\n\nB\n\nC" gives "C", and an empty changelog gives an empty
    /// string.
    /// </summary>
    private static string GetLatestChangeLogEntry(string changeLogText)
    {
        string[] entries = changeLogText.Split(
            new[] { "\r\n\r\n", "\n\n" },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
        );

        return entries.Length == 0 ? string.Empty : entries[^1];
    }
    /// <summary>
    /// Raised after a profile switch or a delete has been applied and all properties refreshed, so
    /// handlers read the new settings.
    /// </summary>
    public event EventHandler? SelectedProfileApplied;
    public MainWindowViewModel(ISettingsService settings, bool isFirstRun = false)
    {
        _settings = settings;
        IsFirstRun = isFirstRun;
        // Profiles load first, so the selection exists before any setting-backed property is read.
        // The load runs under its guard flags, so the initial selection does not start a profile
        // switch.
        LoadProfiles();
        _isSyncingVolume = true;
        // Starts the system slider at the device's current level. The flag keeps SyncVolume
        // unchanged. Because this is not marked as coming from Windows, the rounded level is also
        // written back to the device.
        SysVolume = Math.Round(SystemVolumeService.GetVolume(), 0);
        _isSyncingVolume = false;
        // The Volume setter writes VolumeText only on a change, so the stored volume is shown here.
        VolumeText = $"{Settings.Volume}%";
        // Debug messages are only wired up when the service is the JSON-backed one. Other services
        // leave DebugText at its default.
        if (_settings is JsonSettingsService jsonSettings)
        {
            jsonSettings.DebugMessageChanged += (message) => DebugText = message;
        }
        // The listener starts after the initial level is read, and the changelog loads in the
        // background without being awaited.
        StartSystemVolumeListener();
        _ = LoadChangeLogAsync();
    }
    /// <summary>
    /// Copies the service's profiles into the bindable list and selects the one whose Id matches
    /// the service's current profile, ignoring case. It falls back to the first profile, or null
    /// when there are none. Both guard flags are cleared in finally, even if the service throws.
    /// </summary>
    private void LoadProfiles()
    {
        _isChangingProfile = true;
        _isLoadingProfiles = true;

        try
        {
            Profiles.Clear();

            foreach (SettingsProfile profile in _settings.Profiles)
                Profiles.Add(profile);

            SelectedProfile = Profiles.FirstOrDefault(profile =>
                string.Equals(profile.Id, _settings.CurrentProfile.Id, StringComparison.OrdinalIgnoreCase))
                ?? Profiles.FirstOrDefault();

            OnPropertyChanged(nameof(CurrentProfileName));
            RefreshSchedulingProperties();
        }
        finally
        {
            _isChangingProfile = false;
            _isLoadingProfiles = false;
        }
    }

    /// <summary>
    /// A blank or missing Id for the day reads as null, and so does an Id of a profile that is no
    /// longer loaded.
    /// </summary>
    private SettingsProfile? GetScheduledProfile(DayOfWeek dayOfWeek)
    {
        string? profileId = _settings.Shared.Scheduling.GetProfileIdForDay(dayOfWeek);

        if (string.IsNullOrWhiteSpace(profileId))
            return null;

        return Profiles.FirstOrDefault(profile =>
            string.Equals(profile.Id, profileId, StringComparison.OrdinalIgnoreCase));
    }

    private void SetScheduledProfile(DayOfWeek dayOfWeek, SettingsProfile? profile)
    {
        // Ignores writes while profiles are being reloaded, so a temporarily emptied list cannot
        // wipe the stored schedule.
        if (_isLoadingProfiles)
            return;

        // A null profile clears the day's assignment.
        _settings.Shared.Scheduling.SetProfileIdForDay(dayOfWeek, profile?.Id);

        // Maps the day back to the property bound for it, so only that selector refreshes. The
        // save is not awaited.
        string propertyName = dayOfWeek switch
        {
            DayOfWeek.Monday => nameof(MondayScheduledProfile),
            DayOfWeek.Tuesday => nameof(TuesdayScheduledProfile),
            DayOfWeek.Wednesday => nameof(WednesdayScheduledProfile),
            DayOfWeek.Thursday => nameof(ThursdayScheduledProfile),
            DayOfWeek.Friday => nameof(FridayScheduledProfile),
            DayOfWeek.Saturday => nameof(SaturdayScheduledProfile),
            DayOfWeek.Sunday => nameof(SundayScheduledProfile),
            _ => string.Empty
        };

        OnPropertyChanged(propertyName);
        _ = _settings.SaveAsync();
    }

    private void RefreshSchedulingProperties()
    {
        OnPropertyChanged(nameof(IsProfileSchedulingEnabled));
        OnPropertyChanged(nameof(MondayScheduledProfile));
        OnPropertyChanged(nameof(TuesdayScheduledProfile));
        OnPropertyChanged(nameof(WednesdayScheduledProfile));
        OnPropertyChanged(nameof(ThursdayScheduledProfile));
        OnPropertyChanged(nameof(FridayScheduledProfile));
        OnPropertyChanged(nameof(SaturdayScheduledProfile));
        OnPropertyChanged(nameof(SundayScheduledProfile));
    }
    /// <summary>
    /// The service switch is awaited before refreshing, so the notifications read the new profile's
    /// settings. The applied event comes last.
    /// </summary>
    private async Task SelectProfileAsync(SettingsProfile profile)
    {
        await _settings.SelectProfileAsync(profile.Id);
        RefreshSettingsProperties();
        OnPropertyChanged(nameof(CurrentProfileName));
        OnPropertyChanged(nameof(SelectedProfile));
        OnPropertyChanged(nameof(CurrentTheme));
        SelectedProfileApplied?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// After creation, LoadProfiles selects whichever profile the service reports as current, and
    /// the settings are refreshed to match it.
    /// </summary>
    public async Task CreateProfileAsync(string name)
    {
        await _settings.CreateProfileAsync(name);
        LoadProfiles();
        RefreshSettingsProperties();
    }
    public async Task DuplicateCurrentProfileAsync()
    {
        // The copy is seeded from the current settings and named after the current profile. For
        // example, "Evening" gives "Evening Copy".
        await _settings.CreateProfileAsync($"{CurrentProfileName} Copy", Settings);
        LoadProfiles();
        RefreshSettingsProperties();
    }
    /// <summary>
    /// Does nothing without a selection. Only the name changes, so the list and name are refreshed
    /// but not the settings.
    /// </summary>
    public async Task RenameSelectedProfileAsync(string newName)
    {
        if (SelectedProfile is null)
            return;

        await _settings.RenameProfileAsync(SelectedProfile.Id, newName);
        LoadProfiles();
        OnPropertyChanged(nameof(CurrentProfileName));
    }
    /// <summary>
    /// Does nothing without a selection.
    /// </summary>
    public async Task DeleteSelectedProfileAsync()
    {
        if (SelectedProfile is null)
            return;

        await _settings.DeleteProfileAsync(SelectedProfile.Id);
        LoadProfiles();
        RefreshSettingsProperties();
        // The service selects the default profile in place of the deleted one; its settings are
        // applied as for any other selection.
        SelectedProfileApplied?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Resets the current profile's settings through the service, then refreshes bindings. The
    /// profile list itself is unchanged.
    /// </summary>
    public async Task ResetSelectedProfileAsync()
    {
        await _settings.ResetCurrentProfileAsync();
        RefreshSettingsProperties();
    }
    /// <summary>
    /// Level changes go through OnSystemVolumeChanged. Mute changes are handled inline, where a
    /// muted device shows "Muted" and never changes SysVolume.
    /// </summary>
    private void StartSystemVolumeListener()
    {
        _systemVolumeListener = new SystemVolumeListener();
        _systemVolumeListener.VolumeChanged += OnSystemVolumeChanged;
        // Unmuting restores the text from the last known SysVolume, since a mute change carries no
        // level. Like the level, it is posted to the UI dispatcher, after the level of the same
        // notification.
        _systemVolumeListener.MuteChanged += (_, muted) => Dispatcher.UIThread.Post(() =>
        {
            if (muted)
            {
                SysVolumeText = "Muted";
                return;
            }

            SysVolumeText = $"{SysVolume}%";
        });
    }
    /// <summary>
    /// Notifications raised while the app is writing the level itself are dropped at once. The
    /// check happens at call time, not when the posted work runs.
    /// </summary>
    public void UpdateSystemVolumeFromWindows(float volume)
    {
        if (_settingSysVolumeFromApp)
            return;

        // The level is applied on the UI dispatcher, so bound properties change on the UI thread
        // whatever thread raised the notification.
        Dispatcher.UIThread.Post(() =>
        {
            // Marks the change as coming from Windows, so the SysVolume setter mirrors it into
            // Volume when synced and does not write it back to the device. The finally block
            // clears the mark even if a setter throws.
            _updatingSysVolumeFromWindows = true;
            try
            {
                SysVolume = Math.Round(volume, 0);

            }
            finally
            {
                _updatingSysVolumeFromWindows = false;
            }
        });
    }
}
