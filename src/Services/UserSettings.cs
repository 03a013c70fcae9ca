/*
 * Settings types whose property initialisers supply the values a new object starts with.
 * ProfileSettingsStore is the root: it holds one SharedAppSettings, which contains the weekday
 * ProfileScheduleSettings, and a list of SettingsProfile entries that each carry their own
 * UserSettings. ProfileScheduleSettings maps a DayOfWeek to one of seven per-day profile id
 * fields, in both directions.
 */
using System;

namespace ShowerManager3.Services;

/// <summary>
/// User preferences persisted to local settings.
/// </summary>
public sealed class UserSettings
{
    /// <summary>
    /// Theme and DefaultTheme are separate strings that both start at "Main"; nothing here keeps
    /// them in step.
    /// </summary>
    public string Theme { get; set; } = "Main";
    public string DefaultTheme { get; set; } = "Main";
    public bool PersistentTheme { get; set; } = true;
    /// <summary>
    /// These nullable flags start as false, so a new object holds no null, though a deserialised
    /// one can if the JSON says null.
    /// </summary>
    public bool? PreferMirroredThemes { get; set; } = false;
    public bool? PreferMirroredAccents { get; set; } = false;

    /// <summary>
    /// Both volumes start at 50, and no range is enforced in this type.
    /// </summary>
    public double Volume { get; set; } = 50;
    public double PersistentVolume { get; set; } = 50;
    public bool RememberVolume { get; set; } = false;
    public bool SyncVolume { get; set; } = false;
    public bool PlayStartupSound { get; set; } = true;
    public bool ShowVolumeThresholdWarning { get; set; } = true;

    public bool HideUnconfiguredPods { get; set; } = true;
    public bool ShowRoomsInOrderOfShower { get; set; } = true;
    public bool ShowPodStatsWhenDone { get; set; } = true;

    public bool PodAudioNotificationsEnabled { get; set; } = true;
    public bool PodFlashEnabled { get; set; } = true;
    /// <summary>
    /// The defaults give a 250 ms interval with a count of 3 and an opacity of 0.5, none of them
    /// clamped here.
    /// </summary>
    public TimeSpan PodFlashInterval { get; set; } = TimeSpan.FromSeconds(0.25d);
    public int PodFlashCount { get; set; } = 3;
    public double PodFlashOpacity { get; set; } = 0.5d;

    /// <summary>
    /// Properties without initialisers start at false or 0, so the window size and position are 0
    /// until they are set.
    /// </summary>
    public bool AlwaysOnTop { get; set; }
    public int HideOtherPod { get; set; }
    
    public bool ShowWelcomeBox { get; set; } = true;

    public bool RememberWindowPosition { get; set; }
    public double WindowHeight { get; set; }
    public double WindowWidth { get; set; }
    public int WindowX { get; set; }
    public int WindowY { get; set; }
}

/// <summary>
/// Settings shared by all profiles.
/// </summary>
public sealed class SharedAppSettings
{
    /// <summary>
    /// These are null until set; this code does not parse or check their contents.
    /// </summary>
    public string? Pod1ShowerOrder { get; set; }
    public string? Pod2ShowerOrder { get; set; }
    public string? Pod3ShowerOrder { get; set; }
    public string? Pod4ShowerOrder { get; set; }
    public string? Pod5ShowerOrder { get; set; }
    public bool SaveSessionData { get; set; } = true;
    public int DefaultShowerTime { get; set; } = 15;

    /// <summary>
    /// Initialised so that a newly built SharedAppSettings always has a schedule object to read
    /// from.
    /// </summary>
    public ProfileScheduleSettings Scheduling { get; set; } = new ProfileScheduleSettings();
}

/// <summary>
/// Weekday → profile mapping.
/// </summary>
public sealed class ProfileScheduleSettings
{
    /// <summary>
    /// Defaults to false, and every day id starts as null.
    /// </summary>
    public bool IsEnabled { get; set; }
    public string? MondayProfileId { get; set; }
    public string? TuesdayProfileId { get; set; }
    public string? WednesdayProfileId { get; set; }
    public string? ThursdayProfileId { get; set; }
    public string? FridayProfileId { get; set; }
    public string? SaturdayProfileId { get; set; }
    public string? SundayProfileId { get; set; }

    /// <summary>
    /// The discard arm covers values outside the seven named days; for example, (DayOfWeek)7
    /// returns null. DayOfWeek.Friday returns FridayProfileId.
    /// </summary>
    public string? GetProfileIdForDay(DayOfWeek dayOfWeek) => dayOfWeek switch
    {
        DayOfWeek.Monday => MondayProfileId,
        DayOfWeek.Tuesday => TuesdayProfileId,
        DayOfWeek.Wednesday => WednesdayProfileId,
        DayOfWeek.Thursday => ThursdayProfileId,
        DayOfWeek.Friday => FridayProfileId,
        DayOfWeek.Saturday => SaturdayProfileId,
        DayOfWeek.Sunday => SundayProfileId,
        _ => null,
    };

    public void SetProfileIdForDay(DayOfWeek dayOfWeek, string? profileId)
    {
        // With no default case, an out-of-range day changes nothing. Passing a null profileId
        // clears that day.
        switch (dayOfWeek)
        {
            case DayOfWeek.Monday:
                MondayProfileId = profileId;
                break;
            case DayOfWeek.Tuesday:
                TuesdayProfileId = profileId;
                break;
            case DayOfWeek.Wednesday:
                WednesdayProfileId = profileId;
                break;
            case DayOfWeek.Thursday:
                ThursdayProfileId = profileId;
                break;
            case DayOfWeek.Friday:
                FridayProfileId = profileId;
                break;
            case DayOfWeek.Saturday:
                SaturdayProfileId = profileId;
                break;
            case DayOfWeek.Sunday:
                SundayProfileId = profileId;
                break;
        }
    }
}

/// <summary>
/// Named profile with its own user settings.
/// </summary>
public sealed class SettingsProfile
{
    /// <summary>
    /// Each new profile gets a fresh GUID in "N" form (32 hex digits, no hyphens). Deserialisation
    /// replaces it when the JSON carries an Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New Profile";
    public UserSettings Settings { get; set; } = new UserSettings();
}

/// <summary>
/// Root of the profiles store: shared settings and the named profiles. A member it does not know,
/// as in a bare settings object of the format before profiles, fails the read, so LoadAsync takes
/// the file into the default profile (TryMigrateLegacySettingsAsync).
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed class ProfileSettingsStore
{
    /// <summary>
    /// Both ids are meant to name an entry in Profiles, but nothing here checks that they do.
    /// </summary>
    public string? DefaultProfileId { get; set; }
    public string? SelectedProfileId { get; set; }
    public SharedAppSettings Shared { get; set; } = new SharedAppSettings();
    /// <summary>
    /// A new store starts with an empty list and null ids.
    /// </summary>
    public List<SettingsProfile> Profiles { get; set; } = new List<SettingsProfile>();
}
