/*
 * Keeps a store of named settings profiles plus shared app settings in memory and persists it as
 * JSON in the user's application-data folder, with a backup copy and a plain-text log beside it.
 * LoadAsync reads the file and, on failure, falls back to restoring the backup, to migrating a
 * file that holds a single legacy UserSettings object, or to fresh in-memory defaults. SaveAsync
 * runs under a one-at-a-time lock: it writes a temp file, checks that the temp file deserializes,
 * copies the existing file to the backup, then moves the temp file into place. Every public
 * accessor and profile operation first runs EnsureDefaultProfile, so a default profile exists and
 * the selection points at a real profile, and operations that change the store then save. Most
 * failures are caught and logged, and some are also reported through DebugMessageChanged.
 */
using System.Text.Json;
using ShowerManager3.ViewModels;

namespace ShowerManager3.Services;

public sealed class JsonSettingsService : ISettingsService
{
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    private readonly string _logFilePath;
    private readonly string _settingsBackupFilePath;
    private readonly string _settingsFilePath;
    /// <summary>
    /// Allows one save at a time, so concurrent SaveAsync calls cannot interleave their temp-write,
    /// backup and move steps on the same files.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    /// <summary>
    /// Replaced as a whole by LoadAsync and the migration path; it starts empty and is given a
    /// default profile on first access through EnsureDefaultProfile.
    /// </summary>
    private ProfileSettingsStore Store { get; set; } = new();

    public JsonSettingsService()
    {
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ShowerManager3"
        );

        // Created up front because Log appends to a file in this folder and the constructor logs
        // straight away.
        Directory.CreateDirectory(appDataPath);

        _settingsFilePath = Path.Combine(appDataPath, "settings.json");
        // Written by BackupCurrentSettingsFile before each save replaces the main file, and read
        // back by TryRestoreBackupAsync.
        _settingsBackupFilePath = _settingsFilePath + ".bak";
        _logFilePath = Path.Combine(appDataPath, "settings-log.txt");

        Log("JsonSettingsService created.");
        Log("Settings path: " + _settingsFilePath);
        Log("Settings backup path: " + _settingsBackupFilePath);
        Log("Base directory: " + AppContext.BaseDirectory);
        Log("Process path: " + Environment.ProcessPath);
        Log("User: " + Environment.UserName);
    }
    #region Settings Properties

    public SharedAppSettings Shared
    {
        get
        {
            EnsureDefaultProfile();
            return Store.Shared;
        }
    }

    public IReadOnlyList<SettingsProfile> Profiles
    {
        get
        {
            EnsureDefaultProfile();
            return Store.Profiles;
        }
    }

    public SettingsProfile CurrentProfile
    {
        get
        {
            EnsureDefaultProfile();

            // Falls back to the default profile when the selected id matches nothing; First cannot
            // throw here because EnsureDefaultProfile has just made sure a profile with the
            // default id exists. Ids are compared ignoring case throughout this class.
            return Store.Profiles.FirstOrDefault(profile => string.Equals(profile.Id, Store.SelectedProfileId, StringComparison.OrdinalIgnoreCase))
                ?? Store.Profiles.First(profile => string.Equals(profile.Id, Store.DefaultProfileId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public UserSettings Current
    {
        get => CurrentProfile.Settings;
        // Replaces the settings object on whichever profile is selected at that moment; it does
        // not save.
        set => CurrentProfile.Settings = value;
    }

    #endregion
    #region Load & Save

    /// <summary>
    /// Each failure branch (missing file, zero-length file, null result, non-JSON error) first
    /// tries the backup and, if it is restored, reloads from the start; otherwise the load ends
    /// with a fresh default store. A JsonException goes to the legacy migration instead.
    /// </summary>
    public async Task LoadAsync()
    {
        // delete log if exists
        if (File.Exists(_logFilePath))
        {
            // Cleared at the start of each load, so the log holds only entries since the last
            // load.
            File.Delete(_logFilePath);
        }

        Log("LoadAsync started.");

        if (!File.Exists(_settingsFilePath))
        {
            if (await TryRestoreBackupAsync())
            {
                await LoadAsync();
                return;
            }

            Log("Settings file missing. Using in-memory defaults.");
            Store = new ProfileSettingsStore();
            EnsureDefaultProfile();
            return;
        }

        var fileInfo = new FileInfo(_settingsFilePath);

        if (fileInfo.Length == 0)
        {
            if (await TryRestoreBackupAsync())
            {
                await LoadAsync();
                return;
            }

            Log("Settings file empty. Using in-memory defaults.");
            Store = new ProfileSettingsStore();
            EnsureDefaultProfile();
            return;
        }

        try
        {
            ProfileSettingsStore? loadedStore;

            await using (var stream = File.OpenRead(_settingsFilePath))
            {
                loadedStore = await JsonSerializer.DeserializeAsync(stream, AppSettingsJsonContext.Default.ProfileSettingsStore);
            }

            if (loadedStore is null)
            {
                if (await TryRestoreBackupAsync())
                {
                    await LoadAsync();
                    return;
                }

                Log("Settings file deserialized to null. Using in-memory defaults.");
                Store = new ProfileSettingsStore();
                EnsureDefaultProfile();
                return;
            }

            // Loaded data may lack shared settings, profiles, ids or names; EnsureDefaultProfile
            // fills these in before any caller reads the store.
            Store = loadedStore;
            EnsureDefaultProfile();

            Log("LoadAsync completed.");
        }
        catch (JsonException ex)
        {
            // A JsonException means the file is not a valid profile store; it may be the older
            // format that held one UserSettings object.
            Log($"Profile settings file was invalid. Trying legacy settings migration. {ex}");
            await TryMigrateLegacySettingsAsync(ex);
        }
        catch (Exception ex)
        {
            Log($"Settings file could not be loaded. {ex}");
            SetDebugText("Settings File: " + ex.Message);

            if (await TryRestoreBackupAsync())
            {
                await LoadAsync();
                return;
            }

            Store = new ProfileSettingsStore();
            EnsureDefaultProfile();
        }
    }

    public async Task SaveAsync()
    {
        Log("SaveAsync started.");

        // The start message is logged before the wait, so it can appear while another save still
        // holds the lock.
        await _saveLock.WaitAsync();

        try
        {
            EnsureDefaultProfile();

            var directory = Path.GetDirectoryName(_settingsFilePath);

            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(Store, AppSettingsJsonContext.Default.ProfileSettingsStore);

            Log($"Serialized settings length: {json.Length}");

            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException("Serialized settings JSON was empty.");
            }

            // Writing and validating a temp file first means a failed write or bad serialization
            // never overwrites the existing settings file.
            var tempFilePath = _settingsFilePath + ".tmp";

            Log("Writing temp file: " + tempFilePath);

            await File.WriteAllTextAsync(tempFilePath, json);

            // Reads the temp file back through the same deserializer LoadAsync uses, so the file
            // that replaces the settings file has already loaded once.
            if (!await IsValidSettingsFileAsync(tempFilePath))
            {
                throw new InvalidOperationException("Temporary settings file failed validation.");
            }

            // Runs after validation and before the move, so the .bak holds the settings file that
            // was in place before this save; a failed backup copy is only logged and the move
            // still happens.
            BackupCurrentSettingsFile();

            Log("Moving temp file to settings file: " + _settingsFilePath);

            File.Move(tempFilePath, _settingsFilePath, overwrite: true);

            Log("SaveAsync completed.");
            SetDebugText("Settings saved: " + _settingsFilePath);
        }
        catch (Exception ex)
        {
            Log($"Settings file could not be saved. {ex}");
            SetDebugText("Settings File: " + ex.Message);
        }
        finally
        {
            // Released in finally so that a failed save does not block later saves.
            _saveLock.Release();
        }
    }

    public async Task UpdateAsync(Action<UserSettings> update)
    {
        Log("UpdateAsync started.");
        // The delegate changes the selected profile's settings object in place, then the whole
        // store is saved.
        update(Current);
        await SaveAsync();
    }

    #endregion
    #region Settings Profiles

    public async Task SelectProfileAsync(string profileId)
    {
        EnsureDefaultProfile();

        var profile = Store.Profiles.FirstOrDefault(profile => string.Equals(profile.Id, profileId, StringComparison.OrdinalIgnoreCase));
        // An unknown id selects the default profile rather than leaving the selection as it was;
        // the stored id takes the matched profile's own casing.
        Store.SelectedProfileId = profile?.Id ?? Store.DefaultProfileId;
        await SaveAsync();
    }

    /// <summary>
    /// Selects the profile scheduled for the given day, and does nothing when scheduling is off, no
    /// id is set for that day, the id matches no profile, or that profile is already selected. With
    /// saveChanges false the switch stays in memory only.
    /// </summary>
    public async Task ApplyScheduledProfileAsync(DateTime? now = null, bool saveChanges = true)
    {
        EnsureDefaultProfile();

        if (!Store.Shared.Scheduling.IsEnabled)
        {
            return; 
        }

        var current = now ?? DateTime.Now;
        // Only the day of week is taken from the time, so any time on a given day yields the same
        // profile.
        var scheduledProfileId = Store.Shared.Scheduling.GetProfileIdForDay(current.DayOfWeek);

        if (string.IsNullOrWhiteSpace(scheduledProfileId))
        {
            return;
        }

        var profile = Store.Profiles.FirstOrDefault(profile => string.Equals(profile.Id, scheduledProfileId, StringComparison.OrdinalIgnoreCase));

        if (profile is null)
        {
            return;
        }

        if (string.Equals(Store.SelectedProfileId, profile.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Store.SelectedProfileId = profile.Id;

        if (!saveChanges)
        {
            return;
        }

        await SaveAsync();
    }

    public async Task CreateProfileAsync(string name, UserSettings? copyFrom = null)
    {
        EnsureDefaultProfile();

        // A blank or whitespace name becomes "New Profile"; any other name is trimmed, so "  Work
        // " becomes "Work".
        var profileName = string.IsNullOrWhiteSpace(name) ? "New Profile" : name.Trim();

        var profile = new SettingsProfile
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = profileName,
            Settings = CloneSettings(copyFrom ?? Current)
        };

        Store.Profiles.Add(profile);
        // The new profile becomes the selected one before saving.
        Store.SelectedProfileId = profile.Id;
        await SaveAsync();
    }

    public async Task RenameProfileAsync(string profileId, string newName)
    {
        EnsureDefaultProfile();

        var profile = Store.Profiles.FirstOrDefault(item => string.Equals(item.Id, profileId, StringComparison.OrdinalIgnoreCase));

        if (profile is null)
        {
            return;
        }

        // A blank name is ignored and the existing name is kept, with no save.
        if (string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        profile.Name = newName.Trim();
        await SaveAsync();
    }

    public async Task DeleteProfileAsync(string profileId)
    {
        EnsureDefaultProfile();

        if (string.Equals(profileId, Store.DefaultProfileId, StringComparison.OrdinalIgnoreCase))
        {
            // Protect the main default profile from deletion to ensure the app always has a baseline preset to fall back on.
            return;
        }

        var profile = Store.Profiles.FirstOrDefault(item => string.Equals(item.Id, profileId, StringComparison.OrdinalIgnoreCase));

        if (profile is null)
        {
            return;
        }

        Store.Profiles.Remove(profile);
        // Clears schedule days that pointed at the removed profile, so no day keeps an id that
        // matches no profile.
        ClearProfileFromSchedule(profileId);

        if (string.Equals(Store.SelectedProfileId, profileId, StringComparison.OrdinalIgnoreCase))
        {
            Store.SelectedProfileId = Store.DefaultProfileId;
        }

        await SaveAsync();
    }

    public async Task ResetCurrentProfileAsync()
    {
        // Only the settings are replaced with new defaults; the profile's id and name stay.
        CurrentProfile.Settings = new UserSettings();
        await SaveAsync();
    }
    #endregion
    #region Settings Backup Handling

    /// <summary>
    /// Returns true only after copying a non-empty backup that deserializes to a non-null store
    /// over the main settings file, after which callers reload; any exception gives false.
    /// </summary>
    private async Task<bool> TryRestoreBackupAsync()
    {
        try
        {
            if (!File.Exists(_settingsBackupFilePath))
            {
                Log("No settings backup found.");
                return false;
            }

            var fileInfo = new FileInfo(_settingsBackupFilePath);

            if (fileInfo.Length == 0)
            {
                Log("Settings backup exists but is empty.");
                return false;
            }

            if (!await IsValidSettingsFileAsync(_settingsBackupFilePath))
            {
                Log("Settings backup exists but is invalid.");
                return false;
            }

            File.Copy(_settingsBackupFilePath, _settingsFilePath, overwrite: true);
            Log("Settings file restored from backup.");
            return true;
        }
        catch (Exception ex)
        {
            Log($"Unable to restore settings backup. {ex}");
            return false;
        }
    }

    /// <summary>
    /// The file counts as valid when it opens and deserializes to a non-null ProfileSettingsStore;
    /// any exception, from malformed JSON or file access, gives false. Used for both the temp file
    /// and the backup.
    /// </summary>
    private static async Task<bool> IsValidSettingsFileAsync(string filePath)
    {
        try
        {
            await using var stream = File.OpenRead(filePath);
            var store = await JsonSerializer.DeserializeAsync(
                stream,
                AppSettingsJsonContext.Default.ProfileSettingsStore);

            return store is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Skips a missing or zero-length settings file, so an empty file never replaces an existing
    /// backup.
    /// </summary>
    private void BackupCurrentSettingsFile()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                return;
            }

            var fileInfo = new FileInfo(_settingsFilePath);

            if (fileInfo.Length == 0)
            {
                return;
            }

            File.Copy(_settingsFilePath, _settingsBackupFilePath, overwrite: true);
            Log("Current settings file backed up.");
        }
        catch (Exception ex)
        {
            Log($"Unable to back up current settings file. {ex}");
        }
    }

    /// <summary>
    /// Each weekday slot is checked on its own, and only slots equal to the removed id, ignoring
    /// case, are set to null.
    /// </summary>
    private void ClearProfileFromSchedule(string profileId)
    {
        var schedule = Store.Shared.Scheduling;

        if (string.Equals(schedule.MondayProfileId, profileId, StringComparison.OrdinalIgnoreCase))
        {
            schedule.MondayProfileId = null;
        }

        if (string.Equals(schedule.TuesdayProfileId, profileId, StringComparison.OrdinalIgnoreCase))
        {
            schedule.TuesdayProfileId = null;
        }

        if (string.Equals(schedule.WednesdayProfileId, profileId, StringComparison.OrdinalIgnoreCase))
        {
            schedule.WednesdayProfileId = null;
        }

        if (string.Equals(schedule.ThursdayProfileId, profileId, StringComparison.OrdinalIgnoreCase))
        {
            schedule.ThursdayProfileId = null;
        }

        if (string.Equals(schedule.FridayProfileId, profileId, StringComparison.OrdinalIgnoreCase))
        {
            schedule.FridayProfileId = null;
        }

        if (string.Equals(schedule.SaturdayProfileId, profileId, StringComparison.OrdinalIgnoreCase))
        {
            schedule.SaturdayProfileId = null;
        }

        if (string.Equals(schedule.SundayProfileId, profileId, StringComparison.OrdinalIgnoreCase))
        {
            schedule.SundayProfileId = null;
        }
    }
    #endregion
    #region Legacy Settings Migration

    /// <summary>
    /// Reads the same file as one UserSettings object, wraps it as the single "default" profile and
    /// saves it, so the next load finds the profile-store format. originalException is used only in
    /// the log when migration fails.
    /// </summary>
    private async Task TryMigrateLegacySettingsAsync(Exception originalException)
    {
        try
        {
            UserSettings? legacySettings;

            await using (var legacyStream = File.OpenRead(_settingsFilePath))
            {
                legacySettings = await JsonSerializer.DeserializeAsync(legacyStream, AppSettingsJsonContext.Default.UserSettings);
            }

            if (legacySettings is null)
            {
                if (await TryRestoreBackupAsync())
                {
                    await LoadAsync();
                    return;
                }

                Log("Legacy settings file deserialized to null. Using in-memory defaults.");
                Store = new ProfileSettingsStore();
                EnsureDefaultProfile();
                return;
            }

            Store = new ProfileSettingsStore
            {
                DefaultProfileId = "default",
                SelectedProfileId = "default",
                Profiles =
                [
                    new SettingsProfile
                    {
                        Id = "default",
                        Name = "Default",
                        Settings = legacySettings
                    }
                ]
            };

            EnsureDefaultProfile();

            Log("Legacy settings migrated to profile settings.");

            // BackupCurrentSettingsFile copies the old-format file to .bak before the new format
            // replaces it.
            await SaveAsync();
        }
        catch (Exception ex)
        {
            Log($"Legacy settings migration failed. {ex}");
            Log($"Original profile-store load error: {originalException}");
            SetDebugText("Settings File: " + ex.Message);

            if (await TryRestoreBackupAsync())
            {
                await LoadAsync();
                return;
            }

            Store = new ProfileSettingsStore();
            EnsureDefaultProfile();
        }
    }

    #endregion

    /// <summary>
    /// Repairs the store in place: missing shared and scheduling objects are created, a blank
    /// default id becomes "default", a default profile is added when none matches, blank ids get
    /// new GUIDs, blank names get "New Profile", null settings are filled, and a blank or unknown
    /// selection moves to the default. Running it again on a repaired store changes nothing.
    /// </summary>
    private void EnsureDefaultProfile()
    {
        Store.Shared ??= new SharedAppSettings();
        Store.Shared.Scheduling ??= new ProfileScheduleSettings();

        if (string.IsNullOrWhiteSpace(Store.DefaultProfileId))
        {
            Store.DefaultProfileId = "default";
        }

        Store.Profiles ??= [];

        if (Store.Profiles.Count == 0)
        {
            Store.Profiles.Add(new SettingsProfile
            {
                Id = Store.DefaultProfileId,
                Name = "Default",
                Settings = new UserSettings()
            });
        }

        var hasDefaultProfile = Store.Profiles.Any(profile => string.Equals(profile.Id, Store.DefaultProfileId, StringComparison.OrdinalIgnoreCase));

        if (!hasDefaultProfile)
        {
            // Inserted at index 0 so the added default profile comes first in Profiles.
            Store.Profiles.Insert(0, new SettingsProfile
            {
                Id = Store.DefaultProfileId,
                Name = "Default",
                Settings = new UserSettings()
            });
        }

        foreach (var profile in Store.Profiles)
        {
            if (string.IsNullOrWhiteSpace(profile.Id))
            {
                // Format "N" gives 32 hex digits with no hyphens.
                profile.Id = Guid.NewGuid().ToString("N");
            }

            if (string.IsNullOrWhiteSpace(profile.Name))
            {
                profile.Name = "New Profile";
            }

            profile.Settings ??= new UserSettings();
        }

        if (string.IsNullOrWhiteSpace(Store.SelectedProfileId)
            || !Store.Profiles.Any(profile => string.Equals(profile.Id, Store.SelectedProfileId, StringComparison.OrdinalIgnoreCase)))
        {
            Store.SelectedProfileId = Store.DefaultProfileId;
        }
    }

    private static UserSettings CloneSettings(UserSettings source)
    {
        // The JSON round trip deep-copies whatever the serializer includes; a null result falls
        // back to new default settings.
        var json = JsonSerializer.Serialize(source, AppSettingsJsonContext.Default.UserSettings);

        return JsonSerializer.Deserialize(json, AppSettingsJsonContext.Default.UserSettings) ?? new UserSettings();
    }

    public event Action<string>? DebugMessageChanged;

    private void SetDebugText(string message)
    {
        DebugMessageChanged?.Invoke(message);
    }

    /// <summary>
    /// Appends lines shaped "[yyyy-MM-dd HH:mm:ss] message", recreating the folder if needed.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            var directory = Path.GetDirectoryName(_logFilePath);

            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.AppendAllText(
                _logFilePath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // If logging fails, do not crash the app because logging failed.
        }
    }
}
